using System.Windows.Forms;


namespace CyveDex.Controls
{
	/// <summary>
	/// PenStyles enumeration
	/// </summary>
	public enum PenStyles {
		/// <summary>
		/// Dot has the implicit value 0, so an unassigned PenStyles field reads as Dot.
		/// </summary>
		Dot,
		Plus,
		Circle,
		OpenCircle,
		Cross,
		Man,
		Square,
		Diamond
	}
}
