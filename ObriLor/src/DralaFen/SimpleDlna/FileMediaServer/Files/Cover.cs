/*
 * Supplies cover art as a DLNA image resource from one of three sources: a picture file on disk,
 * the first picture embedded in a media file's tags, or an image fetched from a URL. Content picks
 * the source on every read, and only the URL bytes are cached.
 */
using System;
using System.IO;
using System.Net;
using DralaFen.SimpleDlna.FileMediaServer.Files.VideoFile;
using DralaFen.SimpleDlna.Server;

namespace DralaFen.SimpleDlna.FileMediaServer.Files
{
	/// <summary>
	/// A cover picture: a picture file, the picture embedded in a media file's tags, or an image
	/// downloaded once from a URL.
	/// </summary>
	public sealed class Cover : IMediaCoverResource
	{
		private readonly FileInfo file;
		private readonly string url;
		private byte[] downloaded;

		public Cover(FileInfo file)
		{
			this.file = file;
			Title = file.Name;
		}

		public Cover(string url)
		{
			this.url = url;
			Title = url;
		}

		public string Id { get; set; }
		public string Title { get; private set; }
		public DlnaMediaTypes MediaType { get { return DlnaMediaTypes.Image; } }
		/// <summary>
		/// Chosen from the title's ending only. A URL or file name ending in ".png" gives PNG, and
		/// anything else, including a null title, gives JPEG.
		/// </summary>
		public DlnaMime Type { get { return (Title ?? "").EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? DlnaMime.PNG : DlnaMime.JPEG; } }
		public string PN { get { return DlnaMaps.PN[Type]; } }

		public IHeaders Properties
		{
			get {
				return new RawHeaders { { "Title", Title }, { "Type", DlnaMaps.Mime[Type] } };
			}
		}

		/// <summary>
		/// The picture's bytes, or null when there is no picture.
		/// </summary>
		public Stream Content
		{
			get {
				if (url != null) {
					// The download happens once under the instance lock. If it throws, downloaded
					// stays null and the next read tries again; each read gets its own stream over
					// the shared bytes.
					lock (this) {
						if (downloaded == null) {
							using (var client = new WebClient()) {
								downloaded = client.DownloadData(url);
							}
						}
					}
					return new MemoryStream(downloaded);
				}
				if (!file.Exists) {
					return null;
				}
				DlnaMediaTypes media;
				// Files whose extension maps to Image are served as they are. Any other file is
				// opened with TagLib and yields its first embedded picture, or null when it has
				// none.
				if (DlnaMaps.Ext2Media.TryGetValue(file.Extension.TrimStart('.').ToLowerInvariant(), out media) && media == DlnaMediaTypes.Image) {
					return file.OpenRead();
				}
				using (var tags = TagLib.File.Create(new SimpleFileAbstraction(file.FullName))) {
					return tags.Tag.Pictures.Length == 0 ? null : tags.Tag.Pictures[0].Data.ToStream();
				}
			}
		}

		public int CompareTo(IMediaItem other)
		{
			return string.Compare(Title, other.Title, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
