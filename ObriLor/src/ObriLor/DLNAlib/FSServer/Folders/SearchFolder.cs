/*
 * Builds the folder tree behind search, browse, movie and trailer ids, creating SearchFile and
 * MovieResult folders from movie database queries and source lists. Two static dictionaries share
 * state across calls: searches caches each built search folder by id, and moviescache holds each
 * movie listed by a search or browse under its movie: id, which ActionFolder and HandleTrailerItem
 * read back. Handlers take the rest of the id after a seven-character prefix, so ids are expected
 * to begin with that prefix.
 */
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using ObriLor.DLNAlib.FSServer.Files;
using ObriLor.Helpers;

namespace ObriLor.DLNAlib.FSServer.Folders
{
    class SearchFolder
    {
        /// <summary>
        /// Nothing in this class removes entries, so repeating a search id returns the same folder
        /// without querying again.
        /// </summary>
        private static Dictionary<string, SearchFile> searches = new Dictionary<string, SearchFile>();
        public static Dictionary<string, MovieResult> moviescache = new Dictionary<string, MovieResult>();
        public static IMediaItem HandleSearchItem(string id, IMediaFolder root)
        {
            if (!id.Contains("search:"))
            {
                throw new Exception("search id must start with search:");
            }
            if (searches.ContainsKey(id))
            {
                return searches[id];
            }
            // Skips the seven characters of "search:"; for "search:AB" the term is "AB".
            var term = id.Substring(7);
            SearchFile singlesearch;
            // An empty term is the root search, which lists top-rated movies instead of query
            // results.
            if (string.IsNullOrEmpty(term)){
                singlesearch = new SearchFile(root, id, "Search", new FileInfo("images/Search.jpg"));

                var tmp = TheMovideDBapi.Instance.GetTopRated();
                

                // At most the first 10 top-rated movies are listed.
                foreach(var m in tmp.Take(10))
                {
                    var movieRes = new MovieResult(singlesearch, "movie:" + m.id, m.title, m);
                    singlesearch.childFolders.Add(movieRes);
                    // Each listed movie is cached under its "movie:<id>" key, replacing any
                    // earlier entry for the same movie.
                    moviescache[movieRes.Id] = movieRes;

                }
            }
            else
            {
                // A letter search's parent is its id minus the last letter; a parent search that is
                // not in the cache, for example after a restart, is built first.
                var pid = id.Substring(0, id.Length - 1);
                var parent = searches.ContainsKey(pid) ? searches[pid] : (SearchFile)HandleSearchItem(pid, root);
                
                //NORMAL SEARCH


                singlesearch = new SearchFile(parent, id, term, new FileInfo("images/View.jpg"));

                var tmp = TheMovideDBapi.Instance.QueryMovies(term);

                foreach (var m in tmp.Take(10))
                {
                    var movieRes = new MovieResult(singlesearch, "movie:" + m.id, m.title, m);
                    singlesearch.childFolders.Add(movieRes);
                    moviescache[movieRes.Id] = movieRes;
                }
            }
            // The count is checked before this search is stored, so new folders get 26 letter
            // subfolders only while fewer than 10 searches are cached. Each subfolder extends the
            // id and term by one letter; for example, "search:A" gets "search:AB" titled "AB",
            // which a later call resolves through the parent branch.
            if (searches.Count < 10)
            {
                //ATTACH A,B,C...
                var chars = new List<Char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
                foreach (var c in chars)
                {
                    singlesearch.childFolders.Add(new SearchFile(singlesearch, singlesearch.Id + c, term + c, new FileInfo("images/Text.jpg")));
                }                    
            }
            searches[id] = singlesearch;
            return singlesearch;
        }

        /// <summary>
        /// A queried movie is placed under root but not stored in moviescache, so a later call
        /// queries again.
        /// </summary>
        public static IMediaItem HandleMovieItem(string id, IMediaFolder root)
        {
            if (!id.Contains("movie:"))
            {
                throw new Exception("movie id must start with movie:");
            }

            if (moviescache.ContainsKey(id))
            {
                return moviescache[id];
            }

            // A missing movie is passed on as null instead of raising.
            var movie = TheMovideDBapi.Instance.QuerySingle(id);
            if (movie == null)
            {
                return null;
            }
            return new MovieResult(root, id, movie.title,movie);
        }

