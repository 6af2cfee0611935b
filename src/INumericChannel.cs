namespace CyveDex.Channels
{
	/// <summary>
	/// INumericChannel: a channel of numbers with a range
	/// </summary>
	public interface INumericChannel : IChannel
	{
		/// <summary>
		/// A trace with range source Source maps this range across the graph. In the tests, 0.5 in
		/// -1..1 lands at pixel 75 of 101.
		/// </summary>
		double Minimum { get; }
		double Maximum { get; }
	}
}
