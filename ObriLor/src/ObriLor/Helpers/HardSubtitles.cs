/*
 * Turns each video file of a finished torrent into a subtitled copy in the same folder, using the
 * .srt file of the same name. For each file it builds the source, subtitle and output paths and
 * checks that they lie inside the movies folder. It then loops, waiting while the torrent is still
 * downloading. Once the download is done, it compares the durations of the source and of any
 * existing output to decide whether the work is already done. Otherwise it calls one of two FFmpeg
 * helpers to burn the subtitles in or add them as a track. Durations come from the Windows shell,
 * with taglib as the fallback. Progress is written both to the shared logger and to subtitles.log.
 */
using System.IO;
using System.Threading;
using DralaFen.SimpleDlna.FileMediaServer.Files.VideoFile;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.Utilities;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using ObriLor.Torrents;
using ObriLor.Settings;
using ObriLor.Helpers.TVLogger;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Produces a subtitled copy of each finished video next to the original, either burned in or
    /// as a separate track.
    /// </summary>
    public class HardSubtitles
    {
        /// <summary>
        /// Shared by the static methods; AddSubtitlesToMovie also writes most messages a second
        /// time to subtitles.log through FileLogger.
        /// </summary>
        static Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();

        /// <summary>
        /// Returns true only for paths strictly below baseFolder. Any exception from resolving
        /// either path is reported as outside, so callers skip the file instead of failing.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                // Example: base "C:\Movies\" trims to "C:\Movies" and becomes "C:\Movies\". Then
                // "C:\Movies2\a.mkv" fails the prefix test, while "C:\Movies\Film\a.mkv" passes
                // regardless of letter case.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path).TrimEnd(separators);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the duration through the Windows shell. It returns a zero TimeSpan when the
        /// displayed text does not parse.
        /// </summary>
        static TimeSpan GetWinVideoDuration(string filename)
        {
            using (var shell = ShellObject.FromParsingName(filename))
            {
                var prop = shell.Properties.System.Media.Duration;
                // The shell only gives formatted display text, which is parsed back into a
                // TimeSpan. For example, text such as "01:42:10" gives 1 hour, 42 minutes and 10
                // seconds.
                String value = prop.FormatForDisplay(Microsoft.WindowsAPICodePack.Shell.PropertySystem.PropertyDescriptionFormatOptions.None);
                try
                {
                    // Only FormatException and OverflowException are caught here; either one falls
                    // through to the zero result below.
                    return TimeSpan.Parse(value);
                }
                catch (FormatException)
                {
                    Console.WriteLine("{0}: Bad Format", value);
                }
                catch (OverflowException)
                {
                    Console.WriteLine("{0}: Overflow", value);
                }
            }

            // Zero is the "unknown" signal that GetVideoDuration tests before it tries taglib.
            return new TimeSpan();

        }

        /// <summary>
        /// Used for both the source video and the subtitled output. It returns zero when neither
        /// the shell nor taglib yields a duration.
        /// </summary>
        static TimeSpan GetVideoDuration(String filename)
        {
            TimeSpan duration = GetWinVideoDuration(filename);
            // A zero shell duration triggers a fallback to taglib.
            if (duration.TotalSeconds == 0)
            {
                duration = GetTagVideoDuration(filename);
            }
            return duration;
        }

        /// <summary>
        /// Returns zero if taglib cannot open or read the file.
        /// </summary>
        static TimeSpan GetTagVideoDuration(string filename)
        {
            TimeSpan duration = new TimeSpan();
            try
            {
                // SimpleFileAbstraction lets taglib read from the path. If the file cannot be
                // opened or is not recognised, the outer catch swallows the error and zero is
                // returned.
                using (TagLib.File file = TagLib.File.Create(new SimpleFileAbstraction(filename)))
                {
                    try
                    {
                        duration = file.Properties.Duration ;
                        return duration;
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the properties is logged, and the duration stays
                        // zero.
                        logger.Error("Failed to GetVideoDuration", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // just ignore this title
            }
            return duration;
        }

        /// <summary>
        /// Blocks the calling thread, possibly for a long time. It sleeps a minute per wait, per
        /// failed conversion or per error and retries until the download finishes and a
        /// conversion succeeds.
        /// </summary>
        public static void AddSubtitlesToMovie(TorrentStatus movie, bool BurnSubtitle)
        {
            // Name of the log file passed to FileLogger for every progress entry of this method.
            String logg = "subtitles.log";
            FileLogger.Instance.Write(logg, "\n---------------------------------------------------------------------------------------");
            FileLogger.Instance.Write(logg, "\n------------- starting to add subtitle to title: " +movie.Name + " is burn subtitle:" + BurnSubtitle);
            FileLogger.Instance.Write(logg, "\n---------------------------------------------------------------------------------------");
            // Files are handled one at a time, and the retry loop blocks on each, so a later video
            // waits until an earlier one is finished.
            foreach (FileDetails fd in movie.Files)
            {
                // Lowercased with the dot removed to match the Ext2Media keys, for example ".MKV"
                // becomes "mkv". Extensions not in the map, and media types other than Video, are
                // skipped without a log entry.
                String ext = Path.GetExtension(fd.filename).ToLower().TrimStart('.');

                if (DlnaMaps.Ext2Media.ContainsKey(ext))
                {
                    DlnaMediaTypes type = DlnaMaps.Ext2Media[ext];
                    if (type == DlnaMediaTypes.Video)
                    {
                        String movname = movie.Name;
                        // Same folder rule as the download layout: a single-file torrent lives in
                        // a folder named after the torrent minus its extension.
                        if (movie.Files.Count == 1)
                        {
                            movname = Path.GetFileNameWithoutExtension(movie.Name);
                        }

                        // Example: a single-file torrent "Film.2010.mkv" gives
                        // MoviesFolder\Film.2010\Film.2010.mkv.
                        var moviepath = Path.Combine(MySettings.Default.MoviesFolder, movname, fd.filename);
                        // The subtitle must sit beside the video with the same base name, for
                        // example "film.mkv" with "film.srt".
                        String srtpath = Path.ChangeExtension(moviepath, "srt");
                        if (!File.Exists(moviepath))
                        {
                            logger.Info("Filename does not exist, probably removed, cannot burn subtitles: " + moviepath);
                            FileLogger.Instance.Write(logg, "\nFilename does not exist, probably removed, cannot burn subtitles: " + moviepath);
                            // A missing source or subtitle skips only this file, and it is never
                            // retried.
                            continue;
                        }

                        if (!File.Exists(srtpath))
                        {
                            FileLogger.Instance.Write(logg, "\nCouldn't find SRT file for movie, cannot burn subtitles: " + moviepath);
                            logger.Warn("Couldn't find SRT file for movie, cannot burn subtitles: " + moviepath);
                            continue;
                        }

                        // The title becomes part of a file name, so characters that a file name
                        // cannot hold are dropped, for example "Face/Off" gives "FaceOff".
                        String title = string.Concat((movie.MovieInfo.title ?? "").Split(Path.GetInvalidFileNameChars()));
                        // create file path
                        string newFile = "";
                        // The output is named "SUBS-", then the title, a dash, and the file's
                        // index in the torrent, so several videos in one torrent do not collide.
                        // Example: title "Heat", index 0 and extension setting "mp4" give
                        // "SUBS-Heat-0.mp4".
                        if (BurnSubtitle)
                        {
                            //don't keep hardsubtitle ext if empty - just keep the original video extension
                            if (string.IsNullOrEmpty(MySettings.Default.HardSubtitleExtension))
                                newFile = Path.Combine(Path.GetDirectoryName(moviepath), "SUBS-" + title + "-" + movie.Files.IndexOf(fd) + Path.GetExtension(fd.filename));
                            else
                                newFile = Path.Combine(Path.GetDirectoryName(moviepath), "SUBS-" + title + "-" + movie.Files.IndexOf(fd) + "." + MySettings.Default.HardSubtitleExtension);
                        }
                        else
                        {
                            // Soft subtitles fall back to the file name when there is no title.
                            String titleStr = (string.IsNullOrEmpty(title)) ? Path.GetFileName(fd.filename) : title;
                            // Soft mode always uses the SoftSubtitleExtension setting; it has no
                            // fallback to the source extension.
                            newFile = Path.Combine(Path.GetDirectoryName(moviepath), "SUBS-" + titleStr + "-" + movie.Files.IndexOf(fd) + "." + MySettings.Default.SoftSubtitleExtension);
                        }

                        // The output name includes the title, so it is checked against the movies
                        // folder too.
                        if (!IsInsideFolder(MySettings.Default.MoviesFolder, moviepath) || !IsInsideFolder(MySettings.Default.MoviesFolder, newFile))
                        {
                            logger.Warn("Subtitle file path is outside the movies folder, cannot add subtitles: " + newFile);
                            FileLogger.Instance.Write(logg, "\nSubtitle file path is outside the movies folder, cannot add subtitles: " + newFile);
                            continue;
                        }

                        // Set only when an existing output is at least as long as the source, or
                        // when a conversion reports success.
                        bool done = false;
                        // There is no attempt limit; the loop runs until one of those two
                        // conditions holds.
                        while (!done)
                        {
                            // Exceptions from the state check, the duration reads, the deletion or
                            // the conversion all land in the catch below and lead to another
                            // attempt.
                            try
                            {
                                //wait until the download has completed
                                if (movie.State == state_t.queued_for_checking ||
                                    movie.State == state_t.checking_files ||
                                    movie.State == state_t.downloading_metadata ||
                                    movie.State == state_t.downloading ||
                                    movie.State == state_t.paused)
                                {
                                    FileLogger.Instance.Write(logg, "\nWaiting for download to complete for file: " + moviepath);
                                    logger.Warn("Waiting for download to complete for file: " + moviepath);
                                    // Gives the torrent's progress text a pending status while it
                                    // waits.
                                    movie.SubtitleProgress = "Subtitle pending download";
                                    // Sleeps with the state unchanged; the loop repeats until the
                                    // torrent leaves these states.
                                    Thread.Sleep(60000);
                                    continue;
                                }
                                // Durations decide whether an existing output is complete. A
                                // shorter output counts as partial and is deleted and rebuilt.
                                TimeSpan origDuration = GetVideoDuration(moviepath);
                                // The source duration is read again on every pass, so a file that
                                // was still changing is measured afresh.
                                FileLogger.Instance.Write(logg, "\nDuration of title: " + moviepath + " is:" + origDuration);
                                // Example: source 01:30:00 and output 00:45:00 mean the output is
                                // partial, so it is deleted and rebuilt. If neither duration can
                                // be read, both are zero, 0 >= 0 holds, and the file counts as
                                // done.
                                if (File.Exists(newFile))
                                {
                                    TimeSpan newDuration = GetVideoDuration(newFile);
                                    logger.Info("Subtitled video duration is : " + newFile + " " + newDuration);
                                    FileLogger.Instance.Write(logg, "\nSubtitled video duration is : " + newFile + " " + newDuration);
                                    // if subtitled duration is equal to or longer than the original video then it is done
                                    if (newDuration >= origDuration)
                                    {
                                        logger.Info("Done! subtitled video duration is same as original video duration for " + movie.MovieInfo.title + " " + origDuration);
                                        FileLogger.Instance.Write(logg, "\nDone! subtitled video duration is same as original video duration for " + movie.MovieInfo.title + " " + origDuration);
                                        done = true;
                                        continue;
                                    }
                                    else
                                    {
                                        logger.Error("Partial file found, deleting existing file and trying again " + newDuration);
                                        FileLogger.Instance.Write(logg, "\nPartial file found, deleting sub file and trying again " + newDuration);
                                        // Removed before converting, so FFmpeg writes a fresh
                                        // output rather than meeting the partial one.
                                        File.Delete(newFile);
                                    }
                                }

                                FileLogger.Instance.Write(logg, "\nAdd subtitles into " + newFile);

                                bool conversionStatus;
                                // Burn mode calls AddSubtitlesToVideo and soft mode calls
                                // AddSubtitlesTrackToVideo. Both receive the source, the subtitle,
                                // the output path and the torrent, and both return a success flag.
                                if (BurnSubtitle)
                                {
                                    conversionStatus = DralaFen.SimpleDlna.Utilities.FFmpeg.AddSubtitlesToVideo(moviepath, srtpath, newFile, movie);
                                }
                                else
                                {
                                    conversionStatus = DralaFen.SimpleDlna.Utilities.FFmpeg.AddSubtitlesTrackToVideo(moviepath, srtpath, newFile, movie);
                                }
                                if (conversionStatus)
                                {
                                    FileLogger.Instance.Write(logg, "subtitle completed successfully for:" + newFile);
                                    // Success ends the loop without checking the output's duration
                                    // on this pass.
                                    done = true;
                                }
                                else
                                {
                                    FileLogger.Instance.Write(logg, "\n<-- Sleep for one minutes -->");
                                    // After a failed conversion it waits a minute. The next pass
                                    // then checks the state again and deals with any partial
                                    // output before retrying.
                                    Thread.Sleep(60000);
                                }
                            }
                            catch (Exception e)
                            {

                                logger.Error("[AddSubtitlesToMovie] error while attempting to add subtitles for:" + fd.filename + " " + e.Message);
                                FileLogger.Instance.Write(logg, "\n[AddSubtitlesToMovie] error while attempting to add subtitles for:" + fd.filename + " " + e.Message);
                                // Same one-minute pause after an exception; the loop then starts
                                // again from the download-state check.
                                Thread.Sleep(60000);
                            }
                        }
                    }
                }
            }
        }
    }
}
