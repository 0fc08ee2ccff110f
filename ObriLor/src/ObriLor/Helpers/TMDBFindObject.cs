/*
 * Data shapes for a TMDB find response, with snake_case property names that match the JSON fields.
 * Movie matches reuse TheMovieDbInfo, TV matches use TvResult, and the person, episode and season
 * matches stay untyped.
 */
using System.Collections.Generic;

namespace ObriLor.Helpers
{
    public class TvResult
    {
        public string backdrop_path { get; set; }
        public string first_air_date { get; set; }
        public List<int> genre_ids { get; set; }
        public int id { get; set; }
        public string original_language { get; set; }
        public string original_name { get; set; }
        public string overview { get; set; }
        public List<string> origin_country { get; set; }
        public string poster_path { get; set; }
        public double popularity { get; set; }
        public string name { get; set; }
        public double vote_average { get; set; }
        public int vote_count { get; set; }
    }

    public class TMDBFindObject
    {
        public List<TheMovieDbInfo> movie_results { get; set; }
        /// <summary>
        /// Typed as object, so these entries are kept without exposing any of their fields.
        /// </summary>
        public List<object> person_results { get; set; }
        public List<TvResult> tv_results { get; set; }
        public List<object> tv_episode_results { get; set; }
        public List<object> tv_season_results { get; set; }
    }

}
