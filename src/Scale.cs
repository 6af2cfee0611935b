/*
 * Holds the minimum and maximum of one graph side, 0 to 100 by default, and raises PropertyChanged
 * only when a setter receives a different number. Connect and Disconnect are empty.
 */
using System.ComponentModel;


namespace CyveDex.Controls
{
	/// <summary>
	/// Scale: the range of values along one side of a graph
	/// </summary>
	[TypeConverter(typeof(ObjectTypeConverter))]
	public class Scale : SubObjectBase
	{
		private double minimum = 0d;
		private double maximum = 100d;

		[
		Description("Gets or sets the Minimum value of the Scale"),
		Category("Scale"),
		DefaultValue(0.0)
		]
		public double Minimum
		{
			get { return minimum; }
			set
			{
				// Because != is used, assigning NaN raises the event on every set, since NaN never
				// equals itself.
				if (minimum != value)
				{
					minimum = value;
					OnPropertyChanged("Minimum");
				}
			}
		}

		[
		Description("Gets or sets the Maximum value of the Scale"),
		Category("Scale"),
		DefaultValue(100.0)
		]
		public double Maximum
		{
			get { return maximum; }
			set
			{
				if (maximum != value)
				{
					maximum = value;
					OnPropertyChanged("Maximum");
				}
			}
		}

		public override void Connect()
		{
		}

		public override void Disconnect()
		{
		}
	}
}
