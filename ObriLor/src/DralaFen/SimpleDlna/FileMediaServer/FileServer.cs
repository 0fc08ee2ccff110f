/*
 * Builds and serves a browsable tree of media files found under a set of directories. Load scans
 * each directory recursively and keeps only files whose extension maps to an enabled media type.
 * It then passes the tree through the views in the order they were added, indexes every folder and
 * file by id, and records a map from disk path to id. File watchers and torrent list changes only
 * set a dirty flag; the next GetItem or GetIdForFolder reloads under the shared lock before
 * answering. Items added by AddFileToServerList live in a separate map that survives reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.FileMediaServer.Folders;
using DralaFen.SimpleDlna.FileMediaServer.Views;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.Utilities;
using ObriLor.DLNAlib.FSServer.Folders;
using ObriLor.Torrents;

namespace DralaFen.SimpleDlna.FileMediaServer
{
	/// <summary>
	/// Serves the media files under some directories, rearranged by views. The tree is read
	/// again when files come or go, or torrents are added or removed; ids come from disk paths,
	/// so they stay the same across readings.
	/// </summary>
	public sealed class FileServer : Logging, IMediaServer, IDisposable
	{
		private readonly object sync = new object();
		private readonly DlnaMediaTypes types;
		private readonly DirectoryInfo[] directories;
		private readonly List<IView> views = new List<IView>();
		private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
		private readonly Dictionary<string, IMediaItem> added = new Dictionary<string, IMediaItem>();
		private Dictionary<string, IMediaItem> ids = new Dictionary<string, IMediaItem>();
		private Dictionary<string, string> paths = new Dictionary<string, string>();
		private IMediaFolder root;
		private BindingList<TorrentStatus> movies;
		/// <summary>
		/// Starts true so the first lookup builds the tree. It is volatile because watcher
		/// callbacks set it from other threads without taking sync.
		/// </summary>
		private volatile bool changed = true;

		public FileServer(DlnaMediaTypes types, DirectoryInfo[] directories)
		{
			this.types = types;
			this.directories = directories;
			FriendlyName = "Movies on " + Environment.MachineName;
			// MD5 yields exactly the 16 bytes a Guid needs, so the same directory list in the same
			// order gives the same device id on every run.
			Uuid = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", directories.Select(d => d.FullName)))));
			foreach (var d in directories) {
				var watcher = new FileSystemWatcher(d.FullName) { IncludeSubdirectories = true };
				// These handlers only mark the tree stale. Changed events are not hooked, so
				// editing a file in place does not cause a rescan.
				watcher.Created += (s, e) => changed = true;
				watcher.Deleted += (s, e) => changed = true;
				watcher.Renamed += (s, e) => changed = true;
				watcher.EnableRaisingEvents = true;
				watchers.Add(watcher);
			}
		}

		public sealed class FileEventArgs : EventArgs
		{
			public readonly string filename;
			public readonly TimeSpan? duration;

			public FileEventArgs(string filename, TimeSpan? duration)
			{
				this.filename = filename;
				this.duration = duration;
			}
		}

		public event EventHandler<FileEventArgs> OnFileRequested;

		public string FriendlyName { get; private set; }
		public Guid Uuid { get; private set; }

		/// <summary>
		/// The torrents whose names PrettyView turns into film titles.
		/// </summary>
		public BindingList<TorrentStatus> Movies
		{
			get { return movies; }
			set {
				if (movies != null) {
					movies.ListChanged -= MoviesChanged;
				}
				movies = value;
				if (movies != null) {
					movies.ListChanged += MoviesChanged;
				}
				changed = true;
			}
		}

		private void MoviesChanged(object sender, ListChangedEventArgs e)
		{
			// ItemChanged fires for property updates of a torrent already in the list and is
			// ignored. Adds, removes and resets change which names PrettyView can match, so they
			// force a reload.
			if (e.ListChangedType != ListChangedType.ItemChanged) {
				changed = true;
			}
		}

		public void AddView(string name)
		{
			// Fresh view instances are built on every call. Views run in the order AddView was
			// called, and adding the same name twice applies that view twice.
			var view = new IView[] { new PlainView(), new PrettyView() }.FirstOrDefault(v => v.Name == name);
			if (view == null) {
				throw new ArgumentException("No such view: " + name);
			}
			views.Add(view);
		}

		/// <summary>
		/// Reads the directories into a tree, applies the views and registers every item by id.
		/// </summary>
		public void Load()
		{
			lock (sync) {
				// Cleared before scanning, so a watcher event that arrives during the scan sets it
				// again and the following lookup reloads once more instead of losing the change.
				changed = false;
				// A new map each time, since Scan fills it through SetPath; entries for deleted
				// files disappear with the old map.
				paths = new Dictionary<string, string>();
				var r = new VirtualFolder(this, null, FriendlyName, "0");
				foreach (var d in directories) {
					// Every top directory is scanned into the same root with id "0", so their
					// contents merge into one folder and each directory's path maps to "0".
					r.Path = d.FullName;
					Scan(r, d);
				}
				IMediaFolder tree = r;
				foreach (var v in views) {
					tree = v.Transform(this, tree);
				}
				var map = new Dictionary<string, IMediaItem>();
				Register(map, tree);
				// ids and root are replaced only after the whole tree has been transformed and
				// indexed.
				ids = map;
				root = tree;
				InfoFormat("Loaded {0} items", map.Count);
			}
		}

		private void Scan(BaseFolder folder, DirectoryInfo dir)
		{
			// The trailing separator is removed so the key matches what GetIdForFolder builds,
			// e.g. "D:\Films\" becomes "D:\Films".
			SetPath(dir.FullName.TrimEnd(Path.DirectorySeparatorChar), folder.Id);
			foreach (var sub in dir.EnumerateDirectories()) {
				var f = new VirtualFolder(this, folder, sub.Name, MakeId(sub.FullName));
				// Depth-first: the subfolder is filled before its parent adopts it. Its id is
				// MakeId of the full path, so it stays the same on every reload.
				Scan(f, sub);
				folder.AdoptFolder(f);
			}
			foreach (var file in dir.EnumerateFiles()) {
				// E.g. "Movie.MKV" gives "mkv", which maps to MATROSKA and Video, and the file is
				// kept only when types includes Video. A file with no extension gives "" and is
				// skipped.
				var ext = file.Extension.TrimStart('.').ToLowerInvariant();
				DlnaMime mime;
				if (DlnaMaps.Ext2Dlna.TryGetValue(ext, out mime) && types.HasFlag(DlnaMaps.Ext2Media[ext])) {
					var item = new BaseFile(this, file, mime, DlnaMaps.Ext2Media[ext]);
					folder.AddFile(item);
					SetPath(file.FullName, item.Id);
				}
			}
		}

		private static void Register(Dictionary<string, IMediaItem> map, IMediaFolder folder)
		{
			// Each folder is registered before its children; a later entry with the same id
			// overwrites an earlier one.
			map[folder.Id] = folder;
			foreach (var f in folder.ChildFolders) {
				Register(map, f);
			}
			foreach (var i in folder.ChildItems) {
				map[i.Id] = i;
			}
		}

		internal static string MakeId(string path)
		{
			// Takes the first 8 of the 16 MD5 bytes as lower-case hex with the dashes removed, so
			// every id is 16 characters long.
			return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(path)), 0, 8).Replace("-", "").ToLowerInvariant();
		}

		public IMediaItem GetItem(string id)
		{
			// Monitor locks are re-entrant, so Load taking sync again here does not deadlock.
			lock (sync) {
				if (changed) {
					Load();
				}
				// Prefixed ids are not in the maps and go to the matching handler, with the
				// current root where it takes one. A null id throws at the first StartsWith.
				if (id.StartsWith("search:")) {
					return SearchFolder.HandleSearchItem(id, root);
				}
				if (id.StartsWith("movie:")) {
					return SearchFolder.HandleMovieItem(id, root);
				}
				if (id.StartsWith("trailer:")) {
					return SearchFolder.HandleTrailerItem(id);
				}
				if (id.StartsWith("browse:")) {
					return SearchFolder.HandleBrowseItem(id, root);
				}
				if (id.StartsWith("action:")) {
					return ActionFolder.HandleActionItem(id);
				}
				IMediaItem item;
				// Tree ids are checked before added ids, so a tree item hides an added item with
				// the same id; the result is null when neither map has it.
				return ids.TryGetValue(id, out item) || added.TryGetValue(id, out item) ? item : null;
			}
		}

		/// <summary>
		/// The id of the folder or file at a disk path, or null when none is served there.
		/// </summary>
		public string GetIdForFolder(string path)
		{
			lock (sync) {
				if (changed) {
					Load();
				}
				string id;
				// The key is case-sensitive and must match the form Scan stored, which is why the
				// path goes through GetFullPath and the trim.
				return paths.TryGetValue(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), out id) ? id : null;
			}
		}

		public void SetPath(string path, string id)
		{
			// Takes no lock; the calls from Scan run inside Load's lock.
			paths[path] = id;
		}

		/// <summary>
		/// Serves an item that lies outside the tree (covers, icons) under an id of its own.
		/// </summary>
		public void AddFileToServerList(string id, IMediaItem item)
		{
			lock (sync) {
				// Kept outside ids so it survives reloads; a second call with the same id replaces
				// the item.
				added[id] = item;
			}
		}

		internal void FileRequested(BaseFile file)
		{
			// Copied to a local so an unsubscribe between the check and the call cannot leave a
			// null handler.
			var handler = OnFileRequested;
			if (handler != null) {
				handler(this, new FileEventArgs(file.Path, file.Duration));
			}
		}

		public void Dispose()
		{
			foreach (var w in watchers) {
				w.Dispose();
			}
			// Unhooks MoviesChanged from the torrent list.
			Movies = null;
		}
	}
}
