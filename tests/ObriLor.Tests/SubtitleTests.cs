/*
 * Tests subtitle download, subtitled copies made with ffmpeg, and trailer downloads, all inside a
 * temporary movies folder. Each test builds a seeding TorrentStatus through Torrent, which also
 * writes placeholder files where the code looks for them. It then calls the singletons and checks
 * the files left behind, the fixture's recorded web requests and the lines added to subtitles.log
 * since the test began. The constructor points the shared MySettings at the fresh folder and notes
 * the log's length, and Dispose undoes both. Output asserts a zero exit code, so ffmpeg and
 * ffprobe must be runnable. Tests that swap WebRequest.DefaultWebProxy put it back in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using Xunit;

namespace ObriLor.Tests
{
    /// <summary>
    /// Subtitles from the subtitle service (web stand-in), subtitled copies made with ffmpeg, and
    /// youtube trailers.
    /// </summary>
    public class SubtitleTests : IClassFixture<WebFixture>, IDisposable
    {
        readonly WebFixture fixture;
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own root, which Dispose
        /// deletes recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "subtitle-tests-" + Guid.NewGuid().ToString("N"));
        readonly string movies;
        readonly string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obrilor", "subtitles.log");
        /// <summary>
        /// A value of -1 means the log did not exist at the start. LogSinceStart then reads the
        /// whole file, and Dispose deletes it.
        /// </summary>
        readonly long logLength;

        public SubtitleTests(WebFixture fixture)
        {
            this.fixture = fixture;
            movies = Path.Combine(root, "Movies");
            Directory.CreateDirectory(movies);
            // These are process-wide settings. With an empty hard extension the burned copy keeps
            // the source's .mp4, and the track copy gets .mkv, as the expected copy names below
            // show.
            MySettings.Default.MoviesFolder = movies;
            MySettings.Default.SubtitleLanguage = "English";
            MySettings.Default.HardSubtitleExtension = "";
            MySettings.Default.SoftSubtitleExtension = "mkv";
            logLength = File.Exists(log) ? new FileInfo(log).Length : -1;
        }

        public void Dispose()
        {
            // Reload puts the settings back before the folder they point at is removed.
            MySettings.Default.Reload();
            Directory.Delete(root, true);
            // subtitles.log is put back as it was
            if (logLength < 0)
                File.Delete(log);
            else if (File.Exists(log) && new FileInfo(log).Length > logLength)
                using (var f = File.OpenWrite(log)) f.SetLength(logLength);
        }

        /// <summary>
        /// A seeding torrent, its files biggest first, in its folder (the name, less the extension
        /// for a single file); the files of onDisk are made there.
        /// </summary>
        TorrentStatus Torrent(string name, string title, string[] files, params string[] onDisk)
        {
            // Entries may hold a subfolder such as CD2/part2.srt, so the directory is created
            // before each file is written.
            foreach (var f in onDisk)
            {
                var path = InFolder(Folder(name, files), f);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "video");
            }
            // Sizes fall by one in list order, so three files get 1000, 999 and 998 and the first
            // is the biggest. A test can change a size afterwards to alter the order.
            return new TorrentStatus
            {
                Name = name,
                State = state_t.seeding,
                MovieInfo = new TheMovieDbInfo { title = title },
                Files = files.Select((f, i) => new FileDetails { filename = f, size = 1000 - i }).ToList()
            };
        }

        static string Folder(string name, string[] files)
        {
            // A single-file torrent "The.Last.Ferryman.avi" lives in "The.Last.Ferryman", while a
            // multi-file one such as "Two.Parts" uses its name unchanged.
            return files.Length == 1 ? Path.GetFileNameWithoutExtension(name) : name;
        }

        string InFolder(string folder, string file)
        {
            return Path.Combine(movies, folder, file);
        }

        static string Run(string exe, string args)
        {
            return Encoding.ASCII.GetString(Output(exe, args)).Trim();
        }

        static byte[] Output(string exe, string args)
        {
            // "-v error" is put before every argument list so only errors reach the console.
            var info = new ProcessStartInfo(exe, "-v error " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(info))
            {
                var output = new MemoryStream();
                // All of standard output is read before WaitForExit; waiting first could stall a
                // process whose output fills the pipe.
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output.ToArray();
            }
        }

        /// <summary>The brightest grey level of the picture at one second.</summary>
        static int Brightest(string video)
        {
            // Takes one frame at one second as raw 8-bit grey, one byte per pixel, and returns the
            // largest byte. A black frame stays under 50, while white subtitle text lifts it above
            // 150.
            return Output("ffmpeg", "-ss 1 -i \"" + video + "\" -frames:v 1 -f rawvideo -pix_fmt gray -").Max();
        }

        static double Duration(string video)
        {
            // ffprobe prints the duration in seconds, and the invariant culture parses its decimal
            // point whatever the machine's locale.
            return double.Parse(Run("ffprobe", "-show_entries format=duration -of csv=p=0 \"" + video + "\""), System.Globalization.CultureInfo.InvariantCulture);
        }

        string LogSinceStart()
        {
            var text = File.ReadAllText(log);
            return text.Substring((int)Math.Max(0, logLength));
        }

        [Fact]
        public void DownloadSubtitlesSavesTheFilmsBestSubtitleBesideEachVideoWithoutOne()
        {
            const string name = "The.Iron.Harbor.2019.1080p.BluRay.x264";
            // Of the three files, only CD2/part2.srt exists beforehand and holds "mine". The main
            // .mkv should gain a subtitle, part2 should keep its own, and the .nfo should get
            // none.
            var torrent = Torrent(name, "The Iron Harbor", new[] { name + ".mkv", "CD2/part2.mp4", "info.nfo" }, "CD2/part2.srt");
            File.WriteAllText(InFolder(name, "CD2/part2.srt"), "mine");

            Assert.True(OpenSubtitlesAPI.Instance.DownloadSubtitles(torrent));
            // the film's own English subtitle with most downloads, not its sequel's or a Spanish one
            Assert.Contains("THE HARBOR NEVER SLEEPS\n", File.ReadAllText(InFolder(name, name + ".srt")));
            Assert.Equal("mine", File.ReadAllText(InFolder(name, "CD2/part2.srt")));
            Assert.False(File.Exists(InFolder(name, "info.srt")));
            // The English setting shows up as the "eng" code in the request path.
            Assert.Contains(fixture.Web.Requests, r => r.Url.AbsolutePath.EndsWith("/sublanguageid-eng"));

            // every video has one now
            Assert.False(OpenSubtitlesAPI.Instance.DownloadSubtitles(torrent));
        }

        [Fact]
        public void DownloadSubtitlesFindsOnlyTheChosenLanguageAndSurvivesAnUnreachableService()
        {
            var torrent = Torrent("The.Last.Ferryman.avi", "The Last Ferryman", new[] { "The.Last.Ferryman.avi" });
            var srt = InFolder("The.Last.Ferryman", "The.Last.Ferryman.srt");
            // With English chosen, nothing is found for this film, so no file is written.
            Assert.False(OpenSubtitlesAPI.Instance.DownloadSubtitles(torrent));
            Assert.False(File.Exists(srt));

            MySettings.Default.SubtitleLanguage = "French";
            var proxy = WebRequest.DefaultWebProxy;
            // A proxy on loopback port 1 makes every request fail. The calls must return false or
            // an empty list rather than throw.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1/");
            try
            {
                Assert.False(OpenSubtitlesAPI.Instance.DownloadSubtitles(torrent));
                Assert.Empty(OpenSubtitlesAPI.Instance.SearchSubtitleByQuery(torrent, "ferryman"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            // With the real proxy back, the French subtitle is found and saved.
            Assert.True(OpenSubtitlesAPI.Instance.DownloadSubtitles(torrent));
            Assert.Contains("UN DERNIER PASSAGER", File.ReadAllText(srt));
        }

        [Fact]
        public void SearchedSubtitleThatIsPickedIsSavedBesideTheFilm()
        {
            const string name = "The.Iron.Harbor.2019.720p.WEB-DL";
            var torrent = Torrent(name, "The Iron Harbor", new[] { "sample.mp4", name + ".mp4" }, name + ".mp4");
            // sample.mp4 comes first with size 1000, but dropping it to 10 makes the film file the
            // biggest. Only the film is on disk.
            torrent.Files[0].size = 10;
            // The existing "old" subtitle must be replaced by the picked result.
            File.WriteAllText(InFolder(name, name + ".srt"), "old");

            var results = OpenSubtitlesAPI.Instance.SearchSubtitleByQuery(torrent, "iron harbor");
            Assert.Equal(4, results.Count);
            // the window keeps the chosen language's results
            var spanish = results.Single(s => s.LanguageName == "Spanish");
            Assert.Equal("spa", spanish.SubLanguageID);
            Assert.Equal("The.Iron.Harbor.2019.1080p.BluRay.x264.spa.srt", spanish.SubFileName);
            // A query with no matches gives an empty list.
            Assert.Empty(OpenSubtitlesAPI.Instance.SearchSubtitleByQuery(torrent, "grey meadow"));

            OpenSubtitlesAPI.Instance.DownloadSubtitleByResult(torrent, spanish);
            Assert.Contains("EL PUERTO NUNCA DUERME", File.ReadAllText(InFolder(name, name + ".srt")));
            Assert.False(File.Exists(InFolder(name, "sample.srt")));
        }

        /// <summary>A two second black video with a white subtitle beside it, in a seeding torrent.</summary>
        TorrentStatus SubtitledFilm(out string video)
        {
            var torrent = Torrent("Harbor.Film.mp4", "Harbor Film", new[] { "Harbor.Film.mp4" });
            video = InFolder("Harbor.Film", "Harbor.Film.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(video));
            // The lavfi colour source makes a 160x120 black clip, two seconds long at ten frames a
            // second. The subtitle written beside it covers the whole clip.
            Run("ffmpeg", "-f lavfi -i color=c=black:s=160x120:d=2:r=10 -pix_fmt yuv420p \"" + video + "\"");
            File.WriteAllText(Path.ChangeExtension(video, "srt"), "1\n00:00:00,000 --> 00:00:02,000\nHELLO HARBOR\n");
            return torrent;
        }

        static void AddSubtitles(TorrentStatus torrent, bool burn)
        {
            // a failed conversion would make it wait a minute and try again
            Assert.True(Task.Run(() => HardSubtitles.AddSubtitlesToMovie(torrent, burn)).Wait(60000));
        }

        [Fact]
        public void BurningSubtitlesMakesACopyWithThemInThePicture()
        {
            var torrent = SubtitledFilm(out string video);
            // a character that a file name cannot hold is left out of the copy's name
            torrent.MovieInfo.title = "Harbor/Film";
            AddSubtitles(torrent, true);

            var copy = InFolder("Harbor.Film", "SUBS-HarborFilm-0.mp4");
            Assert.True(Brightest(copy) > 150);
            // The original stays black, so the text appears only in the copy.
            Assert.True(Brightest(video) < 50);
            Assert.InRange(Duration(copy), 1.9, 2.1);
            // Progress is cleared once the copy is done.
            Assert.Null(torrent.SubtitleProgress);
            var steps = LogSinceStart();
            Assert.Contains("Duration of title: " + video + " is:00:00:02", steps);
            Assert.Contains("subtitle completed successfully for:" + copy, steps);
        }

        [Fact]
        public void AddingASubtitleTrackMakesACopyWithASubtitleStreamOnce()
        {
            var torrent = SubtitledFilm(out string video);
            // a finished download that does not go on seeding is complete too
            torrent.State = state_t.finished;
            AddSubtitles(torrent, false);

            var copy = InFolder("Harbor.Film", "SUBS-Harbor Film-0.mkv");
            // The copy's only subtitle stream is expected to use the subrip codec.
            Assert.Equal("subrip", Run("ffprobe", "-select_streams s -show_entries stream=codec_name -of csv=p=0 \"" + copy + "\""));
            Assert.InRange(Duration(copy), 1.9, 2.1);

            // a copy as long as the original is kept as it is
            var made = File.GetLastWriteTimeUtc(copy);
            AddSubtitles(torrent, false);
            Assert.Equal(made, File.GetLastWriteTimeUtc(copy));
            Assert.Contains("Done! subtitled video duration is same as original video duration for Harbor Film", LogSinceStart());
        }

        [Fact]
        public void MissingVideosAndSubtitlesAndPathsOutsideTheMoviesFolderAreSkipped()
        {
            // gone.mkv is never written, and nosrt.mp4 exists without a .srt, so each is skipped
            // with its own log line.
            var torrent = Torrent("Two.Parts", "Two Parts", new[] { "gone.mkv", "nosrt.mp4" }, "nosrt.mp4");
            AddSubtitles(torrent, true);
            var steps = LogSinceStart();
            Assert.Contains("Filename does not exist, probably removed, cannot burn subtitles: " + InFolder("Two.Parts", "gone.mkv"), steps);
            Assert.Contains("Couldn't find SRT file for movie, cannot burn subtitles: " + InFolder("Two.Parts", "nosrt.mp4"), steps);

            // a file of the torrent that lies outside the movies folder is skipped
            File.WriteAllText(Path.Combine(root, "Escaped.mp4"), "video");
            File.WriteAllText(Path.Combine(root, "Escaped.srt"), "1\n00:00:00,000 --> 00:00:01,000\nHI\n");
            // Relative to movies/Two.Parts, "../../Escaped.mp4" resolves to root/Escaped.mp4,
            // outside the movies folder.
            torrent.Files[0].filename = "../../Escaped.mp4";
            AddSubtitles(torrent, true);
            Assert.Contains("Subtitle file path is outside the movies folder", LogSinceStart());
            // The root holds only the two planted files and Movies, so no copy was made beside the
            // escaped video.
            Assert.Equal(new[] { "Escaped.mp4", "Escaped.srt", "Movies" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void TrailerDownloadStartsOnlyForAFilmWithATrailerThatIsNotThere()
        {
            var torrent = Torrent("Salt.And.Thunder", "Salt and Thunder", new[] { "a.mkv", "b.mkv" });
            // Without Details, and then with an empty trailer list, no download starts.
            Assert.False(YouTube.Instance.StartDownloadYouTubeTrailer(torrent));
            torrent.MovieInfo.Details = new MovieInfo { trailers = new Trailers { youtube = new List<Trailer>() } };
            Assert.False(YouTube.Instance.StartDownloadYouTubeTrailer(torrent));
            torrent.MovieInfo.Details.trailers.youtube.Add(new Trailer { source = "SaltThunder" });

            var trailer = InFolder(torrent.Name, "TRAILER-Salt and Thunder.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(trailer));
            File.WriteAllText(trailer, "video");
            // A TRAILER file already in the torrent folder also stops a new download.
            Assert.False(YouTube.Instance.StartDownloadYouTubeTrailer(torrent));
            File.Delete(trailer);

            // The video service cannot be reached here: a proxy on loopback sees the download's
            // tunnel requests and refuses them.
            var proxy = WebRequest.DefaultWebProxy;
            // Port 0 lets the system choose a free port, which the proxy address then uses.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            var requests = new List<string>();
            try
            {
                // The start is reported before any connection is accepted, since Refuse is not
                // running yet.
                Assert.True(YouTube.Instance.StartDownloadYouTubeTrailer(torrent));
                // on its way
                Assert.False(YouTube.Instance.StartDownloadYouTubeTrailer(torrent));

                var refuse = Task.Run(() => Refuse(listener, requests));
                // the failed download leaves nothing, so it can start again
                bool again = false;
                // Polls up to 100 times, 100 ms apart, about ten seconds, until the failed
                // download lets a new one start.
                for (int i = 0; i < 100 && !(again = YouTube.Instance.StartDownloadYouTubeTrailer(torrent)); i++)
                    Thread.Sleep(100);
                Assert.True(again);
                // Stopping the listener makes AcceptTcpClient throw, which ends the Refuse loop.
                listener.Stop();
                refuse.Wait(5000);
            }
            finally
            {
                listener.Stop();
                WebRequest.DefaultWebProxy = proxy;
            }
            // The sleep gives the second download time to reach the stopped proxy and fail before
            // the checks.
            Thread.Sleep(1000);
            Assert.NotEmpty(requests);
            // Every request is a CONNECT tunnel to the video service on port 443, and the torrent
            // folder must be left empty.
            Assert.All(requests, r => Assert.StartsWith("CONNECT www.youtube.com:443 ", r));
            Assert.Empty(Directory.GetFiles(InFolder(torrent.Name, "")));
        }

        static void Refuse(TcpListener listener, List<string> requests)
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        // Only the request line is read and kept. The lock guards the list, which
                        // the test thread reads later.
                        var line = new StreamReader(client.GetStream(), Encoding.ASCII).ReadLine();
                        lock (requests) requests.Add(line);
                        // A 403 with an empty body refuses the tunnel, so the download fails
                        // without reaching the network.
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }
    }
}
