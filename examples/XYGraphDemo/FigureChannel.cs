/*
 * Supplies a numeric channel whose value is the sine of frequency times the given seconds plus
 * phase, so it stays inside its reported range of -1 to 1. Each Move replaces the value and
 * notifies ValueChanged subscribers, even when the number is unchanged.
 */
using System;
using System.ComponentModel;

using CyveDex.Channels;
using CyveDex.Values;

namespace XYGraphDemo
{
	/// <summary>
	/// FigureChannel: a channel moving along a sine wave between -1 and 1
	/// </summary>
	public class FigureChannel : INumericChannel
	{
		private double frequency, phase;
		private Value value = CyveDex.Values.Values.Zero;

		public event ValueChangedEventHandler ValueChanged;
		/// <summary>
		/// Subscriptions are accepted and dropped, so PropertyChanged is never raised.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

		public FigureChannel(double Frequency, double Phase)
		{
			frequency = Frequency;
			phase = Phase;
		}

		public Value Value { get { return value; } }
		public double Minimum { get { return -1d; } }
		public double Maximum { get { return 1d; } }

		public void Move(double Seconds)
		{
			value = new CyveDex.Values.Double(Math.Sin(frequency * Seconds + phase));

			if (ValueChanged != null)
				ValueChanged(this, value);
		}
	}
}
