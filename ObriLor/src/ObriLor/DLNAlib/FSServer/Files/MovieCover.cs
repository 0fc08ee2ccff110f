/*
 * Wraps a cover image, loaded from a URL or path string, as a standalone JPEG media item with a
 * caller-chosen id; ActionFolder builds these and registers them with the file server.
 */
using System;
using System.IO;
using DralaFen.SimpleDlna.Server;

namespace ObriLor.DLNAlib.FSServer.Files
{
    /// <summary>
    /// Based on IMediaCover implementation, used to show cover item.
    /// </summary>
    class MovieCover :  IMediaCover
    {
        DralaFen.SimpleDlna.FileMediaServer.Files.Cover cover;
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Only the id and cover are set here; Title stays unset until a caller assigns it, yet
        /// Properties and CompareTo read it.
        /// </summary>
        public MovieCover(string coverUrl, string id)
        {
            Id = id;
            cover = new DralaFen.SimpleDlna.FileMediaServer.Files.Cover(coverUrl);
        }

        IMediaCoverResource IMediaCover.Cover { get { return cover; } }
        Stream IMediaResource.Content { get { return cover.Content; } }
        DlnaMediaTypes IMediaResource.MediaType { get { return DlnaMediaTypes.Image; } }
        string IMediaResource.PN { get { return DlnaMaps.PN[DlnaMime.JPEG]; } }
        DlnaMime IMediaResource.Type { get { return DlnaMime.JPEG; } }
        IHeaders IMediaItem.Properties {
            get {
                return new RawHeaders {
                        { "Title", Title },
                        { "HasCover", "true" }
                    };
            }
        }
        /// <summary>
        /// Compares lowercased titles, so ordering ignores case.
        /// </summary>
        int IComparable<IMediaItem>.CompareTo(IMediaItem other)
        {
            return Title.ToLower().CompareTo(other.Title.ToLower());
        }
    }
}
