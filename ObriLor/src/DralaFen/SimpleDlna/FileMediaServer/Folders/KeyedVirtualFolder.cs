namespace DralaFen.SimpleDlna.FileMediaServer.Folders
{
	/// <summary>
	/// A virtual folder whose sub folders are of kind T.
	/// </summary>
	public class KeyedVirtualFolder<T> : VirtualFolder where T : VirtualFolder
	{
		public KeyedVirtualFolder(FileServer server, BaseFolder parent, string name)
			: base(server, parent, name)
		{
		}
	}
}
