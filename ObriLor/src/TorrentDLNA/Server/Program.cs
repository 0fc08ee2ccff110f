/*
 * Holds the DLNA server for torrent movies as static state. StartServer creates an HttpServer on
 * the configured port and mounts a FileServer over the movies folder, which forwards file requests
 * to the signaler. Torrents added to Movies are registered in a lookup keyed by name and filename,
 * and their trailer backdrop URLs are recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using log4net;
using DralaFen.SimpleDlna.FileMediaServer;
using DralaFen.SimpleDlna.Server;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using TorrentDLNA.Signal;

namespace TorrentDLNA.Server
{
	public class Program
	{
		private static BindingList<TorrentStatus> _movies;
		public static List<String> DLNAdevices { get; set; }

		private static HttpServer httpServer { get; set; }
		public static FileServer dlnaFileServer { get; set; }

		public static Dictionary<Tuple<string, string>, TorrentStatus> TorrentLookup { get; set; }

		public static BindingList<TorrentStatus> Movies
		{
			get { return _movies; }
			set
			{
				// A new list empties the lookup; only items added after this point are registered,
				// not ones already in the list.
				TorrentLookup = new Dictionary<Tuple<string, string>, TorrentStatus>();
				_movies = value;
				_movies.ListChanged += Movies_ListChanged;
			}
		}

		private static void Movies_ListChanged(object sender, ListChangedEventArgs e)
		{
			if(e.ListChangedType == ListChangedType.ItemAdded)
			{
				var tor=Movies.ElementAt(e.NewIndex);
				RegisterTorrentInLookups(tor);
			}
		}

		public static void RegisterTorrentInLookups(TorrentStatus tor)
		{
			string key;
			foreach(var d in tor.Files)
			{
				key = tor.Name;
				
				// A single-file torrent is keyed by its name without extension, e.g. "Film.mkv"
				// gives "Film".
				if(tor.Files.Count==1)
					key = Path.GetFileNameWithoutExtension(tor.Name);

				// The first torrent registered for a key is kept; later duplicates are only
				// logged.
				if (!TorrentLookup.ContainsKey(Tuple.Create(key,d.filename)))
				{
					TorrentLookup[Tuple.Create(key, d.filename)] = tor;
				}
				else
				{
					Console.WriteLine("duplicate:" + d.filename);
				}
			}

			var trailerName = "TRAILER-" + tor.MovieInfo.title + ".mp4";
			// A backdrop is stored only when the trailer name is new and movie details exist.
			if(!Signaler.Instance.TrailerImages.ContainsKey(trailerName)&&tor.MovieInfo.Details!=null)
				Signaler.Instance.TrailerImages[trailerName] = TheMovideDBapi.ImageUrl + tor.MovieInfo.Details.backdrop_path;
			else
				Console.WriteLine("Trailer already found or no movie info:"+ trailerName);
		}

		public static void StopServer(object sender, ConsoleCancelEventArgs e)
		{
			// Returns early only when a server exists and is stopped; with no server it still logs
			// the request.
			if (httpServer != null && !httpServer.IsRunning())
			{
				httpServer.Info("DLNA server is already stopped");
				return;
			}
			ILog logger = LogManager.GetLogger(typeof(Program));
			logger.Info("Shutdown requested");
			
			if (httpServer!=null)
				httpServer.Dispose();
		}

		public static void StartServer(String[] args)
		{
			if (httpServer != null && httpServer.IsRunning())
			{
				httpServer.Info("DLNA server is already running");
				return;
			}

			try
			{
				httpServer = new HttpServer(MySettings.Default.DLNAPort);
				try
				{
					// Starts with Video and ORs in each type, so all three types end up enabled.
					var mediaTypes = DlnaMediaTypes.Video;
					foreach (var type in new[] { DlnaMediaTypes.Video, DlnaMediaTypes.Image, DlnaMediaTypes.Audio })
					{
						mediaTypes |= type;
						httpServer.InfoFormat("Enabled type {0}", type);
					}

					var dirs = new[] { new DirectoryInfo(MySettings.Default.MoviesFolder) };
					httpServer.InfoFormat("Mounting FileServer for {0} ", dirs[0].ToString());

					// SetupFileServer disposes its FileServer and rethrows on failure, so the
					// catch below then disposes the HttpServer.
					dlnaFileServer=SetupFileServer(mediaTypes, dirs);
					dlnaFileServer.OnFileRequested += fs_OnFileRequested;
					httpServer.RegisterMediaServer(dlnaFileServer);

					httpServer.InfoFormat("{0} mounted", dirs[0].ToString());
					
					httpServer.Info("Server running.");
				}
				catch (Exception e)
				{
					httpServer.Error("Error running server:" + e.Message);
					httpServer.Dispose();
				}
			}
			catch (Exception e)
			{
				// Reached when constructing the HttpServer throws.
				ILog logger = LogManager.GetLogger(typeof(Program));
				logger.Fatal("Failed to run", e);
			}
		}

		static void fs_OnFileRequested(object sender, FileServer.FileEventArgs e)
		{
			Signaler.Instance.PrioritiseFile(e.filename,e.duration);
		}
		private static FileServer SetupFileServer(DlnaMediaTypes types, DirectoryInfo[] d)
		{
			var fs = new FileServer(types, d);
			// The file server receives whatever Movies holds at this point.
			fs.Movies = Movies;
			try
			{
				fs.AddView("pretty");

				fs.Load();
			}
			catch (Exception)
			{
				fs.Dispose();
				throw;
			}
			return fs;
		}

		internal static bool IsStarted()
		{
			return (httpServer != null) && httpServer.IsRunning();
		}

		public static string LocalHostPort()
		{
			// Without a server, only the host name is returned, with no port.
			if (httpServer == null)
				return "localhost";
			else
				return httpServer.LocalHostPort();
		}
	}
}
