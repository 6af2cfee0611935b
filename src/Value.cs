using System;


namespace CyveDex.Values
{
	/// <summary>
	/// Value: the base of values. A plain Value is not a number.
	/// </summary>
	public class Value : IComparable
	{
		public virtual double ToDouble()
		{
			// NaN marks a value that is not a number.
			return double.NaN;
		}

		public virtual int CompareTo(object obj)
		{
			// A plain Value equals only itself. Every other object compares as greater.
			return obj == this ? 0 : -1;
		}
	}
}
