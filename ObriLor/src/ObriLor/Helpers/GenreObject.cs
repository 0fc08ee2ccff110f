/*
 * Holds a list of TMGenre entries in its genres property.
 */
using System.Collections.Generic;

namespace ObriLor.Helpers
{
    public class GenreObject
    {

        public List<TMGenre> genres { get; set; }

    }
}
