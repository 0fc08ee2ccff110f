using DralaFen.SimpleDlna.FileMediaServer.Files;

namespace DralaFen.SimpleDlna.FileMediaServer.Folders
{
	/// <summary>
	/// A copy of a folder tree made of virtual folders that keep the ids, titles and paths of the
	/// originals and share their files, so a view can rearrange it freely.
	/// </summary>
	public class VirtualClonedFolder : VirtualFolder
	{
		public VirtualClonedFolder(BaseFolder folder)
			: this(folder, null)
		{
		}

		private VirtualClonedFolder(BaseFolder folder, BaseFolder parent)
			: base(folder.Server, parent, folder.Title, folder.Id)
		{
			Path = folder.Path;
			foreach (BaseFolder child in folder.ChildFolders) {
				AdoptFolder(new VirtualClonedFolder(child, this));
			}
			foreach (BaseFile file in folder.ChildItems) {
				AddFile(file);
			}
		}

		public void SetId(string id)
		{
			Id = id;
		}
	}
}
