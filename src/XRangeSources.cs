using System.Windows.Forms;


namespace CyveDex.Controls
{
	/// <summary>
	/// XRangeSources enumeration
	/// </summary>
	public enum XRangeSources {
		/// <summary>
		/// Self is 0, so any XRangeSources value left unset means Self.
		/// </summary>
		Self,
		Source,
		TopScale,
		BottomScale
	}
}
