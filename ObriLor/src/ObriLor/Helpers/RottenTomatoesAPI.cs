/*
 * Wraps a public movie web API behind one lazily created shared instance. Each public method
 * builds a request through GetRequest, sends it on the one shared RestClient and reads the JSON
 * reply into RottenTomatoesResult or Movie. List results then get their larger poster URLs derived
 * from the thumbnail, lose entries with future theater dates when the HideFutureReleases setting
 * is on, and are capped at 20. A failed list call yields an empty list, while a failed lookup by
 * id yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using System.Net;
using ObriLor.Settings;

namespace ObriLor.Helpers
{
    public class RottenTomatoesAPI
    {
        /// <summary>
        /// Created on first read of Instance and then returned on every later read, so all callers
        /// share one client.
        /// </summary>
        private static RottenTomatoesAPI instance;
        /// <summary>
        /// Inserted right after the '?' of every request URL and ends in '&amp;' so that further
        /// parameters can follow.
        /// </summary>
        private static string key = "apikey=YOUR_API_KEY&";
        public static RottenTomatoesAPI Instance
        {
            get
            {
                if (instance == null)
                    instance = new RottenTomatoesAPI();
                return instance;
            }
        }

        /// <summary>
        /// Every request path below is relative to this base address.
        /// </summary>
        private RestClient client = new RestClient("http://api.rottentomatoes.com");
        private RottenTomatoesAPI() { }

        /// <summary>
        /// Builds the full relative URL as the versioned API path, the action, ".json?", the key
        /// and then the query. For example, action "movies" with query "&amp;q=x" gives
        /// "/api/public/v1.0/movies.json?" + key + "&amp;q=x".
        /// </summary>
        private RestRequest GetRequest(string action, string query = "")
        {
            var request = new RestRequest("/api/public/v1.0/" + action + ".json?" + key + query);
            // Forces the reply to be treated as JSON whatever content type the server reports, so
            // RestSharp picks its JSON deserializer for the typed Execute calls.
            request.OnBeforeDeserialization = (resp) =>
            {
                resp.ContentType = "application/json";
            };
            return request;
        }

        /// <summary>
        /// Changes the movie objects in place and returns nothing, so callers go on using the same
        /// list.
        /// </summary>
        private void ReplacePostersUrl(List<Movie> movies)
        {
            foreach (var movie in movies)
            {
                // Derives the other sizes from the thumbnail name by swapping its "_tmb" marker.
                // For example, "x_tmb.jpg" becomes "x_det.jpg", "x_pro.jpg" and "x_ori.jpg". If
                // the marker is absent, all three equal the thumbnail URL.
                movie.posters.detailed = movie.posters.thumbnail.Replace("_tmb", "_det");
                movie.posters.profile = movie.posters.thumbnail.Replace("_tmb", "_pro");
                movie.posters.original = movie.posters.thumbnail.Replace("_tmb", "_ori");
            }
        }

        public List<Movie> QueryMovies(string query)
        {
            // The search text is URL-escaped, and a null query is sent as an empty string.
            RestRequest request = GetRequest("movies", "&q=" + Uri.EscapeDataString(query ?? ""));
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            // A non-OK status or a body that could not be deserialized gives an empty list rather
            // than null.
            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                // Walks a copy made by ToList, because removing from the list being enumerated
                // would throw.
                foreach (var movie in response.Data.movies.ToList())
                {
                    // Convert.ToDateTime turns a null date string into DateTime.MinValue, so
                    // movies without a theater date are kept. A string it cannot parse makes it
                    // throw.
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            // Keeps at most the first 20 in reply order. For example, 27 remaining movies give 20,
            // and 5 give 5.
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Follows the same steps as QueryMovies, without a search term, against the box office
        /// list.
        /// </summary>
        public List<Movie> GetBoxOffice()
        {
            RestRequest request = GetRequest("lists/movies/box_office", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count,20));
        }

        /// <summary>
        /// Follows the same steps as QueryMovies against the in-theaters list.
        /// </summary>
        public List<Movie> GetInTheatres()
        {
            RestRequest request = GetRequest("lists/movies/in_theaters", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0,Math.Min(response.Data.movies.Count,20));
        }

        /// <summary>
        /// Follows the same steps against the upcoming movies list. With HideFutureReleases on, any
        /// of its entries dated after today are dropped.
        /// </summary>
        public List<Movie> GetUpcoming()
        {
            RestRequest request = GetRequest("lists/movies/upcoming", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Follows the same steps against the DVD top rentals list. The filter still reads the
        /// theater release date, not a DVD date.
        /// </summary>
        public List<Movie> GetDvdTopRentals()
        {
            RestRequest request = GetRequest("lists/dvds/top_rentals", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Follows the same steps against the opening movies list.
        /// </summary>
        public List<Movie> GetOpening()
        {
            RestRequest request = GetRequest("lists/movies/opening", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Follows the same steps against the DVD new releases list.
        /// </summary>
        public List<Movie> GetDvdNewReleases()
        {
            RestRequest request = GetRequest("lists/dvds/new_releases", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }
        /// <summary>
        /// Follows the same steps against the DVD current releases list.
        /// </summary>
        public List<Movie> GetDvdCurrentReleases()
        {
            RestRequest request = GetRequest("lists/dvds/current_releases", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Follows the same steps against the upcoming DVDs list.
        /// </summary>
        public List<Movie> GetDvdUpcoming()
        {
            RestRequest request = GetRequest("lists/dvds/upcoming", "");
            IRestResponse<RottenTomatoesResult> response = client.Execute<RottenTomatoesResult>(request);

            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return new List<Movie>();

            ReplacePostersUrl(response.Data.movies);
            if (MySettings.Default.HideFutureReleases)
            {
                foreach (var movie in response.Data.movies.ToList())
                {
                    if (Convert.ToDateTime(movie.release_dates.theater) > DateTime.Today)
                        response.Data.movies.Remove(movie);
                }
            }
            return response.Data.movies.GetRange(0, Math.Min(response.Data.movies.Count, 20));
        }

        /// <summary>
        /// Returns the first hit of QueryMovies, so the HideFutureReleases filter and reply order
        /// decide which movie wins.
        /// </summary>
        internal Movie QuerySingle(string query)
        {
            var movies = QueryMovies(query);
            // With no hit, it returns a Movie that has only its title set to the query text, so
            // callers always get a non-null object.
            if(movies.Count() == 0)
                return new Movie { title = query };
            return movies.First();
        }

       

        /// <summary>
        /// Reads the reply as a single Movie rather than a result list. Poster URLs are not derived
        /// here and the release-date filter is not applied.
        /// </summary>
        internal Movie QueryById(string movieid)
        {
            RestRequest request = GetRequest(string.Format("movies/{0}", movieid), "");
            IRestResponse<Movie> response = client.Execute<Movie>(request);

            // Unlike the list methods, a failure here gives null, so callers must check for it.
            if (response.StatusCode != HttpStatusCode.OK || response.Data == null)
                return null;
            return response.Data;

        }
    }
}
