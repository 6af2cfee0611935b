namespace CyveDex.Controls
{
	/// <summary>
	/// ObjectSearchEventHandler: answers with the object of a name, or null
	/// </summary>
	public delegate object ObjectSearchEventHandler(object sender, string name);
}
