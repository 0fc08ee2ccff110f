/*
 * Wraps the Trakt v2 REST API for the rest of the program. One shared TraktApi owns one RestClient
 * with basic authentication, and every request is built by GetRequest, which adds the API key and
 * version headers and by default asks for full records with images. The nested classes are plain
 * shapes that RestSharp fills from the JSON replies. Trending endpoints answer with wrapper
 * objects (RootObjectMovie, RootObjectShow) that are unwrapped, while popular and search replies
 * are read directly. Every list is cut to Settings.MySettings.Default.MagnetsToLoad items, and a
 * non-OK status or missing data gives an empty list or null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ObriLor.Helpers
{
    class TraktApi
    {
        /// <summary>
        /// All requests share this client, so the authenticator set in the constructor applies to
        /// each of them, and the paths built in GetRequest are relative to its base address.
        /// </summary>
        private RestClient client = new RestClient("https://api-v2launch.trakt.tv");
        /// <summary>
        /// Created lazily by Instance; the constructor is private, so Instance is the only way to
        /// get a TraktApi.
        /// </summary>
        private static TraktApi instance = null;

        public class Fanart
        {
            public string full { get; set; }
            public string medium { get; set; }
            public string thumb { get; set; }
        }

        public class Poster
        {
            public string full { get; set; }
            public string medium { get; set; }
            public string thumb { get; set; }
        }

        public class Logo
        {
            public string full { get; set; }
        }

        public class Clearart
        {
            public string full { get; set; }
        }

        public class Banner
        {
            public string full { get; set; }
        }

        public class Thumb
        {
            public string full { get; set; }
        }

        /// <summary>
        /// Image URL sets attached to movies, shows and episodes; each part stays null when the
        /// JSON has no matching field.
        /// </summary>
        public class Images
        {
            public Fanart fanart { get; set; }
            public Poster poster { get; set; }
            public Logo logo { get; set; }
            public Clearart clearart { get; set; }
            public Banner banner { get; set; }
            public Thumb thumb { get; set; }
        }

        /// <summary>
        /// Property names are lower-case with underscores so they match the JSON field names
        /// without attributes; released and updated_at stay strings, so callers parse dates
        /// themselves.
        /// </summary>
        public class TraktMovie
        {
            public string title { get; set; }
            public int year { get; set; }
            public Ids ids { get; set; }
            public string tagline { get; set; }
            public string overview { get; set; }
            public string released { get; set; }
            public int runtime { get; set; }
            public string trailer { get; set; }
            public string homepage { get; set; }
            public double rating { get; set; }
            public int votes { get; set; }
            public string updated_at { get; set; }
            public string language { get; set; }
            public List<string> genres { get; set; }
            public string certification { get; set; }
            public Images images { get; set; }
        }

        /// <summary>
        /// Shape of one trending entry: the movie is nested under movie next to a watcher count,
        /// which GetMovies drops when it unwraps the entry.
        /// </summary>
        public class RootObjectMovie
        {
            public int watchers { get; set; }
            public TraktMovie movie { get; set; }
        }

        public class Airs
        {
            public string day { get; set; }
            public string time { get; set; }
            public string timezone { get; set; }
        }

        public class TraktShow
        {
            public string title { get; set; }
            public int year { get; set; }
            public Ids ids { get; set; }
            public string overview { get; set; }
            public string first_aired { get; set; }
            public Airs airs { get; set; }
            public int runtime { get; set; }
            public string certification { get; set; }
            public string network { get; set; }
            public string country { get; set; }
            public string trailer { get; set; }
            public string homepage { get; set; }
            public string status { get; set; }
            public double rating { get; set; }
            public int votes { get; set; }
            public string updated_at { get; set; }
            public string language { get; set; }
            public List<string> available_translations { get; set; }
            public List<string> genres { get; set; }
            public int aired_episodes { get; set; }
            public Images images { get; set; }
        }

        public class RootObjectShow
        {
            public int watchers { get; set; }
            public TraktShow show { get; set; }
        }


        
        public class Episode
        {
            public int season { get; set; }
            public int number { get; set; }
            public int tvdb_id { get; set; }
            public string imdb_id { get; set; }
            public string title { get; set; }
            public string overview { get; set; }
            public string url { get; set; }
            public int first_aired { get; set; }
            public string first_aired_iso { get; set; }
            public int first_aired_utc { get; set; }
            public Images images { get; set; }
            public bool watched { get; set; }
            public int plays { get; set; }
            public string rating { get; set; }
            public int rating_advanced { get; set; }
            public bool in_watchlist { get; set; }
            public bool in_collection { get; set; }
        }

        public class TraktEpisode
        {
            public TraktShow show { get; set; }
            public Episode episode { get; set; }
        }

    
        /// <summary>
        /// External identifiers shared by movies, shows and search hits; tvrage is the only
        /// nullable id, so it can tell an absent value from zero, while the other numeric ids read
        /// 0 when missing.
        /// </summary>
        public class Ids
        {
            public int trakt { get; set; }
            public string slug { get; set; }
            public int tvdb { get; set; }
            public string imdb { get; set; }
            public int tmdb { get; set; }
            public int? tvrage { get; set; }
        }

        public class Show
        {
            public string title { get; set; }
            public string overview { get; set; }
            public int year { get; set; }
            public string status { get; set; }
            public Images images { get; set; }
            public Ids ids { get; set; }
        }

        /// <summary>
        /// One search hit from GetShowByFilename: type and score describe the match, and show holds
        /// the lighter Show shape rather than TraktShow.
        /// </summary>
        public class TraktSeason
        {
            public string type { get; set; }
            public double score { get; set; }
            public Show show { get; set; }
        }

        /// <summary>
        /// Creates the single instance on first read; later reads return the same object and
        /// therefore the same client.
        /// </summary>
        public static TraktApi Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TraktApi();
                }

                return instance;
            }
        }

        private TraktApi()
        {
            client.Authenticator = new HttpBasicAuthenticator("YOUR_USERNAME", "YOUR_PASSWORD");
        }



        /// <summary>
        /// Searches shows matching filename and returns at most MagnetsToLoad hits; the filename is
        /// escaped so spaces and reserved characters survive in the query string, e.g. "My Show"
        /// becomes "My%20Show".
        /// </summary>
        public List<TraktSeason> GetShowByFilename(string filename)
        {
            // removeSuffix is true because this path already carries its own query string, so
            // GetRequest adds no ?extended part after it.
            var request = GetRequest("/search?query=" + Uri.EscapeDataString(filename)+"&type=show", true);

            var response = client.Execute<List<TraktSeason>>(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Data != null)
            {               
                // Math.Min keeps GetRange in bounds: with MagnetsToLoad at 10, 25 hits give the
                // first 10 and 4 hits give all 4.
                return response.Data.GetRange(0, Math.Min(response.Data.Count, Settings.MySettings.Default.MagnetsToLoad));
            }

            return new List<TraktSeason>();
        }

        /// <summary>
        /// Fetches one episode by Trakt show id, season and episode number, e.g. 1390, 2, 5 builds
        /// /shows/1390/seasons/2/episodes/5 plus the extended suffix; returns null unless the reply
        /// is OK and deserialized.
        /// </summary>
        public TraktEpisode GetEpisodeBySeries(int traktId, int season, int episode)
        {
            var request = GetRequest("/shows/" + traktId + "/seasons/" + season + "/episodes/" + episode, false);

            var response = client.Execute<TraktEpisode>(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Data != null)
            {
                return response.Data;
            }

            return null;
        }



        /// <summary>
        /// Shared by the movie list calls: a trailing slash is added before the extended query, so
        /// "movies/trending" becomes "movies/trending/?extended=full,images". listResult picks how
        /// the JSON array is read: true for bare movie objects, false for wrapper objects whose
        /// movie field is taken.
        /// </summary>
        private List<TraktMovie> GetMovies(string action, bool listResult = false)
        {
            var request = GetRequest(action + "/", false);
            IRestResponse<List<TraktMovie>> response;
            if (listResult)
            {
                response = client.Execute<List<TraktMovie>>(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Data != null)
                {
                    return response.Data.GetRange(0, Math.Min(response.Data.Count, Settings.MySettings.Default.MagnetsToLoad));
                }

                return new List<TraktMovie>();
            }
            else
            {
                var responseProper = client.Execute<List<RootObjectMovie>>(request);
                if (responseProper.StatusCode == System.Net.HttpStatusCode.OK && responseProper.Data != null)
                {
                    // Each wrapper is reduced to its movie before trimming; Select keeps the item
                    // count, so Data.Count is still the right bound for GetRange.
                    return responseProper.Data.Select(s => s.movie).ToList().GetRange(0, Math.Min(responseProper.Data.Count, Settings.MySettings.Default.MagnetsToLoad));
                }

                return new List<TraktMovie>();
            }
        }

        /// <summary>
        /// Same as GetMovies for shows, with RootObjectShow as the wrapper when listResult is
        /// false.
        /// </summary>
        private List<TraktShow> GetShows(string action, bool listResult = false)
        {
            var request = GetRequest(action + "/", false);
            IRestResponse<List<TraktShow>> response;
            if (listResult)
            {
                response = client.Execute<List<TraktShow>>(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Data != null)
                {
                    return response.Data.GetRange(0, Math.Min(response.Data.Count, Settings.MySettings.Default.MagnetsToLoad));
                }

                return new List<TraktShow>();
            }
            else
            {
                var responseProper = client.Execute<List<RootObjectShow>>(request);
                if (responseProper.StatusCode == System.Net.HttpStatusCode.OK && responseProper.Data != null)
                {
                    return responseProper.Data.Select(s => s.show).ToList().GetRange(0, Math.Min(responseProper.Data.Count, Settings.MySettings.Default.MagnetsToLoad));
                }

                return new List<TraktShow>();
            }
        }

        /// <summary>
        /// Trending replies are wrapper objects, so the default listResult of false is used.
        /// </summary>
        public List<TraktMovie> GetTrendingMovies()
        {
            return GetMovies("movies/trending");
        }

        public List<TraktShow> GetTrendingShows()
        {
            return GetShows("shows/trending");
        }

        /// <summary>
        /// Popular replies are bare movie objects, hence listResult is true.
        /// </summary>
        public List<TraktMovie> GetPopularMovies()
        {
            return GetMovies("movies/popular", true);
        }

        public List<TraktShow> GetPopularShows()
        {
            return GetShows("shows/popular", true);
        }

        /// <summary>
        /// Builds every request: with removeSuffix false it appends ?extended=full,images to ask
        /// for full records with image URLs, and the two headers send the API key and select API
        /// version 2.
        /// </summary>
        private RestRequest GetRequest(string action, bool removeSuffix = false)
        {
            var request = new RestRequest(action + (removeSuffix ? "" : "?extended=full,images"));
            request.AddHeader("trakt-api-key", "YOUR_TRAKT_API_KEY");
            request.AddHeader("trakt-api-version", "2");
            // Forces the response content type to JSON before deserialization, so RestSharp uses
            // its JSON deserializer even when the server labels the body differently.
            request.OnBeforeDeserialization = (resp) => { resp.ContentType = "application/json"; };
            return request;
        
        }        
    }
}
