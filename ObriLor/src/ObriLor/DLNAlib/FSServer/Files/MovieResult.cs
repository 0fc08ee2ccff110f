using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriLor.Helpers;
using TorrentDLNA.Server;

namespace ObriLor.DLNAlib.FSServer.Files
{
    /// <summary>
    /// Holds Movie information.
    /// </summary>
    class MovieResult : IMediaCover, IMediaFolder
    {
        private Cover cover;
        protected IMediaFolder _parent { get; set; }
        private List<IMediaResource> childItems = new List<IMediaResource>();
        private List<IMediaFolder> childFolders = new List<IMediaFolder>();

        /// <summary>
        /// Constructor for MovieResult.
        /// The cover is taken from the movie's backdrop, or a default image when there is none.
        /// A Download action folder is added as subfolder, and a trailer item when a YouTube trailer is available.
        /// </summary>
        /// <param name="parent">Given parentfolder</param>
        /// <param name="id">Id of Movie</param>
        /// <param name="title">Title of Movie</param>
        /// <param name="mov">Movie information</param>
        public MovieResult(IMediaFolder parent, string id, string title, Helpers.TheMovieDbInfo mov)
        {
            this._parent = parent;
            this.Title = title;
            this.Id = id;
            this.MovieInfo = mov;

            // Without a backdrop, the local default image is used as the cover.
            if (string.IsNullOrEmpty(mov.backdrop_path))
            {
                cover = new Cover(new FileInfo("images/Film.jpg"));
            }
            else
            {
                cover = new Cover(mov.backdrop_path);
            }

            // The cover is registered under the bare numeric movie id, while this folder's Id
            // carries the "movie:" prefix.
            Program.dlnaFileServer.AddFileToServerList(mov.id.ToString(), cover);

            // Every movie result gets a download action folder, whose id ActionFolder later
            // resolves through SearchFolder.moviescache.
            MovieAction a = new MovieAction(this, "download",new Movie(){title = mov.title, id = mov.id.ToString()});
            childFolders.Add(a);

            // A trailer is added only when details, the trailer list and at least one YouTube
            // entry are all present; only the first entry is used.
            if (mov.Details != null && mov.Details.trailers != null && mov.Details.trailers.youtube.Count > 0) { 
    
                var trailerYoutube = mov.Details.trailers.youtube.First().source;
                string backDrop = string.Empty;
                if(!string.IsNullOrEmpty(mov.backdrop_path))
                {
                    backDrop = mov.backdrop_path;
                }
                // The id "trailer:<source>" is what SearchFolder.HandleTrailerItem matches against
                // when it looks through the cached movies.
                MovieTrailer = new VideoOnline("trailer:" + trailerYoutube, trailerYoutube, "Trailer " + mov.title, DlnaMime.AVC, backDrop);

                childItems.Add(MovieTrailer);
            }
        }

        /// <summary>
        /// Holds Full Information about the movie (Title,Summary,Cast,...)
        /// </summary>
        public TheMovieDbInfo MovieInfo { get; set; }

        /// <summary>
        /// Holds a possible Trailer VideoOnline instance.
        /// </summary>
        public VideoOnline MovieTrailer { get; set; }
        IMediaCoverResource IMediaCover.Cover { get { return cover; } }

        Stream IMediaResource.Content { get { return cover.Content; } }
        DlnaMediaTypes IMediaResource.MediaType { get { return DlnaMediaTypes.Image; } }
        string IMediaResource.PN { get { return DlnaMaps.PN[DlnaMime.JPEG]; } }
        DlnaMime IMediaResource.Type { get { return DlnaMime.JPEG; } }
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// ChildCount must stay in step with both lists, because a folder's child count covers
        /// items and folders together.
        /// </summary>
        public int ChildCount { get { return childItems.Count + childFolders.Count; } }               //ChildCount is ChildItems + ChildFolders!
        public IEnumerable<IMediaFolder> ChildFolders { get { return childFolders; } }
        IHeaders IMediaItem.Properties {
            get {
                return new RawHeaders {
                        { "Title", Title },
                        { "HasCover", "true" }
                    };
            }
        }
        public IEnumerable<IMediaResource> ChildItems { get { return childItems; } }
        IMediaFolder IMediaFolder.Parent { get { return _parent; } }
        public virtual int CompareTo(IMediaItem other)
        {
            return this.Title.ToLower().CompareTo(other.Title.ToLower());
        }
    }
}
