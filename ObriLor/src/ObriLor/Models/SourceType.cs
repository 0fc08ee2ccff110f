using System;
using System.ComponentModel;
using System.Reflection;

namespace ObriLor.Helpers
{
    /// <summary>
    /// The catalogue sources that can be browsed.
    /// </summary>
    public enum SourceType
    {
        [Description("Rotten Tomatoes")]
        RottenTomatoes,
        [Description("TheMovieDB")]
        TheMovieDB,
        [Description("Trakt")]
        Trakt,
        [Description("IMDB")]
        IMDB,
        [Description("New York Times")]
        NYTMovie,
        [Description("Metacritic")]
        Metacritic,
        [Description("MovieLens")]
        movielens
    }

    public static class SourceName
    {
        /// <summary>
        /// The Description attribute of an enum value, or its name when it has none.
        /// </summary>
        public static string GetDescription<T>(object value)
        {
            var name = Enum.GetName(typeof(T), value);
            var attribute = typeof(T).GetField(name).GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? name : attribute.Description;
        }
    }
}
