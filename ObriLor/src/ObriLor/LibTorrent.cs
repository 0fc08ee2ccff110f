using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using RestSharp;
using ObriLor.Torrents;
using System.Collections.Generic;
using DralaFen.SimpleDlna.Utilities;

using System.Net.Sockets;
using System.IO.Compression;

namespace ObriLor
{
  /// <summary>
  /// Utility class to control the libtorrent.exe process
  /// </summary>
  /// 
  class LibTorrent
  {
    private static LibTorrent instance = null;

    private static Logging logger = new Logging();

    public bool IsStarted
    {
      get
      {
        
        // GetProcessesByName takes the name without ".exe". Any process named "libtorrent" counts
        // as started, even one not launched here.
        Process[] libProc = Process.GetProcessesByName(process.Replace(".exe", ""));

        if(libProc.Length == 0) return false;
        return true;
      }
    }

    /// <summary>
    /// Returns a instance of the LibtorrentUtility
    /// </summary>
    public static LibTorrent Instance
    {
      get
      {
        // Created on first use; the private constructor allows no other instance.
        if(instance == null)
          instance = new LibTorrent();
        return instance;
      }
    }

    private string process = "libtorrent.exe";
    private RestClient client = new RestClient("http://localhost:8080/");

    public class RootObject
    {
      public List<TorrentStatus> statuses { get; set; }
    }

    private LibTorrent()
    {
    }

    /// <summary>
    /// Starts the libtorrent service
    /// </summary>
    /// <returns>True if starting was successful</returns>
    public bool StartClient()
    {
        string str = string.Empty;

        if (IsStarted)
        {
            str += "Libtorrent already running";
            logger.Info("Libtorrent already running");
            // Each call overwrites "libtorrent.exe.log" in the current directory.
            File.WriteAllText(process + ".log", str);
           
            return WaitUntilAnswering();
        }

        try
        {
            ProcessStartInfo info = new ProcessStartInfo(process);
			info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // UseShellExecute must be false for RedirectStandardOutput; otherwise Process.Start
            // throws, and CreateNoWindow only takes effect with it off.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            str += "attempting to start: " + process;
            str += " in: " + Directory.GetCurrentDirectory();
            // True once the launched process answers on its HTTP interface; the Process object is
            // not kept, and its output is read and dropped so the engine never blocks on a full pipe.
            Process.Start(info).BeginOutputReadLine();
            File.WriteAllText(process + ".log", str);
            return WaitUntilAnswering();
        }
        catch (Exception e)
        {
            str += "error starting libtorrent:" + e.Message;
            logger.Error("error starting libtorrent:" + e.Message);
            File.WriteAllText(process + ".log", str);
        }
        return false;
      }

      

    /// <summary>
    /// Waits until the engine answers on its HTTP interface, for at most 30 seconds
    /// </summary>
    /// <returns>True if it answered</returns>
    private bool WaitUntilAnswering()
    {
      DateTime until = DateTime.Now.AddSeconds(30);
      while (DateTime.Now < until)
      {
        if (client.Execute(new RestRequest("status") { Timeout = 1000 }).ResponseStatus == ResponseStatus.Completed) return true;
        System.Threading.Thread.Sleep(100);
      }
      return false;
    }

    /// <summary>
    /// Function to set libtorrents session options
      /// </summary>
    /// <param name="options"></param>
    /// <returns></returns>
    public bool SetOptions(List<KeyValuePair<string,string>> options)
    {
      if(!IsStarted) return false;
      string content = string.Empty;
      foreach(KeyValuePair<string, string> option in options)
      {
        // Builds "a=1&b=2&" from {(a,1),(b,2)}, keeping the trailing ampersand; an empty list
        // sends "options?".
        content += option.Key + "=" + option.Value + "&";
      }

      RestRequest req = new RestRequest("options?" + content);

      // The response is not checked, so true only means the engine process was found.
      client.Execute(req);
      
      return true;

    }

    /// <summary>
    /// Asks the service to shut down
    /// </summary>
    /// <returns></returns>
    public bool StopClient()
    {
      if(!IsStarted) return false;

      RestRequest req = new RestRequest("shutdown");

      // The process may still be running right after this returns true.
      client.Execute(req);
      return true;
    }

    /// <summary>
    /// Adds a torrent with the given hash
    /// </summary>
    /// <param name="hash"></param>
    /// <returns></returns>
    public bool AddTorrentHash(string hash, string name)
    {
      if(!IsStarted) return false;
		// Hash "abc" and name "x y" give "magnet:?xt=urn:btih:abc&dn=x+y"; the name is URL-encoded.
		string magnet = "magnet:?xt=urn:btih:" + hash + "&dn=" + System.Web.HttpUtility.UrlEncode(name);
        return AddMagnetLink(magnet);
    }

    /// <summary>
    /// Adds a torrent with the given magnet link
    /// </summary>
    /// <param name="link"></param>
    /// <returns></returns>
    public bool AddMagnetLink(string link)
    {
      if(!IsStarted) return false;

      // The whole link becomes the query string after "?".
      RestRequest req = new RestRequest("magnet?" + link);

      client.Execute(req); 

      return true;
    }
    
    /// <summary>
    /// Removes the torrent identified by the transmitted link
    /// </summary>
    /// <param name="link"></param>
    /// <returns></returns>
    public bool RemoveTorrent(string link)
    {
      if(!IsStarted) return false;

      RestRequest req = new RestRequest("remove?" + link);

      client.Execute(req);

      return true;
    }
    
    public bool StartTorrent(string link)
    {
      if(!IsStarted) return false;

      RestRequest req = new RestRequest("start?" + link);
     
      client.Execute(req);

      return true;
    }
    
    public bool ResumeTorrent(string link)
    {
      if(!IsStarted) return false;

      RestRequest req = new RestRequest("resume?" + link);

      client.Execute(req);

      return true;
    }

    public bool PauseTorrent(string link)
    {
      if(!IsStarted) return false;

      RestRequest req = new RestRequest("pause?" + link);

      client.Execute(req);

      return true;
    }

    public TorrentStatus Status(string hash)
    {
      try
      {
        if (!IsStarted) return null;

        RestRequest req = new RestRequest("status?" + hash);

        // Forces the JSON deserializer whatever content type the engine reports.
        req.OnBeforeDeserialization = resp => { resp.ContentType = "application/json"; };
        IRestResponse<TorrentStatus> res = client.Execute<TorrentStatus>(req);
        // A non-OK reply, an unparsed body or any exception all give null.
        if (res.StatusCode != HttpStatusCode.OK || res.Data == null) return null;

        return res.Data;
      }
      catch (Exception)
      {

        return null;
      }
    }

    public List<TorrentStatus> Statuses()
    {
      try
      {
        // Returns an empty list if the engine is not running, the request fails or the body can't
        // be read.
        if (!IsStarted) return new List<TorrentStatus>();
        RestRequest req = new RestRequest("status");
       
        req.OnBeforeDeserialization = resp => { resp.ContentType = "application/json"; };
        IRestResponse<RootObject> res = client.Execute<RootObject>(req);
        if (res.StatusCode != HttpStatusCode.OK || res.Data == null) return new List<TorrentStatus>();
        return res.Data.statuses;
      }
      catch (Exception)
      {
        return new List<TorrentStatus>();
      }
    }
  }
}
