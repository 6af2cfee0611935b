using System.ComponentModel;

using CyveDex.Values;

namespace CyveDex.Channels
{
	/// <summary>
	/// IChannel: a source of values, handed in by the program
	/// </summary>
	public interface IChannel
	{
		Value Value { get; }

		/// <summary>
		/// Raised with the new value.
		/// </summary>
		event ValueChangedEventHandler ValueChanged;
		event PropertyChangedEventHandler PropertyChanged;
	}
}
