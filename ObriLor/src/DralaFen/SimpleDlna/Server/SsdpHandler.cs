/*
 * Listens for SSDP discovery datagrams on UDP port 1900 and answers each matching M-SEARCH by
 * unicast to its sender, with one reply per matching target of every mounted media server. The
 * constructor binds the shared UdpClient, tries to join the multicast group and starts an
 * asynchronous receive. Receive decodes the datagram, passes it to Answer and then starts the next
 * receive, so only one is ever pending. Answer finds the local address that faces the sender and
 * puts it in each reply's LOCATION, which points at that mount's description.xml on the HTTP
 * server's port. Dispose closes the socket, and that ends the loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DralaFen.SimpleDlna.Utilities;

namespace DralaFen.SimpleDlna.Server
{
	/// <summary>
	/// Answers SSDP M-SEARCH requests on UDP 1900 for the mounted media servers. It sends no
	/// unsolicited announcements.
	/// </summary>
	internal sealed class SsdpHandler : Logging, IDisposable
	{
		private readonly HttpServer server;
		private readonly UdpClient client = new UdpClient();

		public SsdpHandler(HttpServer server)
		{
			this.server = server;
			// The option is set before Bind so that binding port 1900 can succeed when another
			// socket on the host already uses that port.
			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			client.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
			try {
				client.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
			} catch (SocketException e) {
				Warn("SSDP multicast is not available, only searches sent straight to this host are answered: " + e.Message);
			}
			client.BeginReceive(Receive, null);
		}

		public void Dispose()
		{
			client.Close();
		}

		private void Receive(IAsyncResult result)
		{
			var remote = new IPEndPoint(IPAddress.Any, 0);
			try {
				// Every failure here, including one from a datagram that cannot be parsed, is only
				// logged, so one bad message does not stop the receive loop.
				Answer(Encoding.ASCII.GetString(client.EndReceive(result, ref remote)), remote);
			} catch (Exception e) {
				Debug(e);
			}
			try {
				// Once Dispose has closed the client this call throws ObjectDisposedException, and
				// no further receive is started.
				client.BeginReceive(Receive, null);
			} catch (ObjectDisposedException e) {
				Debug(e);
			}
		}

		private void Answer(string message, IPEndPoint remote)
		{
			var lines = message.Split(new[] { "\r\n" }, StringSplitOptions.None);
			// The header name is matched without regard to case and the first ST line wins; for
			// example "st:  ssdp:all" yields "ssdp:all".
			var st = lines.Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(3).Trim()).FirstOrDefault();
			// The request line is compared with case, so NOTIFY messages and HTTP responses are
			// ignored, and so is an M-SEARCH that has no ST header.
			if (!lines[0].StartsWith("M-SEARCH ") || st == null) {
				return;
			}
			IPAddress local;
			// Connecting a UDP socket sends nothing. It only makes the system pick a route, so
			// LocalEndPoint then holds the address of the interface that the sender can reach.
			using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
				probe.Connect(remote);
				local = ((IPEndPoint)probe.LocalEndPoint).Address;
			}
			foreach (var mount in server.Mounts) {
				var uuid = "uuid:" + mount.Server.Uuid;
				foreach (var type in new[] { "upnp:rootdevice", uuid, MediaMount.DeviceType, MediaMount.ContentDirectory, MediaMount.ConnectionManager }) {
					// "ssdp:all" matches all five targets and so sends five replies per mount. Any
					// other value must equal a target exactly, with case.
					if (st != "ssdp:all" && st != type) {
						continue;
					}
					// USN is the bare uuid when the target is the uuid itself and "uuid::target"
					// otherwise. The date uses the "R" (RFC 1123) format.
					var reply = Encoding.ASCII.GetBytes(string.Format(
						"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: {0:R}\r\nEXT:\r\nLOCATION: http://{1}:{2}{3}description.xml\r\nSERVER: {4}\r\nST: {5}\r\nUSN: {6}\r\n\r\n",
						DateTime.UtcNow, local, server.Port, mount.Prefix, HttpServer.Signature, type, type == uuid ? uuid : uuid + "::" + type));
					client.Send(reply, reply.Length, remote);
				}
			}
		}
	}
}
