using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ObriLor.Torrents;

namespace DralaFen.SimpleDlna.Utilities
{
	/// <summary>
	/// Makes a copy of a video with a .srt file's subtitles, burned into the picture or as a subtitle
	/// stream, by running the ffmpeg program: beside this program on Windows, on the PATH elsewhere.
	/// </summary>
	public static class FFmpeg
	{
		private static readonly Logging logger = new Logging();
		private static readonly Regex durationRegex = new Regex(@"Duration: (\d+:\d\d:\d\d\.\d+)");
		private static readonly Regex timeRegex = new Regex(@"time=(\d+:\d\d:\d\d\.\d+)");

		private static string Executable()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
			}
			return "ffmpeg";
		}

		private static string Escape(string value, string specials)
		{
			return Regex.Replace(value, specials, @"\$0");
		}

		public static bool AddSubtitlesToVideo(string video, string srt, string output, TorrentStatus movie)
		{
			// The path is escaped once for the filter's options and once more for the filter graph.
			var srtArg = Escape(Escape(srt, @"[\\':]"), @"[\\'\[\],;]");
			return Run(string.Format("-i \"{0}\" -vf \"subtitles={1}\" \"{2}\"", video, srtArg, output), output, movie);
		}

		public static bool AddSubtitlesTrackToVideo(string video, string srt, string output, TorrentStatus movie)
		{
			// MP4 and QuickTime files take subtitles as timed text, other containers as SubRip.
			var ext = Path.GetExtension(output).ToLowerInvariant();
			var codec = (ext == ".mp4" || ext == ".m4v" || ext == ".mov") ? "mov_text" : "srt";
			return Run(string.Format("-i \"{0}\" -i \"{1}\" -map 0 -map 1 -c copy -c:s {2} \"{3}\"", video, srt, codec, output), output, movie);
		}

		/// <summary>
		/// Runs ffmpeg to its end, showing its progress in movie.SubtitleProgress; true when it
		/// succeeded and the output file is there.
		/// </summary>
		private static bool Run(string arguments, string output, TorrentStatus movie)
		{
			var info = new ProcessStartInfo(Executable(), "-nostdin -y " + arguments) {
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true
			};
			logger.Info("ffmpeg " + info.Arguments);
			try {
				using (var process = Process.Start(info)) {
					double total = 0;
					string line;
					// ffmpeg ends its progress lines with a carriage return, which ReadLine takes as a line end.
					while ((line = process.StandardError.ReadLine()) != null) {
						var match = durationRegex.Match(line);
						if (match.Success && total == 0) {
							total = TimeSpan.Parse(match.Groups[1].Value).TotalSeconds;
						}
						match = timeRegex.Match(line);
						if (match.Success && total > 0) {
							movie.SubtitleProgress = "Adding subtitles: " + (int)Math.Min(100, TimeSpan.Parse(match.Groups[1].Value).TotalSeconds * 100 / total) + " %";
						}
					}
					process.WaitForExit();
					var made = process.ExitCode == 0 && File.Exists(output);
					movie.SubtitleProgress = made ? null : "Adding subtitles failed";
					return made;
				}
			}
			catch (Exception e) {
				logger.Error("Could not run ffmpeg", e);
				movie.SubtitleProgress = "Adding subtitles failed";
				return false;
			}
		}
	}
}
