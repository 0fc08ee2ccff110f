namespace DralaFen.SimpleDlna.Utilities
{
	public enum StreamPumpResult
	{
		Delivered,
		Aborted
	}

	/// <summary>
	/// Told how a pump ended, once its copying stops.
	/// </summary>
	public delegate void StreamPumpCallback(StreamPump pump, StreamPumpResult result);
}
