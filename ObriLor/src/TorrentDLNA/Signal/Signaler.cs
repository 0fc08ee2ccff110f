/*
 * Resolves a requested media file path to its torrent's status, so that a playback request can
 * resume that torrent and a cover image can be found for it. One lazily created instance holds
 * trailer cover URLs keyed by file name, plus the current file name and duration that
 * PrioritiseFile records. A lookup strips the configured movies folder from the path, takes the
 * top folder or the extension-less file name, and queries Program.TorrentLookup with that name
 * paired with the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DralaFen.SimpleDlna.Utilities;
using ObriLor.Settings;
using ObriLor.Torrents;
using TorrentDLNA.Server;

namespace TorrentDLNA.Signal
{
    class Signaler
    {
        static Signaler instance = null;
        public static Signaler Instance
        {
            get
            {
                // The instance is created on first access, and later reads return the same object.
                if (instance == null)
                {
                    instance = new Signaler();
                }
                return instance;
            }
        }

        private Signaler()
        {
            TrailerImages = new Dictionary<string, string>();
        }

        public Dictionary<string, string> TrailerImages { get; set; }

        public string CurrentFileName { get; set; }
        public TimeSpan CurrentFileDuration { get; set; }

        Logging logger = new Logging();

        public string CoverUrlByFilename(string filename)
        {
            string name = System.IO.Path.GetFileName(filename);
            // Trailer images are matched by bare file name before any torrent lookup, so a trailer
            // entry wins over a torrent poster.
            if (Instance.TrailerImages.ContainsKey(name))
            {
                return Instance.TrailerImages[name];
            }

            var torrent = TorrentDetailsByFilename(filename);
            if (torrent == null || torrent.MovieInfo == null || torrent.MovieInfo.poster_path == null)
            {
                // An empty string means there is no trailer image, no torrent, or no poster.
                return string.Empty;
            }

            return torrent.MovieInfo.poster_path;
        }

        public void PrioritiseFile(string filename, TimeSpan? duration)
        {
            var name = Path.GetFileName(filename);
            logger.Info("Requested file:" + name + " duration:" + (duration == null ? "N/A" : duration.ToString()));

            var torrent = TorrentDetailsByFilename(filename);
            if (torrent == null)
            {
                logger.Warn("Requested file:" + name + ", not found in list");
                return;
            }

            // The current file state is only updated once a torrent is found, so a request for an
            // unknown file keeps the previous values.
            CurrentFileName = System.IO.Path.GetFileName(filename);

            if (duration.HasValue)
            {
                CurrentFileDuration = duration.Value;
            }
            else
            {
                // A missing duration is stored as zero.
                CurrentFileDuration = new TimeSpan();
            }

            ObriLor.LibTorrent.Instance.ResumeTorrent(torrent.InfoHash);
            logger.Info("Resumed file:" + name);
        }

        private TorrentStatus InternalTorrentDetailsByFilename(string filename)
        {
            if (filename == null)
            {
                return null;
            }

            string torrentFolderOrFile = string.Empty;

            string moviesFolder = MySettings.Default.MoviesFolder;
            string movieFilename = System.IO.Path.GetFileName(filename);

            // ignore trailers
            if (!filename.StartsWith(moviesFolder) || movieFilename.StartsWith("TRAILER-"))
            {
                return null;
            }

            // remove movies folder path from filename, find torrent folder on hard drive
            string trimmedMovieFilePath = filename.Substring(moviesFolder.Length + 1);

            // if file lies directly in the movies folder use its name, otherwise take its top folder
            if (trimmedMovieFilePath.Replace(Path.DirectorySeparatorChar.ToString(), "") == movieFilename)
            {
                torrentFolderOrFile = movieFilename;
            }
            else
            {
                // This keeps the text before the first separator, so "Film/a.mkv" gives "Film".
                torrentFolderOrFile = trimmedMovieFilePath.Substring(0, trimmedMovieFilePath.IndexOf(Path.DirectorySeparatorChar));
            }

            // if a file directly in the movies folder has an extension, trim it off; a folder keeps its whole name
            if (torrentFolderOrFile == trimmedMovieFilePath && (System.IO.Path.GetExtension(torrentFolderOrFile).Length == 3 || System.IO.Path.GetExtension(torrentFolderOrFile).Length == 4))
            {
                // The extension length includes the dot, so ".mkv" counts as 4 and "a.mkv" becomes
                // "a".
                torrentFolderOrFile = System.IO.Path.GetFileNameWithoutExtension(torrentFolderOrFile);
            }

            // The lookup key pairs the folder or file stem with the bare file name.
            if (TorrentDLNA.Server.Program.TorrentLookup.ContainsKey(new Tuple<string, string>(torrentFolderOrFile, movieFilename)))
            {
                return TorrentDLNA.Server.Program.TorrentLookup[new Tuple<string,string>(torrentFolderOrFile,movieFilename)];
            }
            return null;
        }
        internal TorrentStatus TorrentDetailsByFilename(string filename)
        {
            return InternalTorrentDetailsByFilename(filename);
        }
    }
}
