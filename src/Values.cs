namespace CyveDex.Values
{
	/// <summary>
	/// Values: the shared values
	/// </summary>
	public sealed class Values
	{
		public static readonly Value Zero = new Double(0d);
		public static readonly Value TypeMismatch = new Value();

		private Values()
		{
		}
	}
}
