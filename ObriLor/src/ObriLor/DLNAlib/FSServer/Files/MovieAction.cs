/*
 * Represents a per-movie action, such as a download, as a DLNA folder that also acts as a JPEG
 * image item through its cover. The constructor builds a title-cased title and an id of the form
 * action:<action>:<movie id>, which ActionFolder.HandleActionItem later splits on colons. For the
 * download action it also loads a cover image from disk and registers it with the file server.
 * Children live in a public list that callers fill, and the child folder list is always empty.
 */
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TorrentDLNA.Server;

namespace ObriLor.DLNAlib.FSServer.Files
{
    /// <summary>
    /// Folder for movie action progress.
    /// </summary>
    class MovieAction :  IMediaCover, IMediaFolder
    {
        DralaFen.SimpleDlna.FileMediaServer.Files.Cover cover;
        ObriLor.Helpers.Movie movieInfo;
        string action;
        private string id;
        private string title;
        private IMediaFolder parent;

        public List<IMediaResource> childItems = new List<IMediaResource>();

        public MovieAction(IMediaFolder parentFolder, string actionCmd, Helpers.Movie rtInfo)
        {
            this.parent = parentFolder;
            this.action = actionCmd;
            this.movieInfo = rtInfo;

            // Title-casing uses fixed en-US rules, so action "download" with movie "Up" gives
            // "Download Up" whatever the machine culture.
            TextInfo ti = new CultureInfo("en-US", false).TextInfo;
            this.title = ti.ToTitleCase(action) + " " + rtInfo.title;
            this.id = "action:" + action + ":" + rtInfo.id;
            // Only the download action gets a cover, and it is registered under the key
            // "downloadicon", so every download action uses that same key.
            if (action == "download") {
                cover = new DralaFen.SimpleDlna.FileMediaServer.Files.Cover(new FileInfo("images/Download.jpg"));
                Program.dlnaFileServer.AddFileToServerList(action+"icon", cover);
            }
        }

        IMediaCoverResource IMediaCover.Cover { get {return cover;} }

        Stream IMediaResource.Content { get { return cover.Content; } }
        DlnaMediaTypes IMediaResource.MediaType {get{return DlnaMediaTypes.Image;}}
        string IMediaResource.PN {get{return DlnaMaps.PN[DlnaMime.JPEG];}}
        DlnaMime IMediaResource.Type { get { return DlnaMime.JPEG; } }
        public string Id {
            get {
                return id;
            }
            set {
                id = value;
            }
        }
        IHeaders IMediaItem.Properties {
            get {
                return new RawHeaders {
                        { "Title", this.title },
                        { "HasCover", "true" }
                    };
            }
        }
        string IMediaItem.Title {
            get {
                return this.title;
            }
        }

        
        int IMediaFolder.ChildCount { get { return this.childItems.Count; } }
        IEnumerable<IMediaFolder> IMediaFolder.ChildFolders { get { return new List<IMediaFolder>(); } }
        IEnumerable<IMediaResource> IMediaFolder.ChildItems { get { return this.childItems; } }
        IMediaFolder IMediaFolder.Parent { get { return this.parent; } }
        /// <summary>
        /// Ordering ignores case because both titles are lowercased before comparing.
        /// </summary>
        int IComparable<IMediaItem>.CompareTo(IMediaItem other)
        {
            return this.title.ToLower().CompareTo(other.Title.ToLower());
        }


   }
}