        public static IMediaItem HandleTrailerItem(string id)
        {
            //"trailer:" + trailerInfo.Key;
            if (!id.Contains("trailer:"))
            {
                throw new Exception("trailer id must start with trailer:");
            }
            //search moviecache for movie with this trailer
            var movieWithTrailer = moviescache.Values.FirstOrDefault(s => (s.MovieTrailer != null && s.MovieTrailer.Id == id));
           
            // Trailer ids are "trailer:" plus the trailer source set in MovieResult, so the first
            // cached movie with a matching trailer id is used; a trailer of an uncached movie
            // gives null.
            if(movieWithTrailer != null){
                return movieWithTrailer.MovieTrailer;
            }else{
                return null;
            }
        }

        /// <summary>
        /// Browse folders are rebuilt on every call, since none are stored in searches.
        /// </summary>
        public static IMediaItem HandleBrowseItem(string id, IMediaFolder root)
        {
            if (!id.Contains("browse:"))
            {
                throw new Exception("browse id must start with browse:");
            }
            // Terms take three shapes: empty, "<source>", or "<source>:<index>", for example
            // "browse:TheMovieDB:2".
            var term = id.Substring(7); //eliminate browse:
            if (string.IsNullOrEmpty(term))
            {
                //show parents = Sourceselector
                var singlebrowse = new SearchFile(root, id, "Browse", new FileInfo("images/Search.jpg"));
                // Each SourceType value gets one subfolder whose id carries the enum name, so the
                // third branch can parse it back.
                foreach(var sourceType in Enum.GetValues(typeof(SourceType)))
                {
                    string description = SourceName.GetDescription<SourceType>(sourceType);
                    singlebrowse.childFolders.Add(new SearchFile(singlebrowse, "browse:"+sourceType, description, new FileInfo("images/View.jpg")));
                }
                return singlebrowse;
            }
            else if (term.Contains(":"))
            {
                //movie selection
                var splitSelector = term.Split(new char[]{':'})[0];
                var splitType = term.Split(new char[]{':'})[1];
                
                // The folder title is the raw index text, such as "2", not the type name.
                var singlebrowse = new SearchFile(root, id, splitType, new FileInfo("images/Text.jpg"));

                // Enum.Parse throws on a name that is not a SourceType, and Convert.ToInt32 below
                // throws on a non-numeric index.
                var sourceType = (ObriLor.Helpers.SourceType)Enum.Parse(typeof(ObriLor.Helpers.SourceType), splitSelector);

                var type = Convert.ToInt32(splitType);

                // Unlike searches, all returned movies are listed and cached, not just the first
                // 10.
                var movies = SourceSelector.GetMoviesBySourceAndTypes(sourceType, type);
                foreach(var m in movies)
                {
                    var movieRes = new MovieResult(singlebrowse, "movie:" + m.id, m.title, m);
                    singlebrowse.childFolders.Add(movieRes);
                    moviescache[movieRes.Id] = movieRes;                        
                }

                return singlebrowse;
            }
            else {
                //types of browse, 
                var browseType = (ObriLor.Helpers.SourceType)Enum.Parse(typeof(ObriLor.Helpers.SourceType), term);
                List<string> childFolders = new List<string>();
                // Each source maps to its own list of type names; a source not matched here keeps
                // an empty list and gets no subfolders.
                if (browseType == SourceType.RottenTomatoes) { childFolders = SourceManager.Instance.typesRT; }
                else if (browseType == SourceType.TheMovieDB) { childFolders = SourceManager.Instance.typesTmDb; }
                else if (browseType == SourceType.Trakt) { childFolders = SourceManager.Instance.typesTrakt; }
                else if (browseType == SourceType.IMDB) { childFolders = SourceManager.Instance.typesIMDB; }
                else if (browseType == SourceType.NYTMovie) { childFolders = SourceManager.Instance.typesNYTimes; }
                else if (browseType == SourceType.Metacritic) { childFolders = SourceManager.Instance.typesMetacritic; }
                else if (browseType == SourceType.movielens) { childFolders = SourceManager.Instance.typesMovielens; }
                

                var singlebrowse = new SearchFile(root, "browse:" + browseType.ToString(), browseType.ToString(), new FileInfo("images/View.jpg"));

                // Subfolder ids use the position in that list, so "browse:TheMovieDB:2" names the
                // third type, which the second branch passes to SourceSelector as the number 2.
                for (int i = 0; i < childFolders.Count; i++)
                {
                    singlebrowse.childFolders.Add(new SearchFile(singlebrowse, "browse:" + browseType.ToString() + ":"+ i, childFolders[i], new FileInfo("images/Text.jpg")));
                }
                return singlebrowse;
            }
        }
    }
}
