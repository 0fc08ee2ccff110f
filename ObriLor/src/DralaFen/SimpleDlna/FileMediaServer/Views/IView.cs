using DralaFen.SimpleDlna.Server;

namespace DralaFen.SimpleDlna.FileMediaServer.Views
{
	/// <summary>
	/// Something FileServer finds by its Name.
	/// </summary>
	public interface IRepositoryItem
	{
		string Name { get; }
		string Description { get; }
	}

	/// <summary>
	/// Rearranges the folder tree read from disk into the tree that clients browse.
	/// </summary>
	public interface IView : IRepositoryItem
	{
		IMediaFolder Transform(FileServer Server, IMediaFolder Root);
	}
}
