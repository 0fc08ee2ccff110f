namespace DralaFen.SimpleDlna.FileMediaServer.Folders
{
	/// <summary>
	/// A folder of the served tree, named as given. Without an id it is known by its name.
	/// </summary>
	public class VirtualFolder : BaseFolder
	{
		public VirtualFolder(FileServer server, BaseFolder parent, string name)
			: this(server, parent, name, name)
		{
		}

		public VirtualFolder(FileServer server, BaseFolder parent, string name, string id)
			: base(server, parent, name, parent == null ? name : System.IO.Path.Combine(parent.Path, name), id)
		{
		}

		public string GetId()
		{
			return Id;
		}
	}
}
