using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;
using System.Net;
using ObriLor.Settings;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Singleton client for the movie database's v3 API. Every list runs the same steps: fetch,
    /// optionally drop unreleased films, keep at most MagnetsToLoad, then add each film's details
    /// (trailers included) and turn its image paths into whole URLs.
    /// </summary>
    public class TheMovideDBapi
    {
        /// <summary>
        /// Prefix of the service's relative image paths such as "/abc.jpg".
        /// </summary>
        public const string ImageUrl = "http://image.tmdb.org/t/p/w780";

        private static TheMovideDBapi instance;
        private static string key = "YOUR_API_KEY";
        public static TheMovideDBapi Instance
        {
            get
            {
                if (instance == null)
                    instance = new TheMovideDBapi();
                return instance;
            }
        }

        /// <summary>
        /// One page of a list or search; property names match the JSON keys.
        /// </summary>
        public class TMResult
        {
            public List<TheMovieDbInfo> results { get; set; }
        }

        private RestClient client = new RestClient("http://api.themoviedb.org/3");
        private TheMovideDBapi() { }

        private RestRequest GetRequest(string action)
        {
            var request = new RestRequest(action);
            request.AddQueryParameter("api_key", key);
            request.OnBeforeDeserialization = (resp) =>
            {
                resp.ContentType = "application/json";
            };
            return request;
        }

        private static string FullImageUrl(string path)
        {
            return string.IsNullOrEmpty(path) ? path : ImageUrl + path;
        }

        /// <summary>
        /// A transport failure, a non-200 status or an unparsed body all give an empty list.
        /// </summary>
        private List<TheMovieDbInfo> GetList(RestRequest request)
        {
            IRestResponse<TMResult> response = client.Execute<TMResult>(request);
            if (response.StatusCode != HttpStatusCode.OK || response.Data == null || response.Data.results == null)
                return new List<TheMovieDbInfo>();

            var movies = response.Data.results;
            // Films without a date are kept; a film released today is kept too.
            if (MySettings.Default.HideFutureReleases)
                movies = movies.Where(m => string.IsNullOrEmpty(m.release_date) || Convert.ToDateTime(m.release_date) <= DateTime.Today).ToList();
            movies = movies.GetRange(0, Math.Min(movies.Count, MySettings.Default.MagnetsToLoad));
            foreach (var movie in movies)
            {
                movie.Details = GetDetails(movie.id.ToString());
                movie.poster_path = FullImageUrl(movie.poster_path);
                movie.backdrop_path = FullImageUrl(movie.backdrop_path);
            }
            return movies;
        }

        /// <summary>
        /// The full record with its trailers, or null when the id is unknown. The id may be the
        /// service's own or an IMDB id.
        /// </summary>
        private MovieInfo GetDetails(string movieId)
        {
            RestRequest request = GetRequest("movie/" + Uri.EscapeDataString(movieId));
            request.AddQueryParameter("append_to_response", "trailers");
            IRestResponse<MovieInfo> response = client.Execute<MovieInfo>(request);
            if (response.StatusCode != HttpStatusCode.OK)
                return null;
            return response.Data;
        }

        private List<TheMovieDbInfo> Discover(string filter, string value, string sortBy)
        {
            RestRequest request = GetRequest("discover/movie");
            request.AddQueryParameter(filter, value);
            request.AddQueryParameter("sort_by", sortBy);
            return GetList(request);
        }

        public List<TheMovieDbInfo> QueryMovies(string query)
        {
            RestRequest request = GetRequest("search/movie");
            request.AddQueryParameter("query", query ?? "");
            return GetList(request);
        }

        /// <summary>
        /// Never returns null: when nothing matches, a placeholder carrying only the title.
        /// </summary>
        public TheMovieDbInfo QuerySingle(string title)
        {
            return QueryMovies(title).FirstOrDefault() ?? new TheMovieDbInfo { title = title };
        }

        /// <summary>
        /// A film, else a TV show (its name as title, its first air date as release date), found
        /// by its IMDB id. Never returns null: when the id is unknown, a placeholder whose title is
        /// the id.
        /// </summary>
        public TheMovieDbInfo QueryByIMDB(string imdbId)
        {
            RestRequest request = GetRequest("find/" + Uri.EscapeDataString(imdbId));
            request.AddQueryParameter("external_source", "imdb_id");
            IRestResponse<TMDBFindObject> response = client.Execute<TMDBFindObject>(request);
            TMDBFindObject found = response.StatusCode == HttpStatusCode.OK ? response.Data : null;
            if (found != null && found.movie_results != null && found.movie_results.Count > 0)
            {
                var movie = found.movie_results.First();
                movie.Details = GetDetails(movie.id.ToString());
                movie.poster_path = FullImageUrl(movie.poster_path);
                movie.backdrop_path = FullImageUrl(movie.backdrop_path);
                return movie;
            }
            if (found != null && found.tv_results != null && found.tv_results.Count > 0)
            {
                var show = found.tv_results.First();
                return new TheMovieDbInfo
                {
                    id = show.id,
                    title = show.name,
                    original_title = show.original_name,
                    release_date = show.first_air_date,
                    poster_path = FullImageUrl(show.poster_path),
                    backdrop_path = FullImageUrl(show.backdrop_path),
                    Details = new MovieInfo
                    {
                        id = show.id,
                        imdb_id = imdbId,
                        title = show.name,
                        original_title = show.original_name,
                        overview = show.overview,
                        release_date = show.first_air_date,
                        poster_path = show.poster_path,
                        backdrop_path = show.backdrop_path,
                        genres = new List<Genre>()
                    }
                };
            }
            return new TheMovieDbInfo { title = imdbId };
        }

        public List<TheMovieDbInfo> GetUpcoming()
        {
            return GetList(GetRequest("movie/upcoming"));
        }

        public List<TheMovieDbInfo> GetNowPlaying()
        {
            return GetList(GetRequest("movie/now_playing"));
        }

        public List<TheMovieDbInfo> GetPopular()
        {
            return GetList(GetRequest("movie/popular"));
        }

        public List<TheMovieDbInfo> GetTopRated()
        {
            return GetList(GetRequest("movie/top_rated"));
        }

        public List<TheMovieDbInfo> GetTopRatedForYear(string year)
        {
            return Discover("primary_release_year", year, "vote_average.desc");
        }

        public List<TheMovieDbInfo> GetPopularForYear(string year)
        {
            return Discover("primary_release_year", year, "popularity.desc");
        }

        /// <summary>
        /// The genre is found by name in the service's genre list; an unknown name gives an empty
        /// list.
        /// </summary>
        public List<TheMovieDbInfo> GetMoviesByGenre(string genreName)
        {
            IRestResponse<GenreObject> response = client.Execute<GenreObject>(GetRequest("genre/movie/list"));
            if (response.StatusCode != HttpStatusCode.OK || response.Data == null || response.Data.genres == null)
                return new List<TheMovieDbInfo>();

            var genre = response.Data.genres.FirstOrDefault(g => g.name == genreName);
            if (genre == null)
                return new List<TheMovieDbInfo>();
            return Discover("with_genres", genre.id.ToString(), "popularity.desc");
        }

        /// <summary>
        /// The backdrop of the most popular film that has one, or an empty text.
        /// </summary>
        public string GetPopularImage()
        {
            var movie = GetPopular().FirstOrDefault(m => !string.IsNullOrEmpty(m.backdrop_path));
            return movie == null ? string.Empty : movie.backdrop_path;
        }

        /// <summary>
        /// The backdrop of the film with that id, or an empty text when there is none.
        /// </summary>
        public string GetFanartBackground(string movieId)
        {
            var details = string.IsNullOrEmpty(movieId) ? null : GetDetails(movieId);
            if (details == null || string.IsNullOrEmpty(details.backdrop_path))
                return string.Empty;
            return ImageUrl + details.backdrop_path;
        }
    }
}
