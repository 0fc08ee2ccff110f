using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ObriLor.Settings;
using ObriLor.Torrents;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Downloads a film's youtube trailer into its torrent's folder as "TRAILER-title.mp4", which
    /// the DLNA server shows beside the film with the backdrop as its cover.
    /// </summary>
    public class YouTube
    {
        private static YouTube instance;
        static DralaFen.SimpleDlna.Utilities.Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();

        public static YouTube Instance
        {
            get
            {
                if (instance == null)
                    instance = new YouTube();
                return instance;
            }
        }

        /// <summary>
        /// Trailer files being downloaded; the file itself appears only when its download is complete.
        /// </summary>
        private HashSet<string> downloading = new HashSet<string>();

        private YouTube() { }

        /// <summary>
        /// A client given the proxy of WebRequest, since not every runtime's HttpClient picks it up
        /// by itself.
        /// </summary>
        private static YoutubeClient NewClient()
        {
            return new YoutubeClient(new HttpClient(new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy }));
        }

        /// <summary>
        /// The trailer's best MP4 stream with both picture and sound.
        /// </summary>
        private static async Task<IStreamInfo> GetTrailerStreamInfo(YoutubeClient client, string source)
        {
            var manifest = await client.Videos.Streams.GetManifestAsync(source);
            return manifest.GetMuxedStreams().Where(s => s.Container == Container.Mp4).GetWithHighestVideoQuality();
        }

        /// <summary>
        /// The trailer's video as it streams from the video site, for a renderer that plays it.
        /// </summary>
        public Stream OpenTrailerStream(string source)
        {
            return Task.Run(async () =>
            {
                var client = NewClient();
                return await client.Videos.Streams.GetAsync(await GetTrailerStreamInfo(client, source));
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Starts downloading the trailer that the film's details name, unless its file is already
        /// there or on its way. True when a download was started.
        /// </summary>
        public bool StartDownloadYouTubeTrailer(TorrentStatus movie)
        {
            var details = movie.MovieInfo == null ? null : movie.MovieInfo.Details;
            if (details == null || details.trailers == null || details.trailers.youtube == null || details.trailers.youtube.Count == 0)
            {
                return false;
            }

            String movname = movie.Name;
            if (movie.Files != null && movie.Files.Count == 1)
            {
                movname = Path.GetFileNameWithoutExtension(movie.Name);
            }
            string trailerPath = Path.Combine(MySettings.Default.MoviesFolder, movname, "TRAILER-" + movie.MovieInfo.title + ".mp4");
            lock (downloading)
            {
                if (File.Exists(trailerPath) || !downloading.Add(trailerPath))
                {
                    return false;
                }
            }

            string source = details.trailers.youtube.First().source;
            Task.Run(async () =>
            {
                string partPath = trailerPath + ".part";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(trailerPath));
                    var client = NewClient();
                    await client.Videos.Streams.DownloadAsync(await GetTrailerStreamInfo(client, source), partPath);
                    File.Move(partPath, trailerPath);
                    logger.Info("Downloaded trailer: " + trailerPath);
                }
                catch (Exception e)
                {
                    logger.Error("Error downloading trailer " + source + " for: " + movie.Name, e);
                    File.Delete(partPath);
                }
                finally
                {
                    lock (downloading)
                    {
                        downloading.Remove(trailerPath);
                    }
                }
            });
            return true;
        }
    }
}
