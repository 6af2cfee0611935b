using System.Windows.Forms;


namespace CyveDex.Controls
{
	/// <summary>
	/// ScaleSides enumeration
	/// </summary>
	internal enum ScaleSides {
		/// <summary>
		/// Left is 0 and the default; inserting or reordering members renumbers the rest.
		/// </summary>
		Left,
		Right,
		Top,
		Bottom
	}
}
