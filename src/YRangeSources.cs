using System.Windows.Forms;


namespace CyveDex.Controls
{
	/// <summary>
	/// YRangeSources enumeration
	/// </summary>
	public enum YRangeSources {
		/// <summary>
		/// Self is 0 and the default; reordering members changes their numeric values.
		/// </summary>
		Self,
		Source,
		LeftScale,
		RightScale
	}
}
