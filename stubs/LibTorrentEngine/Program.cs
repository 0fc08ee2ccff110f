// Stand-in for the libtorrent.exe engine (not served here): the HTTP interface on localhost:8080 that
// ObriLor/LibTorrent.cs drives. It keeps the torrents it is given and reports them; it downloads nothing,
// so a torrent never gets its metadata and stays without files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace LibTorrentEngine
{
	class Torrent
	{
		public string InfoHash;
		public string Name;
		public bool Paused;
		public DateTime StartTime;
	}

	static class Program
	{
		// state_t numbers as the program reads them
		const int DownloadingMetadata = 2, PausedState = 7;

		static readonly Dictionary<string, Torrent> torrents = new Dictionary<string, Torrent>();
		static readonly Dictionary<string, string> options = new Dictionary<string, string>();
		static readonly JavaScriptSerializer json = new JavaScriptSerializer();

		static int Main() {
			var listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:8080/");
			try {
				listener.Start();
			} catch (Exception e) {
				Console.Error.WriteLine("cannot listen on localhost:8080: " + e.Message);
				return 1;
			}
			// Like the engine, it logs each request and its answer to standard output, which LibTorrent redirects
			// and reads.
			while (true) {
				var ctx = listener.GetContext();
				var raw = ctx.Request.RawUrl;
				var q = raw.IndexOf('?');
				var command = (q < 0 ? raw : raw.Substring(0, q)).Trim('/');
				var arg = q < 0 ? "" : raw.Substring(q + 1);
				int code;
				string body;
				try {
					body = Handle(command, arg, out code);
				} catch (Exception e) {
					code = 500;
					body = e.Message;
				}
				Console.WriteLine(DateTime.Now.ToString("s") + " " + code + " " + raw + " " + body);
				var bytes = Encoding.UTF8.GetBytes(body);
				ctx.Response.StatusCode = code;
				ctx.Response.ContentType = body.StartsWith("{") ? "application/json" : "text/plain";
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
				if (command == "shutdown") {
					listener.Stop();
					// Exit at once: returning from Main now and then left the process running.
					Environment.Exit(0);
				}
			}
		}

		static string Handle(string command, string arg, out int code) {
			code = 200;
			Torrent t;
			switch (command) {
			case "options":
				var pairs = HttpUtility.ParseQueryString(arg);
				foreach (string key in pairs.AllKeys.Where(k => !string.IsNullOrEmpty(k)))
					options[key] = pairs[key];
				return json.Serialize(new { options });
			case "shutdown":
				return "OK";
			case "magnet":
				var link = HttpUtility.ParseQueryString(arg);
				var xt = link.AllKeys.Select(k => link[k]).FirstOrDefault(v => v != null && v.StartsWith("urn:btih:"));
				if (xt == null) {
					code = 400;
					return "no btih in magnet link";
				}
				var hash = xt.Substring("urn:btih:".Length).ToLowerInvariant();
				if (!torrents.ContainsKey(hash))
					torrents[hash] = new Torrent { InfoHash = hash, Name = link["dn"] ?? hash, StartTime = DateTime.Now };
				return "OK";
			case "status":
				if (arg == "")
					return json.Serialize(new { statuses = torrents.Values.Select(Status).ToList() });
				if (!torrents.TryGetValue(arg.ToLowerInvariant(), out t))
					break;
				return json.Serialize(Status(t));
			case "remove":
				if (!torrents.Remove(arg.ToLowerInvariant()))
					break;
				return "OK";
			case "pause":
			case "start":
			case "resume":
				if (!torrents.TryGetValue(arg.ToLowerInvariant(), out t))
					break;
				t.Paused = command == "pause";
				return "OK";
			default:
				code = 400;
				return "unknown command: " + command;
			}
			code = 404;
			return "unknown torrent: " + arg;
		}

		// One torrent as TorrentStatus reads it: no metadata, no files, nothing downloaded.
		static Dictionary<string, object> Status(Torrent t) {
			string port;
			return new Dictionary<string, object> {
				{ "Name", t.Name },
				{ "InfoHash", t.InfoHash },
				{ "State", t.Paused ? PausedState : DownloadingMetadata },
				{ "Paused", t.Paused },
				{ "Progress", "0" },
				{ "BitField", "" },
				{ "Complete", false },
				{ "HasMetadata", false },
				{ "Files", new object[0] },
				{ "OpenConnections", 0 },
				{ "Peers", 0 },
				{ "Seeds", 0 },
				{ "BytesDownloaded", 0 },
				{ "BytesUploaded", 0 },
				{ "DownloadSpeed", 0 },
				{ "UploadSpeed", 0 },
				{ "StartTime", t.StartTime.ToString("s") },
				{ "Port", options.TryGetValue("port", out port) ? int.Parse(port) : 6881 }
			};
		}
	}
}
