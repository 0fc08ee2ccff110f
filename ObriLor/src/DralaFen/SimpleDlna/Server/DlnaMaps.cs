/*
 * Lookup tables for the media formats the server knows: the MIME type and DLNA profile of each
 * format, and the format and media kind of each file extension.
 */
using System.Collections.Generic;

namespace DralaFen.SimpleDlna.Server
{
	public enum DlnaMime
	{
		AVC,
		AVI,
		MATROSKA,
		MPEG,
		WMV,
		JPEG,
		PNG,
		MP3,
		AAC
	}

	public static class DlnaMaps
	{
		/// <summary>
		/// Every DlnaMime needs an entry here and in PN, since both tables are indexed directly
		/// when answering requests.
		/// </summary>
		public static readonly Dictionary<DlnaMime, string> Mime = new Dictionary<DlnaMime, string> {
			{ DlnaMime.AVC, "video/mp4" },
			{ DlnaMime.AVI, "video/avi" },
			{ DlnaMime.MATROSKA, "video/x-matroska" },
			{ DlnaMime.MPEG, "video/mpeg" },
			{ DlnaMime.WMV, "video/x-ms-wmv" },
			{ DlnaMime.JPEG, "image/jpeg" },
			{ DlnaMime.PNG, "image/png" },
			{ DlnaMime.MP3, "audio/mpeg" },
			{ DlnaMime.AAC, "audio/mp4" }
		};

		/// <summary>
		/// DLNA profile names. JPEG and PNG carry the thumbnail profiles, since pictures are served
		/// here as covers.
		/// </summary>
		public static readonly Dictionary<DlnaMime, string> PN = new Dictionary<DlnaMime, string> {
			{ DlnaMime.AVC, "AVC_MP4_HP_HD_AAC" },
			{ DlnaMime.AVI, "AVI" },
			{ DlnaMime.MATROSKA, "MATROSKA" },
			{ DlnaMime.MPEG, "MPEG_PS_PAL" },
			{ DlnaMime.WMV, "WMVHIGH_FULL" },
			{ DlnaMime.JPEG, "JPEG_TN" },
			{ DlnaMime.PNG, "PNG_TN" },
			{ DlnaMime.MP3, "MP3" },
			{ DlnaMime.AAC, "AAC_ISO_320" }
		};

		/// <summary>
		/// Keyed by the lower-case extension without its dot.
		/// </summary>
		public static readonly Dictionary<string, DlnaMime> Ext2Dlna = new Dictionary<string, DlnaMime> {
			{ "mp4", DlnaMime.AVC }, { "m4v", DlnaMime.AVC },
			{ "avi", DlnaMime.AVI }, { "divx", DlnaMime.AVI },
			{ "mkv", DlnaMime.MATROSKA },
			{ "mpg", DlnaMime.MPEG }, { "mpeg", DlnaMime.MPEG },
			{ "wmv", DlnaMime.WMV },
			{ "jpg", DlnaMime.JPEG }, { "jpeg", DlnaMime.JPEG },
			{ "png", DlnaMime.PNG },
			{ "mp3", DlnaMime.MP3 },
			{ "m4a", DlnaMime.AAC }
		};

		/// <summary>
		/// Derived in the static constructor rather than listed by hand.
		/// </summary>
		public static readonly Dictionary<string, DlnaMediaTypes> Ext2Media = new Dictionary<string, DlnaMediaTypes>();

		static DlnaMaps()
		{
			foreach (var e in Ext2Dlna) {
				// Static field initialisers run before the static constructor body, so Mime and
				// Ext2Dlna are already filled. The kind follows the MIME prefix: "mkv" gives
				// "video/x-matroska" and Video, "png" gives Image, and anything else, such as
				// "audio/mpeg", gives Audio. A new extension only needs an Ext2Dlna entry whose
				// format is in Mime.
				var mime = Mime[e.Value];
				Ext2Media[e.Key] = mime.StartsWith("video/") ? DlnaMediaTypes.Video : mime.StartsWith("image/") ? DlnaMediaTypes.Image : DlnaMediaTypes.Audio;
			}
		}
	}
}
