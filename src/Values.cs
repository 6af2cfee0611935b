namespace CyveDex.Values
{
	/// <summary>
	/// Values: the shared values
	/// </summary>
	public static class Values
	{
		/// <summary>
		/// One shared instance that channels start from.
		/// </summary>
		public static readonly Value Zero = new Double(0d);
		public static readonly Value TypeMismatch = new Value();
	}
}
