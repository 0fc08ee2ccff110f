/*
 * Tests the torrent queue from end to end. It adds magnets and hashes through SourceManager,
 * drives the external engine process through LibTorrent, deletes files under the movies folder,
 * checks the filename lookups and the embedded store, writes registry keys and sorts titles. xUnit
 * builds a new instance for each test, so each test gets its own temporary root with a Movies
 * folder set as MoviesFolder, plus an empty Program.Movies queue. StartEngine asserts that no
 * engine is running, so the StopEngine call in Dispose is what stops one test's process from
 * failing the next test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ObriLor.DataModel;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using Raven.Client.Embedded;
using TorrentDLNA.Server;
using TorrentDLNA.Signal;
using Xunit;

namespace ObriLor.Tests
{
    // Download, queue and housekeeping jobs, with the engine stand-in (libtorrent.exe beside the tests).
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Three distinct 40-character hex info hashes, so tests can tell torrents apart and can
        /// expect H1 to sort before H2.
        /// </summary>
        const string H1 = "1111111111111111111111111111111111111111";
        const string H2 = "2222222222222222222222222222222222222222";
        const string H3 = "3333333333333333333333333333333333333333";
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so every test instance gets a root
        /// folder of its own.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
        readonly string movies;

        public EngineTests()
        {
            movies = Path.Combine(root, "Movies");
            Directory.CreateDirectory(movies);
            // MySettings.Default is one object for the whole process, so this overwrites the
            // setting for everything in it. xUnit runs the tests of one class one after another,
            // so each test sees its own folder.
            MySettings.Default.MoviesFolder = movies;
            Program.Movies = new BindingList<TorrentStatus>();
        }

        public void Dispose()
        {
            StopEngine();
            Directory.Delete(root, true);
        }

        // Stops the engine as the window's closing does, and ends it if it does not stop.
        internal static void StopEngine()
        {
            // The engine is first asked to stop, and IsStarted is then polled up to 100 times at
            // 100 ms, about ten seconds in all.
            if (LibTorrent.Instance.IsStarted)
            {
                LibTorrent.Instance.StopClient();
                for (int i = 0; i < 100 && LibTorrent.Instance.IsStarted; i++) Thread.Sleep(100);
            }
            // Any process still named libtorrent is then killed, including one this test did not
            // start. InvalidOperationException covers a process that exits between the listing and
            // the Kill.
            foreach (var engine in Process.GetProcessesByName("libtorrent"))
            {
                try { engine.Kill(); engine.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
        }

        // Starts the engine as the program does, with none running before; StartClient returns once the engine answers.
        static void StartEngine()
        {
            // This fails at once if an earlier test left an engine running, instead of letting
            // this test share that engine's torrents.
            Assert.False(LibTorrent.Instance.IsStarted);
            Assert.True(LibTorrent.Instance.StartClient());
        }

        static TorrentStatus Torrent(string hash, string name, params string[] files)
        {
            // Every file gets size 4, the length of the "data" that MakeFile writes, so the
            // recorded sizes match the files on disk unless a test changes them.
            return new TorrentStatus { InfoHash = hash, Name = name, Files = files.Select(f => new FileDetails { filename = f, size = 4 }).ToList() };
        }

        string MakeFile(params string[] parts)
        {
            // The path is the movies folder followed by the given parts; missing parent folders
            // are created, and 4 bytes are written.
            var path = Path.Combine(new[] { movies }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "data");
            return path;
        }

        [Fact]
        public void DownloadingATitleAddsItToTheEngineOnce()
        {
            StartEngine();
            // The returned pair holds success in Key and a message in Value. The engine names the
            // torrent from the magnet's dn parameter, not from the display name passed second.
            var magnet = SourceManager.Instance.HandleMovieMagnet("magnet:?xt=urn:btih:" + H1 + "&dn=Film.One.2012", "Film One");
            Assert.True(magnet.Key);
            var hash = SourceManager.Instance.HandleMovieHash(H2, "Film.Two.2013");
            Assert.True(hash.Key);
            Assert.Equal("Added movie to queue: Film.Two.2013", hash.Value);

            var one = LibTorrent.Instance.Status(H1);
            Assert.Equal("Film.One.2012", one.Name);
            // A torrent added by magnet has no metadata yet, so the engine starts out fetching it.
            Assert.Equal(state_t.downloading_metadata, one.State);
            // Sorting makes the check independent of the order the engine lists its torrents in.
            Assert.Equal(new[] { H1, H2 }, LibTorrent.Instance.Statuses().Select(s => s.InfoHash).OrderBy(h => h));

            // a hash already in the queue is not sent again
            Program.Movies.Add(Torrent(H3, "Film.Three"));
            // A hash that is already in Program.Movies is turned away before it reaches the
            // engine, and the message uses the display name given. The engine still lists only the
            // two earlier torrents.
            Assert.False(SourceManager.Instance.HandleMovieMagnet("magnet:?xt=urn:btih:" + H3 + "&dn=Film.Three", "Film Three").Key);
            Assert.Equal("Movie already in queue: Film Three", SourceManager.Instance.HandleMovieHash(H3, "Film Three").Value);
            Assert.Null(LibTorrent.Instance.Status(H3));
            Assert.Equal(2, LibTorrent.Instance.Statuses().Count);
        }

        [Fact]
        public void SavedQueueReachesAFreshlyStartedEngine()
        {
            // The queue is filled before the engine starts, as it is when the saved queue is
            // loaded at start-up.
            Program.Movies.Add(Torrent(H1, "Film.One"));
            Program.Movies.Add(Torrent(H2, "Film.Two"));
            // as the start-up does: the engine is started, then at once each stored hash is handed to it
            StartEngine();
            foreach (var t in Program.Movies)
                Assert.True(LibTorrent.Instance.AddTorrentHash(t.InfoHash, t.Name));
            Assert.Equal(new[] { H1, H2 }, LibTorrent.Instance.Statuses().Select(s => s.InfoHash).OrderBy(h => h));
        }

        [Fact]
        public void QueueActionsReachTheEngine()
        {
            StartEngine();
            Assert.True(LibTorrent.Instance.AddTorrentHash(H1, "Film.One"));
            // Pausing sets both the Paused flag and the paused state. Resume clears the flag, and
            // StartTorrent also clears it on a paused torrent.
            Assert.True(LibTorrent.Instance.PauseTorrent(H1));
            Assert.True(LibTorrent.Instance.Status(H1).Paused);
            Assert.Equal(state_t.paused, LibTorrent.Instance.Status(H1).State);
            LibTorrent.Instance.ResumeTorrent(H1);
            Assert.False(LibTorrent.Instance.Status(H1).Paused);
            LibTorrent.Instance.PauseTorrent(H1);
            LibTorrent.Instance.StartTorrent(H1);
            Assert.False(LibTorrent.Instance.Status(H1).Paused);
            // the engine logs each request to its standard output, more than a pipe holds, and goes on answering
            for (int i = 0; i < 200; i++)
                Assert.NotNull(LibTorrent.Instance.Status(H1));
            Assert.True(LibTorrent.Instance.RemoveTorrent(H1));
            Assert.Null(LibTorrent.Instance.Status(H1));
            Assert.Empty(LibTorrent.Instance.Statuses());
        }

        [Fact]
        public void RemovedTorrentsLoseTheirFolderAndNothingOutsideTheMoviesFolder()
        {
            MakeFile("Film.One", "Film.One.mkv");
            MakeFile("Film.Two", "a.mkv");
            var outside = Path.Combine(root, "Outside", "keep.mkv");
            Directory.CreateDirectory(Path.GetDirectoryName(outside));
            File.WriteAllText(outside, "x");

            // A single-file torrent named "Film.One.mkv" sits in a folder named "Film.One", so the
            // extension is dropped to find the folder, and that folder is removed.
            FileSystemHandler.DeleteTorrentFiles(Torrent(H1, "Film.One.mkv", "Film.One.mkv")); // single file: folder without extension
            // The name "../Outside" would resolve to a place outside the movies folder. The checks
            // below expect that folder and its file to survive, and the unrelated Film.Two folder
            // to stay as well.
            FileSystemHandler.DeleteTorrentFiles(Torrent(H2, "../Outside", "keep.mkv", "b.mkv"));
            // The 1.5 second wait lets a deletion that finishes after the call returns complete
            // before the checks run.
            Thread.Sleep(1500);
            Assert.False(Directory.Exists(Path.Combine(movies, "Film.One")));
            Assert.True(Directory.Exists(Path.Combine(movies, "Film.Two")));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void QueueRefreshCopiesEngineStatusesAndBufferedShare()
        {
            StartEngine();
            LibTorrent.Instance.AddTorrentHash(H1, "Film.One");
            LibTorrent.Instance.PauseTorrent(H1);
            var queued = new TorrentStatus();
            var updated = LibTorrent.Instance.Statuses().Single();
            // These steps mirror the queue refresh: Copy takes the engine's fields, Buffered is
            // derived from the piece bitfield, and Progress gets a " %" suffix.
            queued.Copy(updated);
            queued.Buffered = RegistryHandler.CalcBuffered(updated.BitField);
            queued.Progress = updated.Progress + " %";
            Assert.Equal(H1, queued.InfoHash);
            Assert.True(queued.Paused);
            // A torrent without metadata has no pieces yet, so its bitfield yields "0 %".
            Assert.Equal("0 %", queued.Buffered);
            Assert.Equal("N/A (empty)", queued.ETA); // no metadata yet, so no files

            // Buffered is the run of '1's at the start of the bitfield divided by its length.
            // "1101" has 2 of 4, giving 50 %; "111" gives 100 %; "0111" starts with a missing
            // piece and gives 0 %; null gives 0 %.
            Assert.Equal("50 %", RegistryHandler.CalcBuffered("1101"));
            Assert.Equal("100 %", RegistryHandler.CalcBuffered("111"));
            Assert.Equal("0 %", RegistryHandler.CalcBuffered("0111"));
            Assert.Equal("0 %", RegistryHandler.CalcBuffered(null));
        }

        [Fact]
        public void LookupsFindTheTorrentOfSingleAndMultiFileDownloads()
        {
            // The single-file download has a folder named without the extension; the multi-file
            // folder keeps the name as is, ".DVD" included; the magnet has no files yet.
            var single = Torrent(H1, "Film.One.2012.mkv", "Film.One.2012.mkv");
            var multi = Torrent(H2, "Film.Two.2013.DVD", "Film.Two.mkv", "Extras.mkv"); // its folder keeps the ".DVD"
            var magnet = Torrent(H3, "Film.Three.2014");
            Program.Movies.Add(single);
            Program.Movies.Add(multi);
            Program.Movies.Add(magnet);

            // A single-file download is found both inside its folder and directly in the movies
            // folder.
            Assert.Same(single, Signaler.Instance.TorrentDetailsByFilename(Path.Combine(movies, "Film.One.2012", "Film.One.2012.mkv")));
            Assert.Same(single, Signaler.Instance.TorrentDetailsByFilename(Path.Combine(movies, "Film.One.2012.mkv")));
            Assert.Same(multi, Signaler.Instance.TorrentDetailsByFilename(Path.Combine(movies, "Film.Two.2013.DVD", "Extras.mkv")));
            // Only files listed in the torrent match, and so does no path outside the movies
            // folder, even one with a known filename.
            Assert.Null(Signaler.Instance.TorrentDetailsByFilename(Path.Combine(movies, "Film.Two.2013.DVD", "Other.mkv")));
            Assert.Null(Signaler.Instance.TorrentDetailsByFilename(Path.Combine(root, "Film.Two.mkv")));

            // metadata arrives for a magnet: the refresh registers its files again
            var path = Path.Combine(movies, "Film.Three.2014", "Film.Three.mkv");
            // The magnet is not found until its files are registered again through
            // RegisterTorrentInLookups after they are set.
            Assert.Null(Signaler.Instance.TorrentDetailsByFilename(path));
            magnet.Files = new List<FileDetails> { new FileDetails { filename = "Film.Three.mkv" }, new FileDetails { filename = "Sample.mkv" } };
            Program.RegisterTorrentInLookups(magnet);
            Assert.Same(magnet, Signaler.Instance.TorrentDetailsByFilename(path));
        }

        [Fact]
        public void SavedQueueComesBackInANewSessionAndANewStore()
        {
            // This uses the program's own store under the application data folder, so the finally
            // block removes the test's document.
            var store = RavenDB.Instance.dbStore;
            var session = store.OpenSession();
            var saved = Torrent(H1, "Film.One.2012", "Film.One.2012.mkv");
            saved.Progress = "12.5";
            saved.State = state_t.downloading;
            saved.MovieInfo = new TheMovieDbInfo { title = "Film One ", original_title = "", id = 42, poster_path = "http://image.example/p.jpg" };
            session.Store(saved);
            session.SaveChanges();
            try
            {
                var back = store.OpenSession();
                // The query results are listed first and then filtered in memory by hash.
                var loaded = back.Query<TorrentStatus>().ToList().Single(t => t.InfoHash == H1);
                // A trailing space and an empty string both survive storing and loading unchanged.
                Assert.Equal("Film One ", loaded.MovieInfo.title); // strings come back as stored
                Assert.Equal("", loaded.MovieInfo.original_title);
                Assert.Equal(42, loaded.MovieInfo.id);
                Assert.Equal(state_t.downloading, loaded.State);
                Assert.Equal("Film.One.2012.mkv", loaded.Files.Single().filename);

                // SaveAllMovies copies the queue into the loaded documents and saves them
                loaded.Copy(Torrent(H1, "Film.One.2012", "Film.One.mkv"));
                back.SaveChanges();

                // A second store on the same data directory shows that the change reached disk and
                // that a new store can read it.
                var reopened = new EmbeddableDocumentStore { DataDirectory = ((EmbeddableDocumentStore)store).DataDirectory }.Initialize();
                var last = reopened.OpenSession();
                var again = last.Query<TorrentStatus>().ToList().Single(t => t.InfoHash == H1);
                Assert.Equal("Film.One.mkv", again.Files.Single().filename);
                Assert.Equal("Film One ", again.MovieInfo.title);
                // A delete made through the second store must be visible to the first.
                last.Delete(again);
                last.SaveChanges();
                Assert.DoesNotContain(store.OpenSession().Query<TorrentStatus>().ToList(), t => t.InfoHash == H1);
            }
            finally
            {
                // This removes any H1 document that is left over when an assertion above fails.
                var clean = store.OpenSession();
                foreach (var t in clean.Query<TorrentStatus>().ToList().Where(t => t.InfoHash == H1)) clean.Delete(t);
                clean.SaveChanges();
            }
        }

        [Fact]
        public void UnwantedFilesOfTheRightSizeAreDeleted()
        {
            // cover.jpg has a recorded size of 99, which differs from the 4 bytes on disk. The
            // expected results keep Film.One.mkv and cover.jpg and delete the sample and the NFO
            // file.
            var torrent = Torrent(H1, "Film.One", "Film.One.mkv", "film-sample.mkv", "info.NFO", "cover.jpg");
            torrent.Files.Single(f => f.filename == "cover.jpg").size = 99;
            Program.Movies.Add(torrent);
            var files = torrent.Files.Select(f => MakeFile("Film.One", f.filename)).ToList();
            // A single-file sample download lives in a folder named without the extension, and
            // that file is deleted.
            Program.Movies.Add(Torrent(H2, "Film.Two.sample.mkv", "Film.Two.sample.mkv"));
            var sample = MakeFile("Film.Two.sample", "Film.Two.sample.mkv"); // single file: folder without extension

            FileSystemHandler.DeleteUnwantedFiles(null);
            Assert.Equal(new[] { true, false, false, true }, files.Select(File.Exists));
            Assert.False(File.Exists(sample));
        }

        [Fact]
        public void OldFilesAndFoldersGoButTorrentFoldersStay()
        {
            // The set covers a loose file, a folder that no torrent names, a multi-file folder, a
            // single-file folder named without the extension, and a single file at the top level.
            var orphan = MakeFile("old.avi");
            var gone = MakeFile("Gone", "gone.mkv");
            var multi = MakeFile("Film.One", "Film.One.mkv");
            var single = MakeFile("Film.Two", "Film.Two.mkv");
            var top = MakeFile("Film.Three.mkv");

            // With an empty queue nothing is deleted. Once the queue names the torrents, anything
            // not belonging to one is removed, including a whole folder.
            FileSystemHandler.DeleteOldFiles(null); // nothing is deleted while the queue is empty
            Assert.True(new[] { orphan, gone, multi, single, top }.All(File.Exists));

            Program.Movies.Add(Torrent(H1, "Film.One", "Film.One.mkv", "extra.mkv"));
            Program.Movies.Add(Torrent(H2, "Film.Two.mkv", "Film.Two.mkv"));
            Program.Movies.Add(Torrent(H3, "Film.Three.mkv", "Film.Three.mkv"));
            FileSystemHandler.DeleteOldFiles(null);
            Assert.False(File.Exists(orphan));
            Assert.False(Directory.Exists(Path.GetDirectoryName(gone)));
            Assert.True(new[] { multi, single, top }.All(File.Exists));
        }

        [Fact]
        public void CommandLineMagnetGoesToTheEngine()
        {
            // An argument that is not a magnet returns false and starts no engine.
            Assert.False(RegistryHandler.HandleManuallyAddedMagnet("--minimized"));
            Assert.False(LibTorrent.Instance.IsStarted);
            // no engine runs yet: it is started and takes the magnet; no other instance runs, so this one stays open
            Assert.False(RegistryHandler.HandleManuallyAddedMagnet("magnet:?xt=urn:btih:" + H1 + "&dn=Film.One"));
            Assert.Equal("Film.One", LibTorrent.Instance.Status(H1).Name);

            // another instance runs: it takes the magnet and this one closes
            var other = Path.Combine(root, "ObriLor");
            File.Copy("/bin/sleep", other);
            Process.Start("chmod", "+x " + other).WaitForExit();
            using (var running = Process.Start(new ProcessStartInfo(other, "30") { UseShellExecute = false }))
            {
                try
                {
                    // A true result means this instance should close, and the magnet has still
                    // been passed to the engine.
                    Assert.True(RegistryHandler.HandleManuallyAddedMagnet("magnet:?xt=urn:btih:" + H2 + "&dn=Film.Two"));
                    Assert.NotNull(LibTorrent.Instance.Status(H2));
                }
                finally
                {
                    running.Kill();
                }
            }
        }

        [Fact]
        public void StartupAndMagnetLinkRegistryValues()
        {
            // The first path is the per-user Run key; the second is the key that registers a
            // handler for magnet links.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            const string magnet = @"Software\Classes\magnet";
            try
            {
                RegistryHandler.RegisterInStartup(true);
                using (var key = Registry.CurrentUser.OpenSubKey(run))
                    Assert.EndsWith("ObriLor.exe\"", (string)key.GetValue("ObriLor"));
                RegistryHandler.RegisterInStartup(false);
                using (var key = Registry.CurrentUser.OpenSubKey(run))
                    Assert.Null(key.GetValue("ObriLor"));

                // An empty "URL Protocol" value marks the key as a URL scheme handler. The command
                // passes the clicked link to the program as the quoted argument "%1".
                RegistryHandler.HandleMagnetUrls();
                using (var key = Registry.CurrentUser.OpenSubKey(magnet))
                    Assert.Equal("", key.GetValue("URL Protocol"));
                using (var key = Registry.CurrentUser.OpenSubKey(magnet + @"\shell\open\command"))
                    Assert.EndsWith("ObriLor.exe\" \"%1\"", (string)key.GetValue(""));
            }
            finally
            {
                // Both entries are removed even when an assertion fails, so no registration is
                // left behind.
                RegistryHandler.RegisterInStartup(false);
                Registry.CurrentUser.DeleteSubKeyTree(magnet, false);
            }
        }

        [Fact]
        public void TitlesSortInNaturalOrderIgnoringCase()
        {
            // Case is ignored and digit runs compare by value, so "part 2" sorts before "Part 2b",
            // which sorts before "Part 10", instead of "10" before "2".
            var titles = new ArrayList { "The Film Part 10", "the film part 2", "Beta", "alpha", "The Film Part 2b" };
            titles.Sort(new CompareTitles());
            Assert.Equal(new[] { "alpha", "Beta", "the film part 2", "The Film Part 2b", "The Film Part 10" }, titles.Cast<string>());
        }

        [Fact]
        public void StopClientEndsTheEngine()
        {
            StartEngine();
            Assert.True(LibTorrent.Instance.IsStarted);
            // After the stop, IsStarted is polled until it clears. With no engine, adding a magnet
            // fails and the status list is empty.
            Assert.True(LibTorrent.Instance.StopClient());
            for (int i = 0; i < 100 && LibTorrent.Instance.IsStarted; i++) Thread.Sleep(100);
            Assert.False(LibTorrent.Instance.IsStarted);
            Assert.False(LibTorrent.Instance.AddMagnetLink("magnet:?xt=urn:btih:" + H1));
            Assert.Empty(LibTorrent.Instance.Statuses());
        }
    }
}
