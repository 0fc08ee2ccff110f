/*
 * Flattens a media tree: Transform makes a virtual root with id "0", and EatAll recurses through
 * subfolders first, then adds every item it reaches to that root.
 */
using System.Linq;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.FileMediaServer.Folders;
using DralaFen.SimpleDlna.FileMediaServer.Files;

namespace DralaFen.SimpleDlna.FileMediaServer.Views
{
  sealed class PlainView
    : IView, IRepositoryItem
  {

    public string Description
    {
      get
      {
        return "Mushes all files together into the root folder";
      }
    }


    public string Name
    {
      get
      {
        return "plain";
      }
    }


    static void EatAll(BaseFolder root, IMediaFolder folder)
    {
      // ToList copies the children first, so neither loop enumerates the live collection while
      // files are being added.
      foreach (var f in folder.ChildFolders.ToList()) {
        EatAll(root, f);
      }
      foreach (var i in folder.ChildItems.ToList()) {
        root.AddFile(i as BaseFile);
      }
    }


    public IMediaFolder Transform(FileServer Server, IMediaFolder Root)
    {
      var r = new VirtualFolder(Server, null, "0");
      EatAll(r, Root);
      return r;
    }


  }

}
