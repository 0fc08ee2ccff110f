/*
 * Looks up IMDb data in two ways: title suggestions for a typed query, and lists of titles scraped
 * from IMDb chart, search or genre pages. GetIMDBByListName chooses a page URL by matching the
 * list name against SourceManager's typesIMDB entries and falls back to a genre page. Both
 * scrapers collect distinct "tt" title ids in page order and hand them to QueryByIds. QueryByIds
 * resolves each id through TheMovideDBapi, reports progress to the main window, can drop future
 * releases, and trims the result to MagnetsToLoad. Callers reach the class through the lazily
 * created Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using Newtonsoft.Json;
using RestSharp;
using System.Net;
using ObriLor.Settings;
using OpenSubtitlesDotNET;
using System.Windows;

namespace ObriLor.Helpers
{
    class IMDBapi
    {
        private static IMDBapi instance;
        private static Action<IRestResponse> fc;

        public static IMDBapi Instance
        {
            get
            {
                // The first access creates the object, and every later access returns that same
                // object.
                return instance ?? (instance = new IMDBapi());
            }
        }

        public class IMDBquery
        {
            public int v { get; set; }
            public string q { get; set; }
            public List<IMDBresp> d { get; set; }
        }

        public class IMDBresp
        {
            public int y { get; set; }
            public string l { get; set; }
            public string q { get; set; }
            public string id { get; set; }
            public string s { get; set; }
            public List<object> i { get; set; }
        }

        /// <summary>
        /// The constructor is private, so Instance is the only way to obtain an object.
        /// </summary>
        IMDBapi()
        {
        }

        /// <summary>
        /// Returns null when the HTTP status is anything other than OK.
        /// </summary>
        public List<IMDBresp> GetIMDBautocomplete(string substring)
        {
            var client = new RestClient("http://sg.media-imdb.com");
            client.AddDefaultHeader("Accept", "*/*");
            client.AddDefaultHeader("Referer", "http://www.imdb.com/title/tt2357547/episodes?season=1&ref_=tt_eps_sn_1");
            client.AddDefaultHeader("Accept-Encoding", "gzip, deflate, sdch");
            client.AddDefaultHeader("Accept-Language", "en-US,en;q=0.8");
            client.UserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/47.0.2526.106 Safari/537.36";

            // The path is built from the first letter and the lower-cased query with spaces turned
            // into underscores, so "Star Wars" requests /suggests/s/star_wars.json.
            var request = new RestRequest("/suggests/" + substring.Substring(0, 1).ToLower() + "/" + substring.Replace(" ", "_").ToLower() + ".json");
            // The content type is forced to JSON so RestSharp deserializes the body whatever type
            // the server declares.
            request.OnBeforeDeserialization = resp =>
            {
                resp.ContentType = "application/json";
            };

            IRestResponse<IMDBquery> response = client.Execute<IMDBquery>(request);
            if (response.StatusCode != HttpStatusCode.OK)
                return null;

            // The body arrives wrapped as imdb$star_wars({...}). Removing that prefix and turning
            // "})" into "}" leaves bare JSON for Json.NET to parse.
            string start = "imdb$" + substring.Replace(" ", "_").ToLower() + "(";
            string json = response.Content.Replace(start, "");
            json = json.Replace("})", "}");

            IMDBquery res = JsonConvert.DeserializeObject<IMDBquery>(json);
            return res.d;
        }

        public class Poster
        {
            public Image image { get; set; }
        }

        public class Genre
        {
            public string type { get; set; }
            public string url { get; set; }
            public string name { get; set; }
            public int id { get; set; }
        }

        public class Image
        {
            public string type { get; set; }
            public string size { get; set; }
            public int height { get; set; }
            public int width { get; set; }
            public string url { get; set; }
            public string id { get; set; }
        }

        /// <summary>
        /// The name is compared with typesIMDB entries 0 to 4 in that order. Any other name is used
        /// as a genre path segment.
        /// </summary>
        public List<TheMovieDbInfo> GetIMDBByListName(string listName)
        {
            if (listName == SourceManager.Instance.typesIMDB[0])
                return GetIMDBList("http://www.imdb.com/chart/moviemeter");
            else if (listName == SourceManager.Instance.typesIMDB[1])
                return GetIMDBList("http://www.imdb.com/chart/top");
            else if (listName == SourceManager.Instance.typesIMDB[2])
                return GetIMDBList("http://www.imdb.com/chart/tvmeter");
            else if (listName == SourceManager.Instance.typesIMDB[3])
                return GetIMDBList("http://www.imdb.com/chart/toptv");
            else if (listName == SourceManager.Instance.typesIMDB[4])
                return GetIMDBList("http://www.imdb.com/search/title?count=100&groups=oscar_best_picture_winners&sort=year,desc");

            return GetIMDBbyGenre(listName);
        }

        List<TheMovieDbInfo> GetIMDBList(string listUrl)
        {
            List<string> ids = new List<string>();
            try
            {
                var web = new HtmlWeb();
                var document = web.Load(listUrl);

                // This union matches links in either a results table layout or a lister div
                // layout.
                var favLinks = document.DocumentNode.SelectNodes("//table[@class='results']//a[@href] | //div[@class='lister']//a[@href]");

                foreach (var node in favLinks)
                {
                    var att = node.Attributes["href"];
                    if (att.Value.StartsWith("/title/tt"))
                    {
                        // An href such as /title/tt123/?ref_=x splits into "", "title", "tt123",
                        // ..., so element 2 is the id.
                        string movieID = att.Value.Split('/').ElementAt(2);
                        // Duplicate links are skipped, and each id keeps the position of its first
                        // appearance.
                        if (!ids.Contains(movieID))
                            ids.Add(movieID);
                    };
                }
            }
            catch (Exception e)
            {
            }

            // If loading or parsing throws, the ids gathered before the exception are still
            // queried.
            return QueryByIds(ids);
        }

        static List<TheMovieDbInfo> QueryByIds(List<string> ids)
        {
            List<TheMovieDbInfo> results = new List<TheMovieDbInfo>();
            // Up to twice MagnetsToLoad ids are looked up, leaving room for removed future
            // releases. With MagnetsToLoad 10, at most 20 lookups run.
            foreach (var id in ids.GetRange(0, Math.Min(ids.Count, MySettings.Default.MagnetsToLoad * 2)).ToList())
            {
                // BeginInvoke queues the status text on the UI thread and does not wait for it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { (Application.Current.MainWindow as MainWindow).UpdateBusyPlayListText("Getting: " + id); }));
                results.Add(TheMovideDBapi.Instance.QueryByIMDB(id));
            }
            if (MySettings.Default.HideFutureReleases)
            {
                // The loop runs over a copy, so films can be removed from results while it
                // iterates.
                foreach (var film in results.ToList())
                    if (!String.IsNullOrEmpty(film.release_date))
                        if (Convert.ToDateTime(film.release_date) > DateTime.Today)
                            results.Remove(film);
            }
            // With 20 results and MagnetsToLoad 10, only the first 10 are returned.
            return results.GetRange(0, Math.Min(results.Count, MySettings.Default.MagnetsToLoad));
        }

        List<TheMovieDbInfo> GetIMDBbyGenre(string genre) 
        {
            List<string> ids = new List<string>();
            try
            {
                var web = new HtmlWeb();
                var document = web.Load("http://www.imdb.com/genre/" + genre);

                // Title links are taken from anywhere under the main div of the genre page.
                var favLinks = document.DocumentNode.SelectNodes("//div[@id='main']//a[@href]");

                foreach (var node in favLinks)
                {
                    var att = node.Attributes["href"];
                    if (att.Value.StartsWith("/title/tt"))
                    {
                        string movieID = att.Value.Split('/').ElementAt(2);
                        if (!ids.Contains(movieID))
                            ids.Add(movieID);
                    };
                }
            }
            catch (Exception e)
            {
            }

            return QueryByIds(ids);
            
        }
    }
}
