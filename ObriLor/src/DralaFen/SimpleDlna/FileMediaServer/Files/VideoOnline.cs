/*
 * Represents a trailer on the video site as a playable video item. Its bytes come from the
 * helper's OpenTrailerStream for the stored source, with an optional cover image fetched from a
 * URL.
 */
using System;
using System.IO;
using DralaFen.SimpleDlna.Server;
using ObriLor.Helpers;

namespace DralaFen.SimpleDlna.FileMediaServer.Files
{
	/// <summary>
	/// A trailer on the video site, streamed through the YouTube helper when it is played.
	/// </summary>
	public sealed class VideoOnline : IMediaCover
	{
		private readonly string source;
		private readonly Cover cover;

		public VideoOnline(string id, string source, string title, DlnaMime type, string coverUrl)
		{
			Id = id;
			this.source = source;
			Title = title;
			Type = type;
			// No cover is made when the URL is null or empty; Cover then returns null and no album
			// art is advertised for this item.
			if (!string.IsNullOrEmpty(coverUrl)) {
				cover = new Cover(coverUrl);
			}
		}

		public string Id { get; set; }
		public string Title { get; private set; }
		public DlnaMime Type { get; private set; }
		public DlnaMediaTypes MediaType { get { return DlnaMediaTypes.Video; } }
		public string PN { get { return DlnaMaps.PN[Type]; } }
		public IMediaCoverResource Cover { get { return cover; } }
		/// <summary>
		/// Opens a new stream on every read.
		/// </summary>
		public Stream Content { get { return YouTube.Instance.OpenTrailerStream(source); } }

		public IHeaders Properties
		{
			get {
				return new RawHeaders { { "Title", Title }, { "Type", DlnaMaps.Mime[Type] } };
			}
		}

		public int CompareTo(IMediaItem other)
		{
			return string.Compare(Title, other.Title, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
