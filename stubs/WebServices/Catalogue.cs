// Stand-in data for the web services ObriLor calls: the catalogue (catalogue.json) the stand-in answers from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace WebServices
{
	public partial class Catalogue {
		public List<CatalogueGenre> Genres = new List<CatalogueGenre>();
		public List<CatalogueFilm> Films = new List<CatalogueFilm>();
		public List<CatalogueShow> Shows = new List<CatalogueShow>();
		public List<CatalogueTorrent> Torrents = new List<CatalogueTorrent>();

		/// <summary>Reads the file; a release "+N" or "-N" becomes the date N days from today.</summary>
		public static Catalogue Load(string path) {
			var catalogue = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(path));
			foreach (var film in catalogue.Films) {
				if (film.Release.StartsWith("+") || film.Release.StartsWith("-"))
					film.Release = DateTime.Today.AddDays(int.Parse(film.Release)).ToString("yyyy-MM-dd");
			}
			return catalogue;
		}

		public CatalogueFilm Film(int id) {
			return Films.FirstOrDefault(f => f.Id == id);
		}

		/// <summary>Lower-case words of a text, split on anything that is not a letter or digit.</summary>
		public static string[] Words(string text) {
			return new string((text ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
				.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>True when every word of the query begins a word of the text ("q orb" matches "Quiet Orbit").</summary>
		public static bool Matches(string text, string query) {
			var words = Words(query);
			var textWords = Words(text);
			return words.Length > 0 && words.All(w => textWords.Any(t => t.StartsWith(w, StringComparison.Ordinal)));
		}
	}

	public class CatalogueGenre {
		public int Id;
		public string Name;
	}

	public class CatalogueFilm {
		public int Id;
		public string Imdb, Title, Release, Youtube, Tagline, Overview;
		public List<int> Genres = new List<int>();
		public double Rating, Popularity, Userscore;
		public int Metascore;

		public DateTime Date { get { return DateTime.Parse(Release); } }
		public bool Released { get { return Date <= DateTime.Today; } }
		public string Poster { get { return "/poster-" + Id + ".jpg"; } }
		public string Backdrop { get { return "/backdrop-" + Id + ".jpg"; } }
	}

	public class CatalogueShow {
		public int Id, Trakt, Tvdb, Year, Watchers;
		public string Imdb, Title, Status, Overview;
		public double Rating;
		public List<CatalogueEpisode> Episodes = new List<CatalogueEpisode>();
	}

	public class CatalogueEpisode {
		public int Season, Number, Tvdb;
		public string Imdb, Title, Aired, Overview;
	}

	public class CatalogueTorrent {
		public int Film, Seeders, Leechers;
		public string Name, Size, Quality;
	}
}
