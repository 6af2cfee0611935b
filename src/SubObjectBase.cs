/*
 * Base for objects held by a control. Derived classes report changes through OnPropertyChanged and
 * ask for named objects through OnObjectSearch, which gives null when nothing has subscribed.
 */
using System.ComponentModel;


namespace CyveDex.Controls
{
	/// <summary>
	/// SubObjectBase: the base of the objects that a control holds
	/// </summary>
	public abstract class SubObjectBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public event ObjectSearchEventHandler ObjectSearch;

		protected void OnPropertyChanged(string PropertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
		}

		protected object OnObjectSearch(string Name)
		{
			if (ObjectSearch == null)
				return null;

			return ObjectSearch(this, Name);
		}

		/// <summary>
		/// XYGraph calls Connect when a trace is attached and Disconnect when it is detached.
		/// </summary>
		public abstract void Connect();

		public abstract void Disconnect();
	}
}
