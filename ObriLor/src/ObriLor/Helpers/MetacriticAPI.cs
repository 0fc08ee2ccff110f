using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using ObriLor.Helpers;
using ObriLor.Settings;

namespace MediaWebAPIs
{
    /// <summary>
    /// Singleton reader of the review site's film charts. Each title on a chart is looked up in
    /// the movie database, so the lists come back as TheMovieDbInfo with their details.
    /// </summary>
    public class MetacriticAPI
    {
        private static MetacriticAPI instance;
        public static MetacriticAPI Instance
        {
            get
            {
                if (instance == null)
                    instance = new MetacriticAPI();
                return instance;
            }
        }

        private string baseUrl = "http://www.metacritic.com/browse/movies/score/";
        private MetacriticAPI() { }

        public List<TheMovieDbInfo> GetMoviesMetascoreLast90Days()
        {
            return GetChart("metascore/90day/filtered");
        }

        public List<TheMovieDbInfo> GetMoviesMetascoreAllTimes()
        {
            return GetChart("metascore/all/filtered");
        }

        public List<TheMovieDbInfo> GetMoviesUserscoreLast90Days()
        {
            return GetChart("userscore/90day/filtered");
        }

        public List<TheMovieDbInfo> GetMoviesUserscoreAllTimes()
        {
            return GetChart("userscore/all/filtered");
        }

        public List<TheMovieDbInfo> GetMoviesMetascoreByYear(int year)
        {
            return GetChart("metascore/year/filtered?year_selected=" + year);
        }

        /// <summary>
        /// Chart order is kept. A title the movie database does not hold under the same name is
        /// skipped, and so is an unreleased one when HideFutureReleases is set (QueryMovies drops
        /// it). At most MagnetsToLoad films are looked up and returned; a page that cannot be read
        /// gives an empty list.
        /// </summary>
        private List<TheMovieDbInfo> GetChart(string chart)
        {
            List<TheMovieDbInfo> results = new List<TheMovieDbInfo>();
            HtmlDocument document;
            try
            {
                document = new HtmlWeb().Load(baseUrl + chart);
            }
            catch (WebException)
            {
                return results;
            }

            var titles = document.DocumentNode.SelectNodes("//td[@class='clamp-summary-wrap']//a[@class='title']/h3");
            if (titles == null)
                return results;

            foreach (var node in titles)
            {
                if (results.Count >= MySettings.Default.MagnetsToLoad)
                    break;
                string title = HtmlEntity.DeEntitize(node.InnerText).Trim();
                var movie = TheMovideDBapi.Instance.QueryMovies(title).FirstOrDefault(m => string.Equals(m.title, title, StringComparison.OrdinalIgnoreCase));
                if (movie != null)
                    results.Add(movie);
            }
            return results;
        }
    }
}
