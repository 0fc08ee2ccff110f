/*
 * Plain property bags that mirror the shape of a movie search result. Each result holds a list of
 * movies, and each movie has an id, title and year, poster addresses in four sizes and a theater
 * release date. The property names are lowercase to match the result's field names as given, and
 * the date stays an unparsed string.
 */
using System.Collections.Generic;

namespace ObriLor.Helpers
{
    /// <summary>
    /// A film as the review service returns it.
    /// </summary>
    public class Movie
    {
        public string id { get; set; }
        public string title { get; set; }
        public int year { get; set; }
        public Posters posters { get; set; }
        public ReleaseDates release_dates { get; set; }
    }

    public class Posters
    {
        public string thumbnail { get; set; }
        public string profile { get; set; }
        public string detailed { get; set; }
        public string original { get; set; }
    }

    public class ReleaseDates
    {
        public string theater { get; set; }
    }

    public class RottenTomatoesResult
    {
        public List<Movie> movies { get; set; }
    }
}
