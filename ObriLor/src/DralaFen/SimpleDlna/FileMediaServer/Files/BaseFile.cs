using System;
using System.IO;
using DralaFen.SimpleDlna.FileMediaServer.Files.VideoFile;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.Utilities;
using TorrentDLNA.Signal;

namespace DralaFen.SimpleDlna.FileMediaServer.Files
{
	/// <summary>
	/// A media file on disk. Its cover is the torrent's art when Signaler knows it, else a
	/// picture in its tags (or the picture itself).
	/// </summary>
	public class BaseFile : Logging, IMediaCover
	{
		private readonly FileServer server;
		private bool tagsRead;
		private bool hasPicture;
		private TimeSpan? duration;

		public BaseFile(FileServer server, FileInfo file, DlnaMime type, DlnaMediaTypes mediaType)
		{
			this.server = server;
			Path = file.FullName;
			Type = type;
			MediaType = mediaType;
			Id = FileServer.MakeId(Path);
		}

		public string Id { get; set; }
		public string Path { get; private set; }
		public DlnaMime Type { get; private set; }
		public DlnaMediaTypes MediaType { get; private set; }
		public string PN { get { return DlnaMaps.PN[Type]; } }
		public string Title { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }

		/// <summary>
		/// Opening the content tells the server that the file is wanted.
		/// </summary>
		public Stream Content
		{
			get {
				server.FileRequested(this);
				return new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			}
		}

		public TimeSpan? Duration
		{
			get {
				ReadTags();
				return duration;
			}
		}

		public IMediaCoverResource Cover
		{
			get {
				var url = Signaler.Instance.CoverUrlByFilename(Path);
				if (!string.IsNullOrEmpty(url)) {
					return new Cover(url);
				}
				ReadTags();
				return hasPicture ? new Cover(new FileInfo(Path)) : null;
			}
		}

		public IHeaders Properties
		{
			get {
				var properties = new RawHeaders {
					{ "Title", Title },
					{ "Type", DlnaMaps.Mime[Type] },
					{ "Size", new FileInfo(Path).Length.ToString() }
				};
				if (Duration.HasValue) {
					properties.Add("Duration", Duration.Value.ToString(@"h\:mm\:ss\.fff"));
				}
				return properties;
			}
		}

		/// <summary>
		/// Reads the duration and whether a picture is embedded, once; a picture file is its own
		/// picture.
		/// </summary>
		private void ReadTags()
		{
			if (tagsRead) {
				return;
			}
			tagsRead = true;
			if (MediaType == DlnaMediaTypes.Image) {
				hasPicture = true;
				return;
			}
			try {
				using (var tags = TagLib.File.Create(new SimpleFileAbstraction(Path))) {
					duration = tags.Properties.Duration;
					hasPicture = tags.Tag.Pictures.Length > 0;
				}
			} catch (Exception e) {
				Debug(e);
			}
		}

		public int CompareTo(IMediaItem other)
		{
			return string.Compare(Title, other.Title, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
