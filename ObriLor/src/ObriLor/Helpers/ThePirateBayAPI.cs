/*
 * Queries a remote torrent search service over HTTP and returns its results as lists of TPBInfo.
 * Both public search methods build the same search path from the escaped query and pass it to
 * GetGeneric. GetGeneric adds the engine setting, forces JSON parsing, returns an empty list on
 * failure, can filter out TS and CAM releases, and trims the list to the configured count.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RestSharp;
using ObriLor.Settings;

namespace ObriLor.Helpers
{
    internal class ThePirateBayAPI
    {
        private static ThePirateBayAPI instance;
        private readonly RestClient client = new RestClient("http://www.mediasearch.example/api/torrent");

        /// <summary>
        /// Creates the single instance on first read and returns that same instance afterwards.
        /// </summary>
        public static ThePirateBayAPI Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ThePirateBayAPI();
                }

                return instance;
            }
        }

        private ThePirateBayAPI()
        {

        }

        public class TPBInfo
        {
            public int id { get; set; }

            public string name { get; set; }

            public string category { get; set; }

            public string magnet { get; set; }

            public string uploaded { get; set; }

            public string size { get; set; }

            public int seeders { get; set; }

            public int leechers { get; set; }

            public bool trusted { get; set; }

            public string image { get; set; }

            public string rating { get; set; }

            public string quality { get; set; }
        }

        private List<TPBInfo> GetGeneric(string action)
        {
            var request = new RestRequest(action + "&torrentengine=" + MySettings.Default.TorrentEngine);
            // Sets the response content type to JSON so RestSharp parses the body as JSON whatever
            // type the server reports.
            request.OnBeforeDeserialization = resp => resp.ContentType = "application/json";
            var response = client.Execute<List<TPBInfo>>(request);
            // A non-200 status or an empty parsed body gives an empty list.
            if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Data == null)
            {
                return new List<TPBInfo>();
            }

            var tmp = new List<TPBInfo>();
            if (MySettings.Default.IgnoreTSandCAM)
            {
                foreach (var item in response.Data)
                {
                    // Upper-casing makes the match case-insensitive. "Film.2019.cam.x264" is
                    // dropped, but "CAMERA" passes because each marker needs dots or spaces around
                    // it.
                    if (!item.name.ToUpper().Contains(".TS.") && !item.name.ToUpper().Contains(".CAM.") && !item.name.ToUpper().Contains(" TS ") &&
                        !item.name.ToUpper().Contains(" CAM ") && !item.name.ToUpper().Contains(" HDCAM ") && !item.name.ToUpper().Contains(" HDTS "))
                    {
                        tmp.Add(item);
                    }
                }
            }
            else
            {
                tmp = response.Data;
            }
            // With 15 kept items and MagnetsToLoad 10 this returns the first 10. With 4 items it
            // returns all 4.
            return tmp.GetRange(0, Math.Min(tmp.Count, MySettings.Default.MagnetsToLoad));
        }

        public TPBInfo SearchSingleMovie(string query)
        {
            var result = GetGeneric("/search?id=" + Uri.EscapeDataString(query) + "&top=20");
            // Returns null when the search yields no items.
            return result.FirstOrDefault();
        }

        public List<TPBInfo> SearchMovies(string query)
        {
            return GetGeneric("/search?id=" + Uri.EscapeDataString(query) + "&top=20");
        }
    }
}
