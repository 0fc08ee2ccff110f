// Stand-in for the web services ObriLor calls (the movie database, the review service, Trakt, the IMDB
// suggestions, the review-site pages, the torrent search, the image hosts and the services other files
// of this folder add): one local HTTP proxy, set as WebRequest.DefaultWebProxy, that sees each absolute
// URL, opens https tunnels (CONNECT) with its own certificate (trakt.pfx) and answers per host.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace WebServices
{
	/// <summary>
	/// Answers proxied HTTP requests locally instead of passing them on to the hosts they name.
	/// Start listens on a free loopback port and sets itself as WebRequest.DefaultWebProxy. Each
	/// accepted connection is served on the thread pool: a CONNECT becomes a TLS tunnel using
	/// trakt.pfx, then the request head and body are parsed into a StandInRequest, recorded, and
	/// given to the handler registered for its host. The handler's StandInReply is written back and
	/// the connection closes. Dispose restores the previous proxy and certificate callback.
	/// </summary>
	public class StandInRequest {
		public string Method;
		/// <summary>The absolute URL as the proxy saw it (https for a tunnelled request).</summary>
		public Uri Url;
		/// <summary>The host name, without port.</summary>
		public string Host;
		public NameValueCollection Query;
		public NameValueCollection Headers = new NameValueCollection();
		public byte[] Body = new byte[0];
		public string BodyText = "";
	}

	public class StandInReply {
		public int Status = 200;
		public string ContentType = "application/json; charset=utf-8";
		public byte[] Body = new byte[0];

		public static StandInReply Json(object value) {
			return Text(JsonConvert.SerializeObject(value), "application/json; charset=utf-8");
		}

		public static StandInReply Text(string text, string contentType = "text/plain; charset=utf-8") {
			return new StandInReply { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
		}

		public static StandInReply Bytes(byte[] data, string contentType) {
			return new StandInReply { ContentType = contentType, Body = data };
		}

		public static StandInReply NotFound(string body = "") {
			var reply = Text(body);
			reply.Status = 404;
			return reply;
		}
	}

	public partial class WebStandIn : IDisposable {
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly Dictionary<string, Func<StandInRequest, StandInReply>> handlers = new Dictionary<string, Func<StandInRequest, StandInReply>>(StringComparer.OrdinalIgnoreCase);
		readonly List<StandInRequest> requests = new List<StandInRequest>();
		readonly X509Certificate2 certificate;
		IWebProxy previousProxy;
		RemoteCertificateValidationCallback previousValidation;

		public int Port { get; private set; }
		public Catalogue Catalogue { get; private set; }

		/// <summary>A copy of every request seen so far, in order.</summary>
		public List<StandInRequest> Requests {
			get {
				lock (requests)
					return requests.ToList();
			}
		}

		WebStandIn() {
			// CodeBase, not Location: a test runner may run a shadow copy of this assembly.
			string folder = Path.GetDirectoryName(new Uri(typeof(WebStandIn).Assembly.CodeBase).LocalPath);
			Catalogue = Catalogue.Load(Path.Combine(folder, "catalogue.json"));
			certificate = new X509Certificate2(Path.Combine(folder, "trakt.pfx"), "");
			RegisterMovieServices();
			RegisterSubtitleService();
			RegisterUpdateAndLicence();
		}

		partial void RegisterSubtitleService();
		partial void RegisterUpdateAndLicence();

		/// <summary>
		/// Listens on a free loopback port and becomes the proxy of every WebRequest; its certificate
		/// is accepted until Dispose.
		/// </summary>
		public static WebStandIn Start() {
			var standIn = new WebStandIn();
			standIn.listener.Start();
			standIn.Port = ((IPEndPoint)standIn.listener.LocalEndpoint).Port;
			standIn.previousProxy = WebRequest.DefaultWebProxy;
			standIn.previousValidation = ServicePointManager.ServerCertificateValidationCallback;
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + standIn.Port + "/");
			ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
			new Thread(standIn.Accept) { IsBackground = true }.Start();
			return standIn;
		}

		public void Register(string host, Func<StandInRequest, StandInReply> handler) {
			lock (handlers)
				handlers[host] = handler;
		}

		public void Dispose() {
			listener.Stop();
			WebRequest.DefaultWebProxy = previousProxy;
			ServicePointManager.ServerCertificateValidationCallback = previousValidation;
		}

		void Accept() {
			try {
				while (true) {
					var client = listener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(state => Serve(client));
				}
			} catch (SocketException) {
			} catch (ObjectDisposedException) {
			}
		}

		/// <summary>One request per connection: a proxied one, or one inside a CONNECT tunnel.</summary>
		void Serve(TcpClient client) {
			Stream stream = client.GetStream();
			try {
				var head = ReadHead(stream);
				string tunnelHost = null;
				if (head != null && head[0].StartsWith("CONNECT ")) {
					tunnelHost = head[0].Split(' ')[1].Split(':')[0];
					Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
					var ssl = new SslStream(stream);
					ssl.AuthenticateAsServer(certificate);
					stream = ssl;
					head = ReadHead(stream);
				}
				if (head != null)
					Answer(stream, Parse(stream, head, tunnelHost));
			} catch (IOException) {
			} catch (SocketException) {
			} finally {
				stream.Dispose();
				client.Close();
			}
		}

		static string[] ReadHead(Stream stream) {
			var head = new StringBuilder();
			while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n") {
				int b = stream.ReadByte();
				if (b < 0)
					return null;
				head.Append((char)b);
			}
			return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		StandInRequest Parse(Stream stream, string[] head, string tunnelHost) {
			var line = head[0].Split(' ');
			var request = new StandInRequest { Method = line[0] };
			foreach (var header in head.Skip(1)) {
				int colon = header.IndexOf(':');
				request.Headers.Add(header.Substring(0, colon).Trim(), header.Substring(colon + 1).Trim());
			}
			request.Url = tunnelHost == null ? new Uri(line[1]) : new Uri("https://" + tunnelHost + line[1]);
			request.Host = request.Url.Host;
			request.Query = HttpUtility.ParseQueryString(request.Url.Query);
			int length;
			if (int.TryParse(request.Headers["Content-Length"], out length) && length > 0) {
				if ((request.Headers["Expect"] ?? "").Contains("100-continue"))
					Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
				request.Body = new byte[length];
				for (int read = 0, n; read < length; read += n) {
					n = stream.Read(request.Body, read, length - read);
					if (n <= 0)
						throw new IOException("Request body cut short");
				}
				request.BodyText = Encoding.UTF8.GetString(request.Body);
			}
			return request;
		}

		void Answer(Stream stream, StandInRequest request) {
			lock (requests)
				requests.Add(request);
			Func<StandInRequest, StandInReply> handler;
			lock (handlers)
				handlers.TryGetValue(request.Host, out handler);
			StandInReply reply;
			try {
				// A host with no registered handler gets a 404 here, where a real proxy would
				// forward the request to that host. A handler that throws gives a 500 whose body
				// is the exception text.
				reply = handler != null ? handler(request) : StandInReply.NotFound("No such host: " + request.Host);
			} catch (Exception e) {
				reply = StandInReply.Text(e.ToString());
				reply.Status = 500;
			}
			var head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
				reply.Status, (HttpStatusCode)reply.Status, reply.ContentType, reply.Body.Length);
			Write(stream, Encoding.ASCII.GetBytes(head));
			if (request.Method != "HEAD")
				Write(stream, reply.Body);
		}

		static void Write(Stream stream, byte[] data) {
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}
	}
}
