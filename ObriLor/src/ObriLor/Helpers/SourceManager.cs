/*
 * Keeps the category lists that each listing source offers and puts movies into the download queue
 * as magnet links. A movie can arrive as a title, a bare info hash or a full magnet link. A title
 * is first resolved to a magnet through a search API, then handled the same way as a magnet link.
 * Before anything is added, the hash is checked against the shared movie list so the same torrent
 * is not queued twice. Every entry point returns a success flag and a message for the caller to
 * show.
 */
namespace ObriLor.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using RestSharp;
    using System.Web;

    using ObriLor.Torrents;


    public class SourceManager
    {
        private static SourceManager instance;

        /// <summary>
        /// The single instance is created on first access, and its constructor then fills in the
        /// year and genre entries.
        /// </summary>
        public static SourceManager Instance { get { return (instance == null) ? instance = new SourceManager() : instance; } }

        private DralaFen.SimpleDlna.Utilities.Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();

        /// <summary>
        /// Not offered on its own: the constructor appends these to the end of typesTmDb.
        /// </summary>
        public List<string> genres = new List<string>() { "Action", "Adventure", "Animation", "Comedy", "Crime", "Disaster", "Documentary", "Drama", "Eastern", "Erotic", "Family", "Fan Film", "Fantasy", "Film Noir", "Foreign", "History", "Holiday", "Horror", "Indie", "Music", "Musical", "Mystery", "Neo-noir", "Road Movie", "Romance", "Science Fiction", "Short", "Sport", "Sporting Event", "Sports Film", "Suspense", "TV movie", "Thriller", "War", "Western" };

        public List<string> typesRT = new List<string>()
        {
            "Top Rentals DVDs", "Current Release DVDs", "New Release DVDs",
            "Upcoming DVDs", "Box Office Movies", "In Theatres Movies",
            "Opening Movies", "Upcoming Movies"
        };

        public List<string> typesTmDb = new List<string>()
        {
            "Upcoming Movies", "Now Playing Movies", "Popular Movies", "Top Rated Movies"
        };

        public List<string> typesTrakt = new List<string>()
        {
            "Trending Movies", "Trending Shows", "Popular Movies", "Popular Shows"
        };

        public List<string> typesNYTimes = new List<string>()
        {
            "Latest DVD Picks"
        };

        public List<string> typesMetacritic = new List<string>()
        {
            "Meta critic last 90 days", "Meta critic all time", "Meta users last 90 days", "Meta users all time"
        };

        public List<string> typesMovielens = new List<string>()
        {
            "Top Picks For You", "Top Picks 2000's", "Top Picks 2010's", "Your Ratings", "Newest Additions", "Most Often Rated", "Random Movies", "New DVDs", "Action", "Adventure", "Animation", "Children", "Comedy", "Crime", "Documentary", "Drama", "Fantasy", "Film-Noir", "Horror", "IMAX", "Musical", "Mystery", "Romance", "Sci-Fi", "Thriller", "War", "Western"
        };

        public List<string> typesIMDB = new List<string>() { "Most Popular Movies", "Top Rated Movies", "Most Popular Tv", "Top Rated TV", "Oscar Winners", "Action", "Adventure", "Animation", "Biography", "Comedy", "Crime", "Documentary", "Drama", "Family", "Fantasy", "Film-Noir", "Game-Show", "History", "Horror", "Music", "Musical", "Mystery", "News", "Reality-TV", "Romance", "Sci-Fi", "Sport", "Talk-Show", "Thriller", "War", "Western" };

        private SourceManager()
        {

            // For a current year Y this adds "Top Rated Y" and "Most Popular Y" for Y, Y-1 and
            // Y-2, so six TmDb entries, plus three Metacritic entries. They follow the four fixed
            // TmDb entries.
            for (int i = 0; i < 3; i++)
            {
                typesTmDb.Add("Top Rated " + (DateTime.Today.Year - i));
                typesTmDb.Add("Most Popular " + (DateTime.Today.Year - i));
                typesMetacritic.Add("Meta critics " + (DateTime.Today.Year - i));
            }

            // Genres are added after the year entries, so the TmDb list reads: fixed types, then
            // years, then genres.
            foreach (var item in genres)
            {
                typesTmDb.Add(item);
            }
        }

        /// <summary>
        /// On a miss, magnet is set to an empty string and the result is (false, message). On a
        /// hit, the result comes from HandleMovieMagnet, which is given the name returned by the
        /// search rather than the title that was asked for.
        /// </summary>
        public KeyValuePair<bool, string> HandleMovieTitle(string title, out string magnet)
        {
            logger.Info("Searching magnet:" + title);

            var search = ThePirateBayAPI.Instance.SearchSingleMovie(title);

            if (search == null)
            {
                logger.Warn("Movie could not be found: " + title);
                magnet = string.Empty;
                return new KeyValuePair<bool, string>(false, "Movie could not be found: " + title);
            }

            magnet = search.magnet;

            return HandleMovieMagnet(search.magnet, search.name);
        }

        public KeyValuePair<bool, string> HandleMovieHash(string hash, string name)
        {
            BindingList<TorrentStatus> list = TorrentDLNA.Server.Program.Movies;

            // A duplicate is an entry whose InfoHash equals hash under plain string equality, so
            // the same hash in a different letter case counts as new.
            if (list.FirstOrDefault(n => n.InfoHash == hash) == null)
            {
                logger.Info("Adding magnet for:" + name);

                // {0} takes the info hash and {1} the URL-encoded display name; the tracker
                // URLs are already percent-encoded so string.Format leaves them intact.
                string ml = "magnet:?xt=urn:btih:{0}&dn={1}&tr=udp%3A%2F%2Ftracker.openbittorrent.com%3A80&tr=udp%3A%2F%2Ftracker.publicbt.com%3A80&tr=udp%3A%2F%2Ftracker.istole.it%3A6969&tr=udp%3A%2F%2Ftracker.ccc.de%3A80";

                // The name is URL-encoded so that spaces or '&' in it cannot break the query
                // string.
                string formatted = string.Format(ml, hash, HttpUtility.UrlEncode(name));

                ObriLor.LibTorrent.Instance.AddMagnetLink(formatted);

                return new KeyValuePair<bool, string>(true, "Added movie to queue: " + name);
            }

            logger.Info("Already loaded: " + name);
            return new KeyValuePair<bool, string>(false, "Movie already in queue: " + name);
        }

        public KeyValuePair<bool, string> HandleMovieMagnet(string magnet, string name)
        {
            string hash = string.Empty;

            // The whole link is parsed as a query string, so the first key is the literal
            // "magnet:?xt". For example, "magnet:?xt=urn:btih:abc&dn=x" gives the value
            // "urn:btih:abc".
            NameValueCollection queryString = HttpUtility.ParseQueryString(magnet);

            if (queryString["magnet:?xt"] != null)
            {
                // Splitting "urn:btih:abc" on ':' gives three parts, and the third, "abc", is the
                // hash. With fewer parts the hash stays empty.
                if (queryString["magnet:?xt"].Split(':').Length >= 3)
                {
                    hash = queryString["magnet:?xt"].Split(':')[2];
                }
            }


            BindingList<TorrentStatus> list = TorrentDLNA.Server.Program.Movies;

            // This uses the same duplicate rule as HandleMovieHash, but the link is passed on
            // unchanged instead of being rebuilt.
            if (list.FirstOrDefault(n => n.InfoHash == hash) == null)
            {
                logger.Info("Adding magnet for:" + name);

                ObriLor.LibTorrent.Instance.AddMagnetLink(magnet);

                return new KeyValuePair<bool, string>(true, "Added movie to queue: " + name);
            }

            logger.Info("Already loaded: " + name);
            return new KeyValuePair<bool, string>(false, "Movie already in queue: " + name);
        }
    }
}
