/*
 * A generic browsable folder used for search and browse results. SearchFolder fills its public
 * child folder and item lists. It also presents itself as an image item whose content comes from a
 * cover file on disk. The cover is loaded lazily and held only weakly, so the image is read again
 * from coverFile whenever the garbage collector has dropped it.
 */
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObriLor.DLNAlib.FSServer.Files
{
    /// <summary>
    /// A Search Folder implementation. Holds all search results and movies found.
    /// </summary>
    class SearchFile : IMediaCover, IMediaFolder
    {
        protected IMediaFolder _parent { get; set; }
        /// <summary>
        /// The cover is held only through a weak reference, so it can be collected; the getter
        /// then makes it again from its file.
        /// </summary>
        private WeakReference _cover = new WeakReference(null);
        private FileInfo coverFile;
        protected Cover cover
        {
            // When the weak target is gone, a new Cover is built from coverFile, stored through
            // the setter as a fresh weak reference, and returned.
            get { return (_cover.Target as Cover) ?? (cover = new Cover(coverFile)); }
            set { _cover = new WeakReference(value); }
        }
        public virtual IMediaCoverResource Cover
        {
            get { return cover; }
        }
        public List<IMediaFolder> childFolders = new List<IMediaFolder>();
        public List<IMediaResource> childItems = new List<IMediaResource>();

        public SearchFile(IMediaFolder parent, string id, string title, FileInfo coverFile)
        {
            this._parent = parent;
            this.Title = title;
            this.Id = id;
            this.coverFile = coverFile;
        }

        Stream IMediaResource.Content { get { return cover.Content; } }
        DlnaMediaTypes IMediaResource.MediaType { get { return DlnaMediaTypes.Image; } }
        string IMediaResource.PN { get { return DlnaMaps.PN[DlnaMime.AVI]; } }
        DlnaMime IMediaResource.Type { get { return DlnaMime.AVI; } }
        public string Id { get; set; }
        public virtual IHeaders Properties
        {
            get
            {
                var rv = new RawHeaders();
                rv.Add("Title", Title);
                // Reading Cover goes through the lazy getter, so this check can itself load the
                // image from disk.
                if (Cover != null)
                {
                    rv.Add("HasCover", "true");
                }
                return rv;
            }
        }
        public string Title { get; set; }
        /// <summary>
        /// The count covers both folders and items, matching what ChildFolders and ChildItems
        /// return together.
        /// </summary>
        public int ChildCount { get { return childFolders.Count + childItems.Count; } }
        public IEnumerable<IMediaFolder> ChildFolders { get { return childFolders; } }
        public IEnumerable<IMediaResource> ChildItems { get { return childItems; } }
        IMediaFolder IMediaFolder.Parent { get { return _parent; } }
        public virtual int CompareTo(IMediaItem other)
        {
            return Title.ToLower().CompareTo(other.Title.ToLower());
        }
    }
}
