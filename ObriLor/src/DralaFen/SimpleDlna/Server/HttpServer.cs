/*
 * Accepts TCP connections on a background thread and serves each connection on its own thread,
 * reading HTTP/1.1 requests in a keep-alive loop. Each request goes to the first mounted media
 * server whose prefix starts the path. The response is written with a single byte range when the
 * body is seekable, and the connection stays open unless the client asked to close it or the body
 * has no known length. RangeStream caps the bytes copied to the chosen range, and ReadLine parses
 * the head byte by byte from the same buffered stream the body is read from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DralaFen.SimpleDlna.Utilities;

namespace DralaFen.SimpleDlna.Server
{
	/// <summary>
	/// A small HTTP/1.1 server on a TcpListener. Media servers are mounted under /mm-1/, /mm-2/, ...
	/// and answered by MediaMount; SSDP searches for them are answered by SsdpHandler.
	/// </summary>
	public sealed class HttpServer : Logging, IDisposable
	{
		internal static readonly string Signature = Environment.OSVersion.Platform + "/" + Environment.OSVersion.Version + " UPnP/1.0 DLNADOC/1.50 SimpleDlna/1.0";
		/// <summary>
		/// Matches one range only: "bytes=100-", "bytes=100-199" or "bytes=-500". A list such as
		/// "bytes=0-1,5-9" does not match and gets the whole body with 200.
		/// </summary>
		private static readonly Regex rangeExpr = new Regex(@"^bytes=(\d*)-(\d*)$");
		/// <summary>
		/// Send indexes this map, so any status a response uses must be listed here.
		/// </summary>
		private static readonly Dictionary<int, string> statusText = new Dictionary<int, string> {
			{ 200, "OK" }, { 206, "Partial Content" }, { 404, "Not Found" }, { 416, "Requested Range Not Satisfiable" }, { 500, "Internal Server Error" }
		};

		private readonly TcpListener listener;
		private readonly List<MediaMount> mounts = new List<MediaMount>();
		private readonly SsdpHandler ssdp;
		private volatile bool running;

		public HttpServer(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			// Read back from the listener, so a port of 0 reports the one the system picked.
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			running = true;
			new Thread(Accept) { IsBackground = true, Name = "HttpServer" }.Start();
			ssdp = new SsdpHandler(this);
			InfoFormat("Listening on port {0}", Port);
		}

		public int Port { get; private set; }

		internal List<MediaMount> Mounts
		{
			get {
				lock (mounts) {
					// A copy taken under the lock, so callers can iterate without holding it while
					// RegisterMediaServer adds mounts.
					return mounts.ToList();
				}
			}
		}

		public bool IsRunning()
		{
			return running;
		}

		/// <summary>
		/// This machine's first LAN IPv4 address (loopback when it has none) and the port.
		/// </summary>
		public string LocalHostPort()
		{
			// Takes the first IPv4 address of an interface that is neither down nor loopback, in
			// the order the system lists them.
			var address = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus != OperationalStatus.Down && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
				.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
			return address + ":" + Port;
		}

		public void RegisterMediaServer(IMediaServer server)
		{
			string prefix;
			lock (mounts) {
				// Numbered from the count, so the first mount gets /mm-1/. Mounts are never
				// removed, so the numbers stay unique, and the trailing slash keeps /mm-1/ from
				// matching paths under /mm-10/.
				prefix = "/mm-" + (mounts.Count + 1) + "/";
				mounts.Add(new MediaMount(server, prefix));
			}
			InfoFormat("Mounted {0} at {1}", server.FriendlyName, prefix);
		}

		public void Dispose()
		{
			// Cleared before the listener stops, so the exception AcceptTcpClient throws then is
			// not logged as an error, and request loops end after their current request.
			running = false;
			ssdp.Dispose();
			listener.Stop();
			foreach (var disposable in Mounts.Select(m => m.Server).OfType<IDisposable>()) {
				disposable.Dispose();
			}
			Info("Server stopped");
		}

		private void Accept()
		{
			while (running) {
				try {
					var client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				} catch (Exception e) {
					if (running) {
						Error(e);
					}
				}
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream()) {
				// A read that waits longer than 60 seconds throws IOException, which ends the
				// connection and is logged only at debug level.
				client.ReceiveTimeout = 60000;
				var input = new BufferedStream(stream);
				try {
					string line;
					// An empty line or the end of the stream ends the connection, and so does a
					// request line without exactly three space-separated parts.
					while (!string.IsNullOrEmpty(line = ReadLine(input)) && running) {
						var parts = line.Split(' ');
						if (parts.Length != 3) {
							break;
						}
						// The query string is dropped and the path is unescaped once, so escaped
						// ids in links arrive decoded.
						var request = new HttpRequest { Method = parts[0], Path = Uri.UnescapeDataString(parts[1].Split('?')[0]) };
						for (var header = ReadLine(input); !string.IsNullOrEmpty(header); header = ReadLine(input)) {
							var colon = header.IndexOf(':');
							if (colon > 0) {
								// A repeated header keeps its last value; lines without a colon,
								// or starting with one, are ignored.
								request.Headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
							}
						}
						string value;
						var body = new byte[request.Headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
						// The body is read through input rather than stream because the buffered
						// reader may already hold its first bytes. A Content-Length that is not a
						// number throws, which ends the connection with an error log.
						for (int read = 0, n; read < body.Length; read += n) {
							if ((n = input.Read(body, read, body.Length - read)) <= 0) {
								throw new IOException("Connection closed in the request body");
							}
						}
						request.Body = Encoding.UTF8.GetString(body);
						// Used to build absolute URLs in Browse results; without a Host header the
						// LAN address is used.
						request.Host = request.Headers.TryGetValue("Host", out value) ? value : LocalHostPort();
						if (!Send(request, Handle(request), stream)) {
							break;
						}
					}
				} catch (IOException e) {
					Debug(e);
				} catch (Exception e) {
					Error(e);
				}
			}
		}

		private HttpResponse Handle(HttpRequest request)
		{
			try {
				// Exceptions from the mount become a 500 carrying the exception message, so the
				// connection stays usable.
				var mount = Mounts.FirstOrDefault(m => request.Path.StartsWith(m.Prefix));
				if (mount != null) {
					return mount.Handle(request, request.Path.Substring(mount.Prefix.Length));
				}
				return HttpResponse.Text(404, "Not found: " + request.Path);
			} catch (Exception e) {
				Error("Failed to answer " + request.Path, e);
				return HttpResponse.Text(500, e.Message);
			}
		}

		/// <summary>
		/// Writes the response, honouring a single byte range on seekable bodies. Returns whether
		/// the connection can take another request.
		/// </summary>
		private bool Send(HttpRequest request, HttpResponse response, Stream output)
		{
			var body = response.Body;
			var headers = response.Headers;
			string value;
			// Keep-alive is the default, as in HTTP/1.1, unless the client sent Connection: close.
			var keepAlive = !(request.Headers.TryGetValue("Connection", out value) && value.Equals("close", StringComparison.OrdinalIgnoreCase));
			if (body == null) {
				headers["Content-Length"] = "0";
			} else if (!body.CanSeek) {
				// No length can be announced here, so closing the connection marks the end of the
				// body.
				keepAlive = false;
			} else {
				long length = body.Length, start = 0, end = length - 1;
				Match m;
				headers["Accept-Ranges"] = "bytes";
				// Only plain 200 answers get ranges. With length 1000, "bytes=200-" gives 200-999
				// and 800 bytes, "bytes=-300" gives 700-999, "bytes=500-99999" is cut to 500-999,
				// and "bytes=1000-" is refused with 416.
				if (response.Status == 200 && request.Headers.TryGetValue("Range", out value) && (m = rangeExpr.Match(value)).Success) {
					if (m.Groups[1].Length > 0) {
						start = long.Parse(m.Groups[1].Value);
						if (m.Groups[2].Length > 0) {
							end = Math.Min(end, long.Parse(m.Groups[2].Value));
						}
					} else if (m.Groups[2].Length > 0) {
						start = Math.Max(0, length - long.Parse(m.Groups[2].Value));
					}
					if (start >= length || start > end) {
						body.Dispose();
						var refusal = HttpResponse.Text(416, "Range not satisfiable");
						refusal.Headers["Content-Range"] = "bytes */" + length;
						// The refusal's status is 416, so this call skips the range branch and
						// does not recurse again.
						return Send(request, refusal, output);
					}
					response.Status = 206;
					headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", start, end, length);
				}
				// Without a range, start 0 and end length-1 send the whole body; an empty body
				// gives Content-Length 0.
				body.Seek(start, SeekOrigin.Begin);
				headers["Content-Length"] = (end - start + 1).ToString();
				body = new RangeStream(body, end - start + 1);
			}
			headers["Content-Type"] = response.Type;
			headers["Date"] = DateTime.UtcNow.ToString("R");
			headers["Server"] = Signature;
			headers["Connection"] = keepAlive ? "keep-alive" : "close";
			var head = new StringBuilder();
			// The status line and all headers go out in one write before any body bytes.
			head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, statusText[response.Status]);
			foreach (var h in headers) {
				head.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
			}
			var bytes = Encoding.UTF8.GetBytes(head.Append("\r\n").ToString());
			output.Write(bytes, 0, bytes.Length);
			if (body != null) {
				using (body) {
					// HEAD gets the same headers, Content-Length included, but its body is only
					// disposed, never copied. Otherwise a StreamPump copies the body, with 1 << 16
					// (65536) passed as its size, and is waited on without a time limit.
					if (request.Method != "HEAD") {
						using (var pump = new StreamPump(body, output, null, 1 << 16)) {
							pump.Wait(Timeout.Infinite);
						}
					}
				}
			}
			return keepAlive;
		}

		private static string ReadLine(Stream input)
		{
			var bytes = new List<byte>();
			// Carriage returns are dropped and a line feed ends the line. The end of the stream
			// returns null even after some bytes were read, so a truncated line is discarded.
			for (var b = input.ReadByte(); b != '\n'; b = input.ReadByte()) {
				if (b < 0) {
					return null;
				}
				if (b != '\r') {
					bytes.Add((byte)b);
				}
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}
	}

	internal sealed class HttpRequest
	{
		public string Method;
		public string Path;
		public string Host;
		public string Body;
		public readonly RawHeaders Headers = new RawHeaders();
	}

	internal sealed class HttpResponse
	{
		public int Status = 200;
		public string Type = "text/html; charset=utf-8";
		public Stream Body;
		public readonly RawHeaders Headers = new RawHeaders();

		public static HttpResponse Text(int status, string text, string type = "text/plain; charset=utf-8")
		{
			return new HttpResponse { Status = status, Type = type, Body = new MemoryStream(Encoding.UTF8.GetBytes(text)) };
		}
	}

	/// <summary>
	/// Reads at most a given number of bytes from the current position of another stream.
	/// </summary>
	internal sealed class RangeStream : Stream
	{
		private readonly Stream inner;
		private long left;

		public RangeStream(Stream inner, long length)
		{
			this.inner = inner;
			left = length;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Never asks the inner stream for more than remains, and returns 0 once the range is
			// used up, which ends the copy.
			var read = left <= 0 ? 0 : inner.Read(buffer, offset, (int)Math.Min(count, left));
			left -= read;
			return read;
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				// Disposes the inner stream too, so Send's using block closes the underlying file.
				inner.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
