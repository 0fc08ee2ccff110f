// Stand-in for the film services ObriLor calls: the movie database's v3 API (api.themoviedb.org), the review
// service (api.rottentomatoes.com), Trakt (api-v2launch.trakt.tv), the IMDB suggestions (sg.media-imdb.com),
// the review site's chart pages (www.metacritic.com), the torrent search (www.mediasearch.example) and the
// image hosts (image.tmdb.org, posters.reviews.example, images.trakt.example, images.example). Every answer
// is worked out from the request and the catalogue.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace WebServices
{
	public partial class WebStandIn {
		public const string TmdbImages = "http://image.tmdb.org/t/p/w780";
		public const string ReviewImages = "http://posters.reviews.example/posters";
		public const string TraktImages = "http://images.trakt.example";

		void RegisterMovieServices() {
			Register("api.themoviedb.org", MovieDatabase);
			Register("api.rottentomatoes.com", ReviewService);
			Register("api-v2launch.trakt.tv", Trakt);
			Register("sg.media-imdb.com", Suggestions);
			Register("www.metacritic.com", ReviewSite);
			Register("www.mediasearch.example", TorrentSearch);
			foreach (var host in new[] { TmdbImages, ReviewImages, TraktImages })
				Register(new Uri(host).Host, Image);
			// The program's own icons (ActionFolder's Fail.jpg).
			Register("images.example", r => r.Url.AbsolutePath.EndsWith(".jpg") ? StandInReply.Bytes(Picture(r.Url.AbsolutePath), "image/jpeg") : StandInReply.NotFound());
		}

		static StandInReply Reply(int status, object value) {
			var reply = StandInReply.Json(value);
			reply.Status = status;
			return reply;
		}

		static string Slug(string title) {
			return string.Join("-", Catalogue.Words(title));
		}

		/// <summary>The torrent's info hash: the SHA-1 of its name, in hex.</summary>
		public static string Hash(CatalogueTorrent torrent) {
			using (var sha = SHA1.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(torrent.Name)).Select(b => b.ToString("X2")));
		}

		// The movie database: paths /3/<action>, the key in api_key.
		StandInReply MovieDatabase(StandInRequest r) {
			if (string.IsNullOrEmpty(r.Query["api_key"]))
				return Reply(401, new { status_code = 7, status_message = "Invalid API key: You must be granted a valid key." });
			var path = r.Url.AbsolutePath.Trim('/').Split('/');
			var films = Catalogue.Films;
			switch (string.Join("/", path.Skip(1))) {
			case "search/movie":
				return Page(films.Where(f => Catalogue.Matches(f.Title, r.Query["query"])).OrderByDescending(f => f.Popularity));
			case "movie/upcoming":
				return Page(films.Where(f => !f.Released).OrderBy(f => f.Date));
			case "movie/now_playing":
				return Page(films.Where(f => f.Released && f.Date > DateTime.Today.AddDays(-60)).OrderByDescending(f => f.Date));
			case "movie/popular":
				return Page(films.OrderByDescending(f => f.Popularity));
			case "movie/top_rated":
				return Page(films.Where(f => f.Released).OrderByDescending(f => f.Rating));
			case "discover/movie":
				var found = films.Where(f => r.Query["primary_release_year"] == null || f.Date.Year.ToString() == r.Query["primary_release_year"])
					.Where(f => r.Query["with_genres"] == null || f.Genres.Any(g => g.ToString() == r.Query["with_genres"]));
				return Page(r.Query["sort_by"] == "vote_average.desc" ? found.OrderByDescending(f => f.Rating) : found.OrderByDescending(f => f.Popularity));
			case "genre/movie/list":
				return StandInReply.Json(new { genres = Catalogue.Genres.Select(g => new { id = g.Id, name = g.Name }) });
			}
			if (path.Length == 3 && path[1] == "movie") {
				var film = films.FirstOrDefault(f => f.Id.ToString() == path[2] || f.Imdb == path[2]);
				if (film != null)
					return StandInReply.Json(Details(film, (r.Query["append_to_response"] ?? "").Contains("trailers")));
			}
			if (path.Length == 3 && path[1] == "find" && r.Query["external_source"] == "imdb_id") {
				return StandInReply.Json(new {
					movie_results = films.Where(f => f.Imdb == path[2]).Select(Summary),
					person_results = new object[0],
					tv_results = Catalogue.Shows.Where(s => s.Imdb == path[2]).Select(s => new { id = s.Id, name = s.Title, original_name = s.Title, first_air_date = s.Year + "-01-01", overview = s.Overview, poster_path = "/poster-" + s.Id + ".jpg", backdrop_path = "/backdrop-" + s.Id + ".jpg" }),
					tv_episode_results = new object[0],
					tv_season_results = new object[0]
				});
			}
			return Reply(404, new { status_code = 34, status_message = "The resource you requested could not be found." });
		}

		/// <summary>
		/// The movie database's v3 API splits its lists into pages of 20, with page and total_pages
		/// to walk through them; here every match comes back as page 1 of 1, so total_results is
		/// just the length of the list.
		/// </summary>
		static StandInReply Page(IEnumerable<CatalogueFilm> films) {
			var results = films.Select(Summary).ToList();
			return StandInReply.Json(new { page = 1, results, total_pages = 1, total_results = results.Count });
		}

		static object Summary(CatalogueFilm f) {
			return new {
				id = f.Id, title = f.Title, original_title = f.Title, release_date = f.Release, poster_path = f.Poster,
				backdrop_path = f.Backdrop, overview = f.Overview, genre_ids = f.Genres, popularity = f.Popularity, vote_average = f.Rating, adult = false
			};
		}

		object Details(CatalogueFilm f, bool trailers) {
			var details = new Dictionary<string, object> {
				{ "id", f.Id }, { "imdb_id", f.Imdb }, { "title", f.Title }, { "original_title", f.Title }, { "adult", false },
				{ "overview", f.Overview }, { "tagline", f.Tagline }, { "release_date", f.Release }, { "homepage", "" },
				{ "poster_path", f.Poster }, { "backdrop_path", f.Backdrop },
				{ "genres", Catalogue.Genres.Where(g => f.Genres.Contains(g.Id)).Select(g => new { id = g.Id, name = g.Name }) }
			};
			if (trailers) {
				var youtube = string.IsNullOrEmpty(f.Youtube) ? new object[0] : new object[] { new { name = "Official Trailer", size = "HD", source = f.Youtube, type = "Trailer" } };
				details["trailers"] = new { quicktime = new object[0], youtube };
			}
			return details;
		}

		// The review service: /api/public/v1.0/<action>.json with apikey.
		StandInReply ReviewService(StandInRequest r) {
			const string prefix = "/api/public/v1.0/";
			var path = r.Url.AbsolutePath;
			if (string.IsNullOrEmpty(r.Query["apikey"]))
				return Reply(401, new { error = "Account Inactive" });
			if (!path.StartsWith(prefix) || !path.EndsWith(".json"))
				return Reply(404, new { error = "Resource not found" });
			var action = path.Substring(prefix.Length, path.Length - prefix.Length - 5);
			var today = DateTime.Today;
			var released = Catalogue.Films.Where(f => f.Released);
			IEnumerable<CatalogueFilm> list = null;
			switch (action) {
			case "movies":
				list = Catalogue.Films.Where(f => Catalogue.Matches(f.Title, r.Query["q"])); break;
			case "lists/movies/box_office":
				list = released.Where(f => f.Date > today.AddDays(-90)).OrderByDescending(f => f.Popularity); break;
			case "lists/movies/in_theaters":
				list = released.Where(f => f.Date > today.AddDays(-120)).OrderByDescending(f => f.Date); break;
			case "lists/movies/opening":
				list = Catalogue.Films.Where(f => f.Date > today.AddDays(-7) && f.Date <= today.AddDays(60)).OrderBy(f => f.Date); break;
			case "lists/movies/upcoming":
				list = Catalogue.Films.Where(f => !f.Released).OrderBy(f => f.Date); break;
			case "lists/dvds/top_rentals":
				list = released.Where(f => f.Date <= today.AddDays(-120)).OrderByDescending(f => f.Popularity); break;
			case "lists/dvds/current_releases":
				list = released.Where(f => f.Date <= today.AddDays(-120)).OrderByDescending(f => f.Date); break;
			case "lists/dvds/new_releases":
				list = released.Where(f => f.Date <= today.AddDays(-120) && f.Date > today.AddDays(-450)).OrderByDescending(f => f.Date); break;
			case "lists/dvds/upcoming":
				list = released.Where(f => f.Date > today.AddDays(-120)).OrderBy(f => f.Date); break;
			}
			if (list != null)
				return StandInReply.Json(new { total = list.Count(), movies = list.Select(ReviewFilm) });
			var film = Catalogue.Films.FirstOrDefault(f => "movies/" + ReviewId(f) == action);
			return film != null ? StandInReply.Json(ReviewFilm(film)) : Reply(404, new { error = "Could not find a movie with the specified id" });
		}

		public static string ReviewId(CatalogueFilm f) {
			// The review service gives out its own ids; here an id is the catalogue id plus
			// 770000, so film 12 becomes 770012 and its detail path is movies/770012.json.
			return (770000 + f.Id).ToString();
		}

		static object ReviewFilm(CatalogueFilm f) {
			var poster = ReviewImages + "/poster-" + f.Id + "_tmb.jpg";
			return new {
				id = ReviewId(f), title = f.Title, year = f.Date.Year, release_dates = new { theater = f.Release },
				posters = new { thumbnail = poster, profile = poster, detailed = poster, original = poster }
			};
		}

		// Trakt, over https: its key in the trakt-api-key header.
		StandInReply Trakt(StandInRequest r) {
			if (string.IsNullOrEmpty(r.Headers["trakt-api-key"]))
				return new StandInReply { Status = 403 };
			var path = r.Url.AbsolutePath.Trim('/').Split('/');
			var films = Catalogue.Films.Where(f => f.Released);
			switch (string.Join("/", path)) {
			case "movies/trending":
				// Trakt pages these lists, ten items unless a limit is asked for, and counts real
				// watchers; here every released film comes back at once, and watchers is the
				// film's popularity cut to an int, so 42.7 gives 42.
				return StandInReply.Json(films.OrderByDescending(f => f.Popularity).Select(f => new { watchers = (int)f.Popularity, movie = TraktMovie(f) }));
			case "movies/popular":
				return StandInReply.Json(films.OrderByDescending(f => f.Rating).Select(TraktMovie));
			case "shows/trending":
				return StandInReply.Json(Catalogue.Shows.OrderByDescending(s => s.Watchers).Select(s => new { watchers = s.Watchers, show = TraktShow(s) }));
			case "shows/popular":
				return StandInReply.Json(Catalogue.Shows.OrderByDescending(s => s.Rating).Select(TraktShow));
			case "search":
				// A show matches when each word of its title begins a word of the query, or the other way round.
				var query = r.Query["query"];
				return StandInReply.Json(Catalogue.Shows.Where(s => r.Query["type"] == "show" && (Catalogue.Matches(query, s.Title) || Catalogue.Matches(s.Title, query)))
					.Select(s => new { type = "show", score = 10.0 * Catalogue.Words(s.Title).Length / Catalogue.Words(query).Length, show = TraktShow(s) }));
			}
			if (path.Length == 6 && path[0] == "shows" && path[2] == "seasons" && path[4] == "episodes") {
				var show = Catalogue.Shows.FirstOrDefault(s => s.Trakt.ToString() == path[1] || Slug(s.Title) == path[1] || s.Imdb == path[1]);
				var episode = show == null ? null : show.Episodes.FirstOrDefault(e => e.Season.ToString() == path[3] && e.Number.ToString() == path[5]);
				if (episode != null) {
					var aired = (int)(DateTime.Parse(episode.Aired) - new DateTime(1970, 1, 1)).TotalSeconds;
					return StandInReply.Json(new {
						show = TraktShow(show),
						episode = new {
							season = episode.Season, number = episode.Number, tvdb_id = episode.Tvdb, imdb_id = episode.Imdb, title = episode.Title,
							overview = episode.Overview, url = "http://trakt.tv/shows/" + Slug(show.Title) + "/seasons/" + episode.Season + "/episodes/" + episode.Number,
							first_aired = aired, first_aired_iso = episode.Aired, first_aired_utc = aired, images = TraktPictures(episode.Tvdb)
						}
					});
				}
			}
			return StandInReply.NotFound();
		}

		static object TraktPictures(int id) {
			Func<string, object> sizes = kind => new {
				full = TraktImages + "/" + kind + "-" + id + "/original.jpg", medium = TraktImages + "/" + kind + "-" + id + "/medium.jpg",
				thumb = TraktImages + "/" + kind + "-" + id + "/thumb.jpg"
			};
			return new { fanart = sizes("fanart"), poster = sizes("poster") };
		}

		object TraktMovie(CatalogueFilm f) {
			// Trakt's ids are not the movie database's; here the trakt id is the catalogue id plus
			// 4000 (film 12 gives 4012), and the slug is the title's lower-case words joined by
			// hyphens.
			return new {
				title = f.Title, year = f.Date.Year, ids = new { trakt = f.Id + 4000, slug = Slug(f.Title), imdb = f.Imdb, tmdb = f.Id },
				tagline = f.Tagline, overview = f.Overview, released = f.Release, rating = f.Rating,
				trailer = string.IsNullOrEmpty(f.Youtube) ? null : "http://youtube.com/watch?v=" + f.Youtube,
				genres = Catalogue.Genres.Where(g => f.Genres.Contains(g.Id)).Select(g => Slug(g.Name)), images = TraktPictures(f.Id)
			};
		}

		static object TraktShow(CatalogueShow s) {
			return new {
				title = s.Title, year = s.Year, ids = new { trakt = s.Trakt, slug = Slug(s.Title), tvdb = s.Tvdb, imdb = s.Imdb, tmdb = s.Id },
				overview = s.Overview, status = s.Status, rating = s.Rating, aired_episodes = s.Episodes.Count, images = TraktPictures(s.Id)
			};
		}

		// The IMDB suggestions: /suggests/<first letter>/<text, spaces as _>.json, answered as JSONP.
		StandInReply Suggestions(StandInRequest r) {
			var path = r.Url.AbsolutePath.Split('/');
			if (path.Length != 4 || path[1] != "suggests" || !path[3].EndsWith(".json"))
				return StandInReply.NotFound();
			var query = Uri.UnescapeDataString(path[3].Substring(0, path[3].Length - 5));
			var titles = Catalogue.Films.Select(f => new { l = f.Title, id = f.Imdb, y = f.Date.Year, q = "feature" })
				.Concat(Catalogue.Shows.Select(s => new { l = s.Title, id = s.Imdb, y = s.Year, q = "TV series" }))
				.Where(t => (" " + t.l.ToLowerInvariant()).Contains(" " + query.Replace('_', ' ')));
			return StandInReply.Text("imdb$" + query + "(" + JsonConvert.SerializeObject(new { v = 1, q = query, d = titles.Take(8) }) + ")", "application/javascript");
		}

		// The review site: /browse/movies/score/<metascore|userscore>/<90day|all|year>/filtered[?year_selected=Y].
		StandInReply ReviewSite(StandInRequest r) {
			var path = r.Url.AbsolutePath.Trim('/').Split('/');
			var films = Catalogue.Films.Where(f => f.Released);
			if (path.Length == 6 && string.Join("/", path.Take(3)) == "browse/movies/score" && path[5] == "filtered" && (path[3] == "metascore" || path[3] == "userscore")) {
				if (path[4] == "90day")
					films = films.Where(f => f.Date > DateTime.Today.AddDays(-90));
				else if (path[4] == "year")
					films = films.Where(f => f.Date.Year.ToString() == r.Query["year_selected"]);
				else if (path[4] != "all")
					films = null;
			} else
				films = null;
			if (films == null)
				return new StandInReply { Status = 404, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes("<html><body><h1>Page Not Found</h1></body></html>") };
			bool meta = path[3] == "metascore";
			var html = new StringBuilder("<html><body><table class=\"clamp-list\">");
			// The site's chart pages carry far more markup; this page is a bare table with only
			// the classes clamp-list, clamp-summary-wrap, title, clamp-details and metascore_w,
			// one row per film, highest chosen score first.
			foreach (var f in films.OrderByDescending(f => meta ? f.Metascore : f.Userscore))
				html.AppendFormat(CultureInfo.InvariantCulture, "<tr><td class=\"clamp-summary-wrap\"><a href=\"/movie/{0}\" class=\"title\"><h3>{1}</h3></a>" +
					"<div class=\"clamp-details\"><span>{2:MMMM d, yyyy}</span></div><div class=\"metascore_w\">{3}</div></td></tr>",
					Slug(f.Title), WebUtility.HtmlEncode(f.Title), f.Date, meta ? f.Metascore : f.Userscore);
			return StandInReply.Text(html + "</table></body></html>", "text/html; charset=utf-8");
		}

		// The torrent search: /api/torrent/search?id=<words>&top=N, best seeded first.
		StandInReply TorrentSearch(StandInRequest r) {
			if (r.Url.AbsolutePath.TrimEnd('/') != "/api/torrent/search")
				return StandInReply.NotFound();
			int top;
			if (!int.TryParse(r.Query["top"], out top))
				top = 20;
			var found = Catalogue.Torrents.Where(t => Catalogue.Matches(t.Name, r.Query["id"])).OrderByDescending(t => t.Seeders).Take(top);
			return StandInReply.Json(found.Select(t => new {
				id = 3000 + Catalogue.Torrents.IndexOf(t), name = t.Name, category = "Video > Movies",
				magnet = "magnet:?xt=urn:btih:" + Hash(t) + "&dn=" + Uri.EscapeDataString(t.Name) + "&tr=udp%3A%2F%2Ftracker.example%3A80",
				uploaded = Catalogue.Film(t.Film).Release, size = t.Size, seeders = t.Seeders, leechers = t.Leechers, trusted = t.Seeders >= 100,
				image = TmdbImages + Catalogue.Film(t.Film).Poster, rating = Catalogue.Film(t.Film).Rating.ToString(CultureInfo.InvariantCulture), quality = t.Quality
			}));
		}

		// The image hosts: any path naming poster-, backdrop- or fanart-<id> of a film, show or episode in the catalogue.
		StandInReply Image(StandInRequest r) {
			var match = Regex.Match(r.Url.AbsolutePath, @"(poster|backdrop|fanart)-(\d+)");
			int id = match.Success ? int.Parse(match.Groups[2].Value) : 0;
			if (Catalogue.Film(id) == null && !Catalogue.Shows.Any(s => s.Id == id || s.Episodes.Any(e => e.Tvdb == id)))
				return StandInReply.NotFound();
			// The real hosts serve real artwork; here any path that names a known film, show or
			// episode id gets a generated picture of the same size, whatever size or kind the path
			// asks for.
			return StandInReply.Bytes(Picture(r.Url.AbsolutePath), "image/jpeg");
		}

		/// <summary>A small JPEG whose colour follows from the path, so each image differs.</summary>
		public static byte[] Picture(string path) {
			// The seed hashes the path with unchecked int arithmetic, so it can wrap and turn
			// negative, but the masks still keep each channel between 0 and 255. For "ab",
			// 17·31+97=624 and 624·31+98=19442, which gives red 242, green 75 and blue 0.
			int seed = path.Aggregate(17, (h, c) => h * 31 + c);
			using (var bitmap = new Bitmap(40, 60))
			using (var graphics = Graphics.FromImage(bitmap))
			using (var stream = new MemoryStream()) {
				graphics.Clear(Color.FromArgb(seed & 0xFF, (seed >> 8) & 0xFF, (seed >> 16) & 0xFF));
				bitmap.Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}
	}
}
