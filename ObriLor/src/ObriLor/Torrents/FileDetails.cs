namespace ObriLor.Torrents
{
	/// <summary>
	/// One file of a torrent as the engine reports it.
	/// </summary>
	public class FileDetails
	{
		public string filename { get; set; }
		public long size { get; set; }
		public long progress { get; set; }
		public TorrentStatus Manager { get; set; }
	}

	/// <summary>
	/// The engine's torrent states, by number.
	/// </summary>
	public enum state_t
	{
		queued_for_checking = 0,
		checking_files = 1,
		downloading_metadata = 2,
		downloading = 3,
		finished = 4,
		seeding = 5,
		allocating = 6,
		paused = 7
	}
}
