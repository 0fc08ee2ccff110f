/*
 * Turns an action id into a displayable cover item by looking up the movie in SearchFolder's
 * shared movie cache.
 */
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;
using System;
using TorrentDLNA.Server;
using ObriLor.Helpers;
using System.Linq;
using System.Timers;
using System.Collections.Concurrent;
using ObriLor.DLNAlib.FSServer.Files;

namespace ObriLor.DLNAlib.FSServer.Folders
{
    /// <summary>
    /// Resolves action items (e.g. Download) requested for a movie.
    /// </summary>
    class ActionFolder
    {
        public static IMediaItem HandleActionItem(string id)
        {
            //action:download:5
            if (!id.Contains("action:"))
            {
                throw new Exception("action id must start with action:");
            }
            // The id must split into exactly three parts. For example, "action:download:5" gives
            // action "download" and movie id "5", which is looked up as "movie:5". An id with
            // extra colons fails here.
            var split = id.Split(new char[] { ':' });
            if (split.Count() != 3)
            {
                throw new Exception("action is in wrong format");
            }

            if (split[1] != "download")
            {
                throw new Exception("handle action error");
            }
            else
            {
                //find movie
                if (!SearchFolder.moviescache.ContainsKey("movie:" + split[2]))
                {
                    // A movie that is not cached, such as one never listed by a search or browse,
                    // gets a failure image registered under the fixed key "failicon" instead of an
                    // exception.
                    var failCover = new Files.MovieCover("http://images.example/Fail.jpg", "failicon");
                    Program.dlnaFileServer.AddFileToServerList("failicon", failCover);
                    return failCover;
                }
                var m = SearchFolder.moviescache["movie:" + split[2]].MovieInfo;
                // A cached entry whose MovieInfo is missing is treated as an error.
                if (m == null)
                {
                    throw new Exception("couldn't find movie by id " + split[2]);
                }
                // A cached movie with info gets its poster as cover, registered under the action's id.
                var cover = new Files.MovieCover(m.poster_path, id);
                Program.dlnaFileServer.AddFileToServerList(id, cover);
                return cover;

            }
        }
    }
}
