using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DralaFen.SimpleDlna.Server;
using OpenSubtitlesDotNET;
using ObriLor.Settings;
using ObriLor.Torrents;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Finds subtitles for the torrents' videos through the subtitle service and saves them beside
    /// the videos as "video name.srt", where HardSubtitles looks for them.
    /// </summary>
    public class OpenSubtitlesAPI
    {
        private static OpenSubtitlesAPI instance;
        static DralaFen.SimpleDlna.Utilities.Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();

        /// <summary>
        /// The service's language codes by the names that the settings list shows and
        /// SubtitleLanguage holds.
        /// </summary>
        private static readonly SortedDictionary<string, string> languages = new SortedDictionary<string, string>
        {
            { "Arabic", "ara" }, { "Chinese", "chi" }, { "Czech", "cze" }, { "Danish", "dan" },
            { "Dutch", "dut" }, { "English", "eng" }, { "Finnish", "fin" }, { "French", "fre" },
            { "German", "ger" }, { "Greek", "ell" }, { "Hebrew", "heb" }, { "Hungarian", "hun" },
            { "Italian", "ita" }, { "Japanese", "jpn" }, { "Korean", "kor" }, { "Norwegian", "nor" },
            { "Polish", "pol" }, { "Portuguese", "por" }, { "Romanian", "rum" }, { "Russian", "rus" },
            { "Spanish", "spa" }, { "Swedish", "swe" }, { "Turkish", "tur" }
        };

        public static List<string> ListLanguages
        {
            get { return languages.Keys.ToList(); }
        }

        public static OpenSubtitlesAPI Instance
        {
            get
            {
                if (instance == null)
                    instance = new OpenSubtitlesAPI();
                return instance;
            }
        }

        private OpenSubtitlesClient client = new OpenSubtitlesClient("ObriLor v1");
        private OpenSubtitlesAPI() { }

        /// <summary>
        /// The paths of the torrent's video files, in its folder under the movies folder.
        /// </summary>
        private static List<string> VideoPaths(TorrentStatus movie)
        {
            String movname = movie.Name;
            if (movie.Files.Count == 1)
            {
                movname = Path.GetFileNameWithoutExtension(movie.Name);
            }
            return movie.Files
                .Where(fd => DlnaMaps.Ext2Media.TryGetValue(Path.GetExtension(fd.filename).ToLower().TrimStart('.'), out var type) && type == DlnaMediaTypes.Video)
                .OrderByDescending(fd => fd.size)
                .Select(fd => Path.Combine(MySettings.Default.MoviesFolder, movname, fd.filename))
                .ToList();
        }

        private void Save(SearchSubtitleResult result, string videoPath)
        {
            string srtPath = Path.ChangeExtension(videoPath, "srt");
            Directory.CreateDirectory(Path.GetDirectoryName(srtPath));
            File.WriteAllText(srtPath, client.DownloadSubtitle(result));
            logger.Info("Saved subtitle " + result.SubFileName + " as " + srtPath);
        }

        /// <summary>
        /// Saves the best subtitle in SubtitleLanguage beside each video of the torrent that has
        /// none: one for the film's own title first, then the most downloaded. True when one was saved.
        /// </summary>
        public bool DownloadSubtitles(TorrentStatus movie)
        {
            bool saved = false;
            try
            {
                string language;
                if (movie.Files == null || !languages.TryGetValue(MySettings.Default.SubtitleLanguage ?? "", out language))
                    return false;
                SearchSubtitleResult best = null;
                foreach (string video in VideoPaths(movie).Where(v => !File.Exists(Path.ChangeExtension(v, "srt"))))
                {
                    if (best == null)
                    {
                        best = client.SearchSubtitles(movie.MovieInfo.title, language)
                            .OrderByDescending(r => string.Equals(r.MovieName, movie.MovieInfo.title, StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(r => r.SubDownloadsCnt)
                            .FirstOrDefault();
                        if (best == null)
                        {
                            logger.Info("No subtitles found for: " + movie.MovieInfo.title);
                            return false;
                        }
                    }
                    Save(best, video);
                    saved = true;
                }
            }
            catch (Exception e)
            {
                logger.Error("Error downloading subtitles for: " + movie.Name, e);
            }
            return saved;
        }

        /// <summary>
        /// Subtitles of films matching the query, in every language; empty when the service fails.
        /// </summary>
        public List<SearchSubtitleResult> SearchSubtitleByQuery(TorrentStatus movie, string query)
        {
            try
            {
                return client.SearchSubtitles(query, "all");
            }
            catch (Exception e)
            {
                logger.Error("Error searching subtitles for: " + movie.Name + " with: " + query, e);
                return new List<SearchSubtitleResult>();
            }
        }

        /// <summary>
        /// Saves the chosen subtitle beside the torrent's largest video, replacing one already there.
        /// </summary>
        public void DownloadSubtitleByResult(TorrentStatus movie, SearchSubtitleResult result)
        {
            try
            {
                string video = VideoPaths(movie).FirstOrDefault();
                if (video != null)
                    Save(result, video);
            }
            catch (Exception e)
            {
                logger.Error("Error downloading subtitle " + result.SubFileName + " for: " + movie.Name, e);
            }
        }
    }
}
