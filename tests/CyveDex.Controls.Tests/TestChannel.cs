/*
 * Gives tests a numeric channel in the range -1 to 1. Its Value setter stores the new value and
 * raises ValueChanged on every assignment, even an equal one, while PropertyChanged subscriptions
 * are dropped.
 */
using System.ComponentModel;

using CyveDex.Channels;
using CyveDex.Values;

namespace CyveDex.Controls.Tests
{
	/// <summary>
	/// TestChannel: a channel whose value the test sets
	/// </summary>
	public class TestChannel : INumericChannel
	{
		private Value value = Values.Values.Zero;

		public event ValueChangedEventHandler ValueChanged;
		public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

		public double Minimum { get { return -1d; } }
		public double Maximum { get { return 1d; } }

		public Value Value
		{
			get { return value; }
			set
			{
				this.value = value;
				if (ValueChanged != null)
					ValueChanged(this, value);
			}
		}
	}
}
