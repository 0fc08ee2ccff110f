using System.Collections.Generic;

namespace ObriLor.Helpers
{
    /// <summary>
    /// A film as the movie database lists it. poster_path and backdrop_path hold whole image URLs;
    /// Details holds the full record, trailers included.
    /// </summary>
    public class TheMovieDbInfo
    {
        public string title { get; set; }
        public string original_title { get; set; }
        public int id { get; set; }
        public string release_date { get; set; }
        public string poster_path { get; set; }
        public string backdrop_path { get; set; }
        public MovieInfo Details { get; set; }
    }

    /// <summary>
    /// The movie database's full film record; image paths are the service's relative paths.
    /// </summary>
    public class MovieInfo
    {
        public bool adult { get; set; }
        public string backdrop_path { get; set; }
        public string homepage { get; set; }
        public int id { get; set; }
        public string imdb_id { get; set; }
        public string original_title { get; set; }
        public string overview { get; set; }
        public string poster_path { get; set; }
        public string release_date { get; set; }
        public string tagline { get; set; }
        public string title { get; set; }
        public List<Genre> genres { get; set; }
        public Trailers trailers { get; set; }
    }

    public class Genre
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class TMGenre
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class Trailers
    {
        public List<Trailer> youtube { get; set; }
    }

    public class Trailer
    {
        public string name { get; set; }
        public string size { get; set; }
        public string source { get; set; }
        public string type { get; set; }
    }
}
