/*
 * Adds display strings to torrent file details, plus a formatter giving whole, truncated gigabytes
 * or megabytes.
 */
namespace TorrentDLNA
{
	class FileDetailesExt : ObriLor.Torrents.FileDetails
	{
		public string StringProgress { get; set; }
		public string StringSize { get; set; }
		public string ToSizeStr(long size)
		{
			if (size > 1073741824)
			{
				return (size / 1024 / 1024 / 1024) + "GB";
			}
			else
			{
				return (size / 1024 / 1024) + "MB";
			}
		}
	}
}
