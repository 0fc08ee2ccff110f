/*
 * Manages files under the movies folder named in settings. It creates that folder, reads season
 * and episode numbers from names, removes unwanted files from torrent folders, deletes a torrent's
 * folder on a timer, and purges loose files and folders that no torrent in Program.Movies lists.
 * Three of the methods share one rule for a torrent's folder: the movies folder plus the torrent
 * name, with the extension stripped when the torrent has one file. CreateFolders turns a relative
 * MoviesFolder into an absolute one, so the other methods read the absolute path only after it has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaFen.SimpleDlna.Utilities;
using TorrentDLNA.Server;
using ObriLor.Torrents;
using ObriLor.Settings;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObriLor.Helpers
{
    class FileSystemHandler
    {
        static Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();
        /// <summary>
        /// Matched against Path.GetExtension after lower-casing, which keeps the leading dot, so
        /// "Film.NFO" gives ".nfo" and is selected.
        /// </summary>
        private static List<string> extensions = new List<string> { ".url", ".txt", ".nfo", ".iso", ".bin", ".pdf", ".com", ".jpg", ".png", ".rar", ".sfv", ".bup", ".ifo", ".7z", ".zip", ".mp3" };
        /// <summary>
        /// Each entry is a substring test on the lower-cased file name, so "Sample-Clip.mkv" is
        /// selected.
        /// </summary>
        private static List<string> unwantedfilename = new List<string> { "sample" };

        /// <summary>
        /// Both paths are made absolute, and the root gets a trailing separator, so "C:\Movies2\x"
        /// does not pass for root "C:\Movies". A path equal to the root itself also fails, because
        /// its trailing separator is trimmed. An empty base means the current directory, and case
        /// is ignored.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(separators);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Patterns are tried in order and the first match wins. "Show Season 03" captures "03",
        /// giving 3. The last two patterns have no group, so they return true with season 0.
        /// </summary>
        public static bool IsTVseasonFormat(string filename, out int season)
        {
            String[] patterns = {
                                    @"season (\d{1,2})",
                                    @"season\.(\d{1,2})",
                                    @"series (\d{1,2})",
                                    @"series\.(\d{1,2})",
                                    @"complete series (\d{1,2})",
                                    @"complete series",
                                    @"all seasons"
                                };

            // Assigned before the loop so the out value is set on every return path.
            season = 0;
            foreach (string pattern in patterns)
            {
                Match regex = Regex.Match(filename, pattern, RegexOptions.IgnoreCase);
                if (regex.Success)
                {
                    if (regex.Groups.Count > 1)
                    {
                        season = Convert.ToInt32(regex.Groups[1].ToString());
                    }
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// The first matching pattern wins. "Show.S02E05.mkv" gives series 2, episode 5 and matched
        /// "S02E05". The "x" form allows only a one-digit season, so "1x03" gives 1 and 3.
        /// </summary>
        public static bool IsTVepisodeFormat(string filename, out int series, out int episode, out string matched)
        {
            String[] patterns = {
                                    @"S(\d{1,2})E(\d{1,2})",
                                    @"(\d)x(\d{1,2})",
                                    @"S(\d{1,2})xE(\d{1,2})",
                                    @"S(\d{1,2}) E(\d{1,2})",
                                    @"S(\d{1,2})\.E(\d{1,2})"
                                };
            foreach (string pattern in patterns)
            {
                Match regex = Regex.Match(filename, pattern, RegexOptions.IgnoreCase);
                if (regex.Success)
                {
                    series = Convert.ToInt32(regex.Groups[1].ToString());
                    episode = Convert.ToInt32(regex.Groups[2].ToString());
                    matched = regex.Value;
                    return true;
                }
            }

            // On no match, all out values are reset to zero or empty.
            series = 0;
            episode = 0;
            matched = "";
            return false;
        }

        /// <summary>
        /// The object parameter fits the TimerCallback signature. The method returns at once if the
        /// movie list is not yet set. ToList enumerates a copy, so changes to Program.Movies during
        /// the scan do not break the loop.
        /// </summary>
        public static void DeleteUnwantedFiles(object state)
        {
            String movfolder = MySettings.Default.MoviesFolder;
            if (Program.Movies == null)
            {
                return;
            }

            // iterate through all movies

            foreach (TorrentStatus ts in Program.Movies.ToList())
            {
                foreach (FileDetails fd in ts.Files)
                {
                    Boolean delete = false;
                    foreach (String s in unwantedfilename)
                    {
                        if (fd.filename.ToLower().Contains(s))
                        {
                            delete = true;
                        }
                    }

                    // An extension match selects the file even when no unwanted substring was
                    // found.
                    String ext = Path.GetExtension(fd.filename).ToLower();
                    if (extensions.Contains(ext))
                    {
                        delete = true;
                    }

                    if (delete)
                    {
                        // A single-file torrent "Film.mkv" lives in folder "Film", and a
                        // multi-file torrent uses its name unchanged.
                        String movname = ts.Name;
                        if (ts.Files.Count == 1)
                        {
                            movname = Path.GetFileNameWithoutExtension(ts.Name);
                        }

                        String filepath = Path.Combine(movfolder, movname, fd.filename);
                        try
                        {
                            // A file name containing ".." that resolves outside the movies folder
                            // is skipped.
                            if (!IsInsideFolder(movfolder, filepath))
                            {
                                continue;
                            }
                            FileInfo fi = new FileInfo(filepath);
                            // A file is removed only when its length on disk equals the size
                            // recorded for it. Any exception is swallowed, so one failure does not
                            // stop the scan.
                            if (fi.Exists && fi.Length == fd.size)
                            {
                                File.Delete(filepath);
                            }
                        }
                        catch (Exception e)
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// The method returns before deletion happens. The folder is removed about one second later
        /// on a timer thread, and only if it exists at call time.
        /// </summary>
        public static void DeleteTorrentFiles(TorrentStatus torrent)
        {
            String movfolder = MySettings.Default.MoviesFolder;
            try
            {
                String movname = torrent.Name;
                if (torrent.Files.Count == 1)
                {
                    movname = Path.GetFileNameWithoutExtension(torrent.Name);
                }

                String torFolder = Path.Combine(movfolder, movname);
                if (!IsInsideFolder(movfolder, torFolder))
                {
                    logger.Error("[DeleteTorrentFiles] folder is outside the movies folder: " + torFolder);
                    return;
                }
                logger.Error("[DeleteTorrentFiles] starting with " + torFolder);
                if (Directory.Exists(torFolder))
                {
                    TimerCallback timerCallback = delegate
                    {
                        try
                        {
                            // GetAttributes throws if the path vanished in the meantime, and the
                            // catch logs that failure.
                            FileAttributes attr = File.GetAttributes(torFolder);
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                logger.Info("[DeleteTorrentFiles] Deleting a folder " + torFolder);
                                // The delete is recursive, so the whole torrent folder and its
                                // subfolders go.
                                Directory.Delete(torFolder, true);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Error("error attempting to delete files for:" + torrent.Name + " " + e.Message);
                        }
                    };

                    // Create a timer that waits one second, then invokes the delegate; the delegate
                    // holds the timer, so it is not collected before it fires, and disposes it.
                    Timer timer = null;
                    timer = new Timer(state => { timerCallback(state); timer.Dispose(); }, null, 1000, Timeout.Infinite);
                }
            }
            catch (Exception e)
            {
                logger.Error("error attempting to delete files for:" + torrent.Name + " " + e.Message);
            }
        }

        /// <summary>
        /// A relative movies folder is made absolute under AppData\obrilor and saved back to
        /// settings before it is used.
        /// </summary>
        public static void CreateFolders()
        {
            String userFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            String movfolder = MySettings.Default.MoviesFolder;
            if (!Path.IsPathRooted(movfolder))
            {
                // For example, "Movies" becomes "<AppData>\obrilor\Movies" and is saved, so later
                // reads see the absolute path.
                MySettings.Default.MoviesFolder = Path.Combine(Path.Combine(userFolder, "obrilor"), movfolder);
                MySettings.Default.Save();
                movfolder = MySettings.Default.MoviesFolder;
            }

            logger.Info("Movies path:" + movfolder);

            // create folder for movies
            if (!Directory.Exists(movfolder))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(movfolder);

            }

        }
        /// <summary>
        /// The object parameter fits a timer callback. The method first removes the libtorrent log,
        /// then the loose files and folders that no listed torrent owns.
        /// </summary>
        public static void DeleteOldFiles(object state)
        {
            // delete old log files
            String userFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            String logfile = Path.Combine(userFolder, "obrilor", "libtorrent.log");
            int tries = 0;
            // Because tries++ < 3 passes for 0, 1 and 2, there are at most three delete attempts,
            // each after a 100 ms pause. Errors are ignored.
            while (File.Exists(logfile) && tries++ < 3)
            {
                try
                {
                    Thread.Sleep(100);
                    File.Delete(logfile);
                }
                catch (Exception e)
                {
                }
            }

            BindingList<TorrentStatus> movies = Program.Movies;
            // With an empty list nothing would match, so every file and folder would be deleted.
            // Returning here avoids that.
            if (movies == null || movies.Count == 0)
            {
                logger.Info("No movies on list, skipping old files deletion");
                return;
            }

            try
            {

                String moviesFolder = MySettings.Default.MoviesFolder;
                // Only top-level files are checked, each compared by bare file name with every
                // torrent's file list.
                String[] files = Directory.GetFiles(moviesFolder);
                foreach (String file in files)
                {
                    // ignore pictures
                    String filename = Path.GetFileName(file);
                    if (filename == "obrilor-status.jpg")
                    {
                        continue;
                    }
                    var match = false;
                    foreach (var t in movies)
                    {
                        if (t.Files.Where(n => n.filename == filename).Count() > 0)
                        {
                            match = true;
                        }
                    }

                    if (!match)
                    {
                        logger.Info("Deleting old file: " + filename);
                        File.Delete(file);
                        // Only the first unmatched file is deleted on each call. The scan then
                        // moves on to folders.
                        break;
                    }
                }

                // delete old folders
                var folders = Directory.GetDirectories(moviesFolder);
                foreach (String folder in folders)
                {
                    var name = Path.GetFileName(folder);
                    // A folder is kept when its name equals a torrent name, or the name without
                    // extension that a single-file torrent's folder has.
                    if (movies.Where(n => n.Name == name || (n.Files.Count == 1 && Path.GetFileNameWithoutExtension(n.Name) == name)).Count() == 0 && Directory.Exists(folder))
                    { 

                        logger.Info("Deleting old folder: " + folder);
                        try
                        {
                            // A failure is logged for that folder alone, and the loop continues
                            // with the next one.
                            Directory.Delete(folder, true);
                        }
                        catch (Exception e)
                        {

                            logger.Error("error deleting:" + name + " " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // For example, a missing movies folder makes GetFiles throw, which skips the whole
                // scan.
                logger.Error("error while scanning for old files:" + e.Message);
            }
        }
    }
}
