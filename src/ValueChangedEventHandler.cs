using CyveDex.Values;


namespace CyveDex.Channels
{
	/// <summary>
	/// ValueChangedEventHandler: raised by a channel when its value changes
	/// </summary>
	public delegate void ValueChangedEventHandler(IChannel sender, Value newValue);
}
