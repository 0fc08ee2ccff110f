/*
 * Holds the child folders and files of one node in the served tree and exposes them to the DLNA
 * layer, sorted by title case-insensitively in the current culture. FileServer fills these lists
 * while scanning, and views rearrange them with AdoptFolder and ReleaseFolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;

namespace DralaFen.SimpleDlna.FileMediaServer.Folders
{
	/// <summary>
	/// A folder of the served tree; its children are listed by title.
	/// </summary>
	public abstract class BaseFolder : IMediaFolder
	{
		private readonly List<BaseFolder> folders = new List<BaseFolder>();
		private readonly List<BaseFile> files = new List<BaseFile>();

		protected BaseFolder(FileServer server, BaseFolder parent, string title, string path, string id)
		{
			Server = server;
			Parent = parent;
			Title = title;
			Path = path;
			Id = id;
		}

		public FileServer Server { get; private set; }
		public string Id { get; set; }
		public string Title { get; private set; }

		/// <summary>
		/// The folder's place on disk, or under its parent's for a folder made up by a view.
		/// </summary>
		public string Path { get; internal set; }
		public IMediaFolder Parent { get; private set; }

		public int ChildCount { get { return folders.Count + files.Count; } }
		/// <summary>
		/// Sorted copies are built on each call, e.g. "alpha" before "Beta". Browse pages over
		/// folders and then files, so paging stays consistent while the lists are unchanged.
		/// </summary>
		public IEnumerable<IMediaFolder> ChildFolders { get { return folders.OrderBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase).ToList(); } }
		public IEnumerable<IMediaResource> ChildItems { get { return files.OrderBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase).ToList(); } }

		public IHeaders Properties
		{
			get {
				return new RawHeaders { { "Title", Title } };
			}
		}

		public void AddFile(BaseFile file)
		{
			files.Add(file);
		}

		public void AdoptFolder(BaseFolder folder)
		{
			// Moving a folder takes ReleaseFolder on the old parent plus AdoptFolder on the new
			// one; ReleaseFolder leaves Parent unchanged.
			folder.Parent = this;
			folders.Add(folder);
		}

		public void ReleaseFolder(BaseFolder folder)
		{
			folders.Remove(folder);
		}

		public int CompareTo(IMediaItem other)
		{
			return string.Compare(Title, other.Title, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
