/*
 * Tests the DLNA media server started through Program.StartServer against a Movies folder created
 * in a new temp directory and a free loopback port, both written into MySettings.Default. The
 * constructor resets the shared settings and Program.Movies before each test. Dispose stops the
 * server and the engine and deletes the temp tree. AddTorrent writes small files and registers a
 * TorrentStatus, Request sends one raw HTTP/1.1 request over TCP and splits the reply into status,
 * headers and body, and Browse builds a ContentDirectory SOAP call on top of Request. Object ids
 * are read from Program.dlnaFileServer after StartServer has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using TorrentDLNA.Server;
using TorrentDLNA.Signal;
using WebServices;
using Xunit;

namespace ObriLor.Tests
{
    // The DLNA media server as the window starts it (Program.StartServer), on a movies folder made here.
    public class DlnaServerTests : IDisposable
    {
        /// <summary>
        /// Every torrent AddTorrent registers gets this one 40-character hex info hash, and the
        /// playback test adds the same hash to the engine, so LibTorrent status lookups by H1 find
        /// that torrent.
        /// </summary>
        const string H1 = "5555555555555555555555555555555555555555";
        /// <summary>
        /// Namespaces used to read Browse results: DIDL-Lite for container, item and res elements,
        /// Dublin Core for the title, and UPnP for the class and albumArtURI elements.
        /// </summary>
        static readonly XNamespace Didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        static readonly XNamespace Upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        /// <summary>
        /// A new GUID per test-class instance gives each test its own folder tree, which Dispose
        /// removes recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "dlna-tests-" + Guid.NewGuid().ToString("N"));
        readonly string movies;
        readonly int port = FreePort();

        /// <summary>
        /// MySettings.Default and Program.Movies are static and shared by every test, so each test
        /// overwrites them here. Future releases are shown and the magnet cap is 20 so that
        /// catalogue lists reach the asserted lengths, and a fresh BindingList drops torrents added
        /// by earlier tests.
        /// </summary>
        public DlnaServerTests()
        {
            movies = Path.Combine(root, "Movies");
            Directory.CreateDirectory(movies);
            MySettings.Default.MoviesFolder = movies;
            MySettings.Default.DLNAPort = port;
            MySettings.Default.HideFutureReleases = false;
            MySettings.Default.MagnetsToLoad = 20;
            Program.Movies = new BindingList<TorrentStatus>();
        }

        public void Dispose()
        {
            // StopServer takes event-handler arguments and is given nulls. The last test shows
            // that a second call after a stop does not throw.
            Program.StopServer(null, null);
            // Shuts down, through EngineTests, the torrent engine that the playback test starts,
            // so the next test begins without it.
            EngineTests.StopEngine();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port. Stopping the listener releases that
        /// port so the DLNA server can bind it afterwards.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        // A torrent's files in its folder (a single-file torrent's folder is its name without extension), the torrent in Program.Movies.
        string[] AddTorrent(string name, string title, int film, params string[] files)
        {
            // Files named TRAILER-… are written to disk but are not listed as torrent files, and
            // only the media files decide how the folder is named.
            var media = files.Where(f => !f.StartsWith("TRAILER-")).ToList();
            // With one media file the folder is the torrent name without its extension, e.g.
            // "Grey.Meadow.2018.720p.avi" gives "Grey.Meadow.2018.720p", and
            // "Paper.Lanterns.2021.1080p.mkv" with a trailer still gives one media file. With
            // several media files the name is used as is, e.g. "Iron.Harbor.2019.1080p".
            var folder = Path.Combine(movies, media.Count == 1 ? Path.GetFileNameWithoutExtension(name) : name);
            Directory.CreateDirectory(folder);
            var paths = files.Select(f => Path.Combine(folder, f)).ToArray();
            // Each file holds bytes 0 to 99, so the byte at offset i has value i and range replies
            // can be compared with Enumerable.Range.
            foreach (var p in paths) File.WriteAllBytes(p, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            // The poster path carries the TheMovideDBapi.ImageUrl prefix while the backdrop path
            // is relative. The cover test expects both to be fetched as w780 pictures.
            Program.Movies.Add(new TorrentStatus
            {
                InfoHash = H1,
                Name = name,
                Files = media.Select(f => new FileDetails { filename = f, size = 100 }).ToList(),
                MovieInfo = new TheMovieDbInfo { title = title, poster_path = TheMovideDBapi.ImageUrl + "/poster-" + film + ".jpg", Details = new MovieInfo { backdrop_path = "/backdrop-" + film + ".jpg" } }
            });
            return paths;
        }

        /// <summary>
        /// A parsed HTTP reply. Header names are compared ignoring case, so lookups such as
        /// "Content-Range" match whatever casing the server writes.
        /// </summary>
        class Reply
        {
            public int Status;
            public byte[] Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Text { get { return Encoding.UTF8.GetString(Body); } }
        }

        // One HTTP/1.1 request on its own connection, as a renderer or browser sends it.
        Reply Request(string path, string headers = "", string method = "GET", string body = "")
        {
            // Each call opens a new connection. Because the request sends "Connection: close", the
            // server ends the stream after its reply and CopyTo reads until then.
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            using (var answer = new MemoryStream())
            {
                // The headers argument must end each header with CRLF itself. Content-Length
                // counts UTF-8 bytes, not characters, so non-ASCII SOAP bodies are sized
                // correctly.
                var bytes = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nConnection: close\r\n" + headers
                    + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                stream.Write(bytes, 0, bytes.Length);
                stream.CopyTo(answer);
                var all = answer.ToArray();
                // Finds the first CRLF CRLF that ends the header block. First throws if the reply
                // has no blank line.
                var split = Enumerable.Range(0, all.Length - 3).First(i => all[i] == 13 && all[i + 1] == 10 && all[i + 2] == 13 && all[i + 3] == 10);
                var lines = Encoding.ASCII.GetString(all, 0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The status is the second space-separated token of the status line, e.g.
                // "HTTP/1.1 206 Partial Content" gives 206. The body is everything after the four
                // separator bytes.
                var reply = new Reply { Status = int.Parse(lines[0].Split(' ')[1]), Body = all.Skip(split + 4).ToArray() };
                // Each value is the text after the first colon, trimmed. A repeated header keeps
                // its last value.
                foreach (var line in lines.Skip(1)) reply.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                return reply;
            }
        }

        // ContentDirectory Browse as a renderer sends it; gives the DIDL-Lite result, or the UPnP error code.
        XElement Browse(string id, string flag = "BrowseDirectChildren")
        {
            // The id is XML-escaped before it is placed in ObjectID. Under ContentDirectory rules,
            // StartingIndex 0 with RequestedCount 0 asks for all children.
            var soap = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                + "<u:Browse xmlns:u=\"urn:schemas-upnp-org:service:ContentDirectory:1\"><ObjectID>" + SecurityElement.Escape(id) + "</ObjectID>"
                + "<BrowseFlag>" + flag + "</BrowseFlag><Filter>*</Filter><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount>"
                + "<SortCriteria></SortCriteria></u:Browse></s:Body></s:Envelope>";
            // The SOAPACTION header names the Browse action of ContentDirectory:1 at the control
            // URL that the description advertises.
            var xml = XDocument.Parse(Request("/mm-1/control", "SOAPACTION: \"urn:schemas-upnp-org:service:ContentDirectory:1#Browse\"\r\n", "POST", soap).Text);
            var result = xml.Descendants("Result").SingleOrDefault();
            // Result holds the DIDL-Lite document as escaped text, so its value is parsed a second
            // time. A SOAP fault has no Result, and its errorCode is returned as an "error"
            // element, e.g. 701 for an unknown object id.
            return result != null ? XElement.Parse(result.Value) : new XElement("error", xml.Descendants().Single(e => e.Name.LocalName == "errorCode").Value);
        }

        /// <summary>
        /// Returns the dc:title of the direct children of the given kind ("container" or "item"),
        /// in the order the server sent them.
        /// </summary>
        static string[] Titles(XElement didl, string kind)
        {
            return didl.Elements(Didl + kind).Select(e => e.Element(Dc + "title").Value).ToArray();
        }

        /// <summary>
        /// Single throws if no child, or more than one child, has this title.
        /// </summary>
        static string IdOf(XElement didl, string title)
        {
            return didl.Elements().Single(e => e.Element(Dc + "title").Value == title).Attribute("id").Value;
        }

        [Fact]
        public void BrowsingShowsTorrentFoldersUnderFilmTitlesWithTheirFiles()
        {
            var files = AddTorrent("Iron.Harbor.2019.1080p", "The Iron Harbor", 1001, "Iron.Harbor.mkv", "Iron.Harbor.Extras.mp4", "notes.txt");
            AddTorrent("Grey.Meadow.2018.720p.avi", "Grey Meadow", 1010, "Grey.Meadow.2018.720p.avi");
            Program.StartServer(new string[] { });

            var description = Request("/mm-1/description.xml").Text;
            Assert.Contains("<deviceType>urn:schemas-upnp-org:device:MediaServer:1</deviceType>", description);
            Assert.Contains("<controlURL>/mm-1/control</controlURL>", description);

            var top = Browse("0");
            // Containers are titled by the films' titles, not the torrent names, next to the fixed
            // Browse and Search folders. They are sorted because the server's order is not part of
            // the check.
            Assert.Equal(new[] { "Browse", "Grey Meadow", "Search", "The Iron Harbor" }, Titles(top, "container").OrderBy(t => t));
            var folderId = Program.dlnaFileServer.GetIdForFolder(Path.Combine(movies, "Iron.Harbor.2019.1080p"));
            Assert.Equal(folderId, IdOf(top, "The Iron Harbor"));

            // the folder's media files, with their mime types and URLs; other files are left out
            var folder = Browse(folderId);
            // notes.txt is left out, and items are titled by file name without the extension.
            Assert.Equal(new[] { "Iron.Harbor", "Iron.Harbor.Extras" }, Titles(folder, "item"));
            var item = folder.Elements(Didl + "item").First();
            var fileId = Program.dlnaFileServer.GetIdForFolder(files[0]);
            Assert.Equal("object.item.videoItem", item.Element(Upnp + "class").Value);
            var res = item.Element(Didl + "res");
            Assert.StartsWith("http-get:*:video/x-matroska:", res.Attribute("protocolInfo").Value);
            // The res URL is built from the address and port the request came to, plus /mm-1/file/
            // and the file's id.
            Assert.Equal("http://127.0.0.1:" + port + "/mm-1/file/" + fileId, res.Value);
            Assert.Equal("100", res.Attribute("size").Value);
            Assert.StartsWith("http-get:*:video/mp4:", folder.Elements(Didl + "item").Last().Element(Didl + "res").Attribute("protocolInfo").Value);

            // the page that "Open in browser" opens
            var page = Request("/mm-1/index/" + folderId + "/");
            Assert.Equal(200, page.Status);
            Assert.Contains("<h1>The Iron Harbor</h1>", page.Text);
            // From /mm-1/index/{id}/, the relative link ../../file/{id} resolves to
            // /mm-1/file/{id}, the same URL that Browse gives.
            Assert.Contains("href=\"../../file/" + fileId + "\">Iron.Harbor<", page.Text);
            Assert.DoesNotContain("notes", page.Text);

            // a torrent added while the server runs shows up
            AddTorrent("Midnight.Ledger.2015.1080p", "Midnight Ledger", 1007, "Midnight.Ledger.mkv", "Midnight.Ledger.Sample.mkv");
            // The torrent is added after StartServer, so this shows the top level is built from
            // Program.Movies when Browse is called.
            Assert.Contains("Midnight Ledger", Titles(Browse("0"), "container"));

            // An unknown id gives UPnP error 701 on Browse and a 404 on the index page.
            Assert.Equal("701", Browse("no-such-id").Value);
            Assert.Equal(404, Request("/mm-1/index/no-such-id/").Status);
        }

        [Fact]
        public void PlayingAFileServesItsBytesAndResumesItsTorrent()
        {
            var file = AddTorrent("Quiet.Orbit.2020.720p.mp4", "Quiet Orbit", 1004, "Quiet.Orbit.2020.720p.mp4")[0];
            // The engine is started and the torrent is added and paused, so the file request below
            // can be seen to resume it.
            Assert.True(LibTorrent.Instance.StartClient());
            LibTorrent.Instance.AddTorrentHash(H1, "Quiet.Orbit.2020.720p.mp4");
            LibTorrent.Instance.PauseTorrent(H1);
            Assert.True(LibTorrent.Instance.Status(H1).Paused);
            Program.StartServer(new string[] { });
            var id = Program.dlnaFileServer.GetIdForFolder(file);

            // A plain GET returns the whole file with a mime type taken from the extension. It
            // also unpauses the torrent and records the file name in Signaler.
            var whole = Request("/mm-1/file/" + id);
            Assert.Equal(200, whole.Status);
            Assert.Equal("video/mp4", whole.Headers["Content-Type"]);
            Assert.Equal(File.ReadAllBytes(file), whole.Body);
            Assert.False(LibTorrent.Instance.Status(H1).Paused);
            Assert.Equal("Quiet.Orbit.2020.720p.mp4", Signaler.Instance.CurrentFileName);

            // Both range ends are inclusive: bytes=10-19 is 10 bytes with values 10 to 19,
            // answered with 206 and "bytes 10-19/100".
            var range = Request("/mm-1/file/" + id, "Range: bytes=10-19\r\n");
            Assert.Equal(206, range.Status);
            Assert.Equal("bytes 10-19/100", range.Headers["Content-Range"]);
            Assert.Equal(Enumerable.Range(10, 10).Select(i => (byte)i), range.Body);
        }

        [Fact]
        public void RangesFollowTheHttpRules()
        {
            var file = AddTorrent("Grey.Meadow.2018.720p.avi", "Grey Meadow", 1010, "Grey.Meadow.2018.720p.avi")[0];
            Program.StartServer(new string[] { });
            var url = "/mm-1/file/" + Program.dlnaFileServer.GetIdForFolder(file);

            // A suffix range of -5 means the last 5 bytes: 100 - 5 = 95, so 95-99.
            var tail = Request(url, "Range: bytes=-5\r\n");
            Assert.Equal("bytes 95-99/100", tail.Headers["Content-Range"]);
            Assert.Equal(new byte[] { 95, 96, 97, 98, 99 }, tail.Body);
            // An open range starting at 98 runs to the last byte, 99.
            Assert.Equal(new byte[] { 98, 99 }, Request(url, "Range: bytes=98-\r\n").Body);
            // An end past the file is clipped to the last byte, 99.
            Assert.Equal("bytes 90-99/100", Request(url, "Range: bytes=90-500\r\n").Headers["Content-Range"]);
            var past = Request(url, "Range: bytes=100-\r\n");
            Assert.Equal(416, past.Status);
            Assert.Equal("bytes */100", past.Headers["Content-Range"]);
            // HEAD gives the full Content-Length but no body.
            var head = Request(url, "", "HEAD");
            Assert.Equal("100", head.Headers["Content-Length"]);
            Assert.Empty(head.Body);
            Assert.Equal(404, Request("/mm-1/file/no-such-id").Status);
        }

        [Fact]
        public void FilesShowTheirTorrentsPosterAndTrailersTheirBackdrop()
        {
            // WebStandIn answers the picture requests that the cover URLs lead to.
            using (var web = WebStandIn.Start())
            {
                var files = AddTorrent("Paper.Lanterns.2021.1080p.mkv", "Paper Lanterns", 1006, "Paper.Lanterns.2021.1080p.mkv", "TRAILER-Paper Lanterns.mp4");
                Program.StartServer(new string[] { });
                var folder = Browse(Program.dlnaFileServer.GetIdForFolder(Path.GetDirectoryName(files[0])));
                var fileId = Program.dlnaFileServer.GetIdForFolder(files[0]);
                var trailerId = Program.dlnaFileServer.GetIdForFolder(files[1]);
                // albumArtURI points at /mm-1/cover/ plus the file's own id.
                var art = folder.Elements(Didl + "item").Single(e => e.Attribute("id").Value == fileId).Element(Upnp + "albumArtURI");
                Assert.Equal("http://127.0.0.1:" + port + "/mm-1/cover/" + fileId, art.Value);

                // A media file's cover is its torrent's poster and a TRAILER- file's cover is the
                // backdrop. Both are fetched at w780 even though only the poster path carried the
                // ImageUrl prefix.
                Assert.Equal(WebStandIn.Picture("/t/p/w780/poster-1006.jpg"), Request("/mm-1/cover/" + fileId).Body);
                Assert.Equal(WebStandIn.Picture("/t/p/w780/backdrop-1006.jpg"), Request("/mm-1/cover/" + trailerId).Body);
            }
        }

        [Fact]
        public void SearchAndBrowseFoldersListFilmsWithTheirActionsAndTrailers()
        {
            using (var web = WebStandIn.Start())
            {
                Program.StartServer(new string[] { });

                // The Search folder starts with the first ten top-rated films as "movie:" plus
                // their ids, and holds a "search:Q" container among its children.
                var search = Browse("search:");
                var topRated = TheMovideDBapi.Instance.GetTopRated().Take(10).Select(m => "movie:" + m.id);
                Assert.Equal(topRated, search.Elements(Didl + "container").Select(e => e.Attribute("id").Value).Take(10));
                Assert.Contains("search:Q", search.Elements(Didl + "container").Select(e => e.Attribute("id").Value));
                var q = Titles(Browse("search:Q"), "container");
                Assert.Contains("Quiet Orbit", q);
                Assert.DoesNotContain("Grey Meadow", q);

                // The Browse folder has one container per SourceType value, titled by its
                // description, in enum order.
                Assert.Equal(Enum.GetValues(typeof(SourceType)).Cast<object>().Select(SourceName.GetDescription<SourceType>), Titles(Browse("browse:"), "container"));
                Assert.Equal(SourceManager.Instance.typesTmDb, Titles(Browse("browse:TheMovieDB"), "container"));
                // "browse:TheMovieDB:2" is list index 2 of that source, which matches GetPopular.
                var popular = Browse("browse:TheMovieDB:2");
                Assert.Equal(TheMovideDBapi.Instance.GetPopular().Select(m => m.title), Titles(popular, "container"));

                // a film: its Download action, and its trailer when it has one
                var film = Browse(IdOf(popular, "The Iron Harbor"));
                // The Download action's id is "action:download:" plus the film's id.
                Assert.Equal("action:download:1001", IdOf(film, "Download The Iron Harbor"));
                var trailer = film.Elements(Didl + "item").Single();
                Assert.Equal("Trailer The Iron Harbor", trailer.Element(Dc + "title").Value);
                // A trailer is served under /mm-1/file/ as "trailer:" plus the YouTube source,
                // with the colon escaped as %3A. A film without a trailer has no item, as shown
                // for Midnight Ledger.
                Assert.Equal("http://127.0.0.1:" + port + "/mm-1/file/trailer%3AIronHarbor01", trailer.Element(Didl + "res").Value);
                Assert.Empty(Browse(IdOf(popular, "Midnight Ledger")).Elements(Didl + "item"));

                // An action's cover is the film's poster.
                Assert.Equal(WebStandIn.Picture("/t/p/w780/poster-1001.jpg"), Request("/mm-1/cover/action:download:1001").Body);

                // the Search and Browse folders show the pictures shipped beside the program
                Assert.Equal(File.ReadAllBytes("images/View.jpg"), Request("/mm-1/cover/search:H").Body);
                Assert.Equal(File.ReadAllBytes("images/Search.jpg"), Request("/mm-1/cover/browse:").Body);
                Assert.Equal(File.ReadAllBytes("images/View.jpg"), Request("/mm-1/cover/browse:TheMovieDB").Body);
            }
        }

        [Fact]
        public void MSearchForAMediaServerIsAnsweredWithTheDescriptionsLocation()
        {
            // The server answers SSDP M-SEARCH on port 1900. Here the search is sent unicast to
            // loopback from a local UDP socket.
            Program.StartServer(new string[] { });
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 3000;
                // Returns the reply text, or null when nothing arrives within the 3000 ms
                // ReceiveTimeout, which Receive reports as a SocketException.
                Func<string, string> search = st =>
                {
                    var bytes = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + st + "\r\n\r\n");
                    udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 1900));
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    try { return Encoding.ASCII.GetString(udp.Receive(ref from)); }
                    catch (SocketException) { return null; }
                };
                // A search for a renderer type gets no answer. A MediaServer search gets 200 with
                // the description's URL in LOCATION and a USN made of the server's uuid joined to
                // the search target by "::".
                Assert.Null(search("urn:schemas-upnp-org:device:MediaRenderer:1"));
                var reply = search("urn:schemas-upnp-org:device:MediaServer:1");
                Assert.StartsWith("HTTP/1.1 200 OK", reply);
                Assert.Contains("LOCATION: http://127.0.0.1:" + port + "/mm-1/description.xml\r\n", reply);
                Assert.Contains("USN: uuid:" + Program.dlnaFileServer.Uuid + "::urn:schemas-upnp-org:device:MediaServer:1\r\n", reply);
            }
        }

        [Fact]
        public void StartingAndStoppingTheServer()
        {
            Assert.False(Program.IsStarted());
            // Before the first start, LocalHostPort does not end in the test's port.
            Assert.DoesNotContain(":" + port, Program.LocalHostPort());

            Program.StartServer(new string[] { });
            Assert.True(Program.IsStarted());
            Assert.EndsWith(":" + port, Program.LocalHostPort());
            var first = Program.dlnaFileServer;

            // a second start while running keeps the first server
            MySettings.Default.DLNAPort = FreePort();
            Program.StartServer(new string[] { });
            Assert.Same(first, Program.dlnaFileServer);
            Assert.EndsWith(":" + port, Program.LocalHostPort());
            Assert.Equal(200, Request("/mm-1/description.xml").Status);

            Program.StopServer(null, null);
            Assert.False(Program.IsStarted());
            // After a stop, connecting fails, and the TcpClient constructor in Request throws
            // SocketException.
            Assert.Throws<SocketException>(() => Request("/mm-1/description.xml"));
            // Stopping a server that is already stopped does not throw.
            Program.StopServer(null, null);
        }
    }
}
