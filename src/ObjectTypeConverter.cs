using System.ComponentModel;


namespace CyveDex.Controls
{
	/// <summary>
	/// ObjectTypeConverter: lets a sub-object unfold in a PropertyGrid
	/// </summary>
	public class ObjectTypeConverter : ExpandableObjectConverter
	{
	}
}
