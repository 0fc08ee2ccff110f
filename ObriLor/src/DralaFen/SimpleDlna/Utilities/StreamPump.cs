/*
 * Copies an input stream to an output stream asynchronously, starting as soon as it is
 * constructed. Each completed read starts a write of the bytes read, and each completed write
 * starts the next read, so the one buffer is never read into and written from at once. End of
 * input or any exception ends the chain through Finish, which invokes the optional callback
 * asynchronously and releases the semaphore that Wait blocks on.
 */
using System;
using System.IO;
using System.Threading;

namespace DralaFen.SimpleDlna.Utilities
{
	public sealed class StreamPump : Logging, IDisposable
	{
		private readonly byte[] buffer;
		private readonly StreamPumpCallback callback;

		/// <summary>
		/// Starts at zero with a maximum of one, so Wait blocks until Finish releases it.
		/// </summary>
		private readonly SemaphoreSlim sem = new SemaphoreSlim(0, 1);
		public Stream Input { get; private set; }
		public Stream Output { get; private set; }

		public StreamPump(Stream inputStream, Stream outputStream,
		                  StreamPumpCallback callback, int bufferSize)
		{
			buffer = new byte[bufferSize];
			Input = inputStream;
			Output = outputStream;
			this.callback = callback;
			Pump();
		}

		private void Finish(StreamPumpResult result)
		{
			if (callback != null) {
				callback.BeginInvoke(this, result,
				(ir) => {
					callback.EndInvoke(ir);
				}, null);
			}
			sem.Release();
		}

		private void Pump()
		{
			try {
				Input.BeginRead(buffer, 0, buffer.Length,
				(readResult) => {
					try {
						var read = Input.EndRead(readResult);
						// A read returning zero bytes means the input has ended.
						if (read <= 0) {
							Finish(StreamPumpResult.Delivered);
							return;
						}
						try {
							Output.BeginWrite(buffer, 0, read,
							(writeResult) => {
								try {
									Output.EndWrite(writeResult);
									Pump();
								} catch (Exception e) {
									Debug(e);
									Finish(StreamPumpResult.Aborted);
								}
							}, null);
						} catch (Exception e) {
							Debug(e);
							Finish(StreamPumpResult.Aborted);
						}
					} catch (Exception e) {
						Error(e);
						Finish(StreamPumpResult.Aborted);
					}
				}, null);
			} catch (Exception e) {
				Error(e);
				Finish(StreamPumpResult.Aborted);
			}
		}

		public void Dispose()
		{
			sem.Dispose();
		}

		public bool Wait(int timeout)
		{
			return sem.Wait(timeout);
		}
	}
}
