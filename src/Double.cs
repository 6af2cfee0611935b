/*
 * Wraps a double as a Value. Comparing it with another Double uses numeric order; anything else
 * falls back to the base Value comparison.
 */
namespace CyveDex.Values
{
	/// <summary>
	/// Double: a numeric Value
	/// </summary>
	public class Double : Value
	{
		private double value;

		public Double(double Value)
		{
			value = Value;
		}

		public override double ToDouble()
		{
			return value;
		}

		public override int CompareTo(object obj)
		{
			Double other = obj as Double;

			if (other == null)
				return base.CompareTo(obj);

			return value.CompareTo(other.value);
		}
	}
}
