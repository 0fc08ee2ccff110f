using System.Linq;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.FileMediaServer.Files;
using DralaFen.SimpleDlna.FileMediaServer.Folders;
using System.Text.RegularExpressions;
using ObriLor.Torrents;
using System.IO;

namespace DralaFen.SimpleDlna.FileMediaServer.Views
{
  sealed class PrettyView : IView, IRepositoryItem
  {

    class TitlesFolder
      : KeyedVirtualFolder<VirtualFolder>
    {
      public TitlesFolder(FileServer aServer, BaseFolder aParent)
        : base(aServer, aParent, "titles")
      { }

    }

    static readonly Regex regClean = new Regex(@"[^\d\w]+", RegexOptions.Compiled);


    VirtualFolder search;
    VirtualFolder browse;


    public string Description
    {
      get
      {
        return "change folder name to title";
      }
    }


    public string Name
    {
      get
      {
        return "pretty";
      }
    }

    /// <summary>
    /// Matches the last path segment against each torrent name (a single-file torrent's folder is
    /// its name without the extension) and skips torrents whose Files is null. With no match it
    /// returns the segment itself, e.g. "C:\dl\Foo" gives "Foo".
    /// </summary>
    private static string GetMovieTitleFromFolderName(string fullpath, System.ComponentModel.BindingList<TorrentStatus> movies)
    {
        string s;
        foreach (var m in movies)
        {
            if (m.Files != null)
            {                
                s = Path.GetFileName(fullpath);
                if (m.Name == s || m.Files.Count == 1 && Path.GetFileNameWithoutExtension(m.Name) == s)
                {
                    return m.MovieInfo.title;
                }
            }
        }

        return Path.GetFileName(fullpath);
    }

    public IMediaFolder Transform(FileServer Server, IMediaFolder Root)
    {
      var r = new VirtualClonedFolder(Root as BaseFolder);
      // The clone gets id "0" through both setters so it stands as the root.
      r.SetId("0");
      r.Id = "0";

      // ToList snapshots the children because the loop adopts and releases folders in r.
      foreach (var folder in r.ChildFolders.ToList()) {

          //We added movies to the server so we could take the foldername and match it up to the title
            var title = GetMovieTitleFromFolderName(folder.Title, Server.Movies);

            // The renamed folder keeps the old folder's id.
            var folderId = (folder as VirtualFolder).GetId();

            //We then add the changed folder to the root folder
            VirtualFolder titleFolder = new VirtualFolder(Server, r, title, folderId);


            foreach (var file in folder.ChildItems.ToList()) {
            titleFolder.AddFile(file as BaseFile);
            }
            foreach (var subFolder in folder.ChildFolders.ToList()) {
                titleFolder.AdoptFolder(subFolder as BaseFolder);
            }
            r.AdoptFolder(titleFolder);
            r.ReleaseFolder(folder as BaseFolder);
      }

      
      // Search and browse get fixed ids and are registered with the server under their paths.
      search = new VirtualFolder(Server, r, "Search", "search:");
      r.AdoptFolder(search);
      Server.SetPath(search.Path, search.GetId());

      browse = new VirtualFolder(Server, r, "Browse", "browse:");
      r.AdoptFolder(browse);
      Server.SetPath(browse.Path, browse.GetId());
      return r;
    }


  }

}
