/*
 * Scrapes MovieLens pages for movie lists and posts ratings there. It logs in through the shared
 * WebClientEx, using credentials from MySettings, whenever the client reports it is not connected.
 * Each list method only builds a search URL and hands it to GetMovielensPage. That method pulls
 * IMDb ids out of the result HTML with HtmlAgilityPack, resolves each one through TheMovideDBapi,
 * and can drop future releases. Ratings go through GetMovieLensIdByTitle, which searches by title
 * and takes the first movie detail link. All access goes through Instance, which refreshes the
 * login form values from settings on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using HtmlAgilityPack;
using System.Windows;
using ObriLor.Settings;


namespace ObriLor.Helpers
{
    class MovielensAPI
    {

        private static MovielensAPI instance;
        /// <summary>
        /// Creates the single instance lazily, then rebuilds the login form fields from current
        /// settings on every access, so changed credentials apply at the next login post. Empty
        /// credentials only show a message box; the instance is still returned.
        /// </summary>
        public static MovielensAPI Instance { get { if (instance == null) { instance = new MovielensAPI(); } 

            if (string.IsNullOrEmpty(MySettings.Default.MovielensUsername) || string.IsNullOrEmpty(MySettings.Default.MovielensPassword))
                MessageBox.Show("Your movieslens credentials are not set, please obtain your credentials from movielens.umn.edu and save them on the settings tab");
            
            instance.values = new NameValueCollection() {
                                                          { "userName", MySettings.Default.MovielensUsername },
                                                          { "userPasswd", MySettings.Default.MovielensPassword },
                                                          {"action" , "login"},
                                                          {"submit" , "Log+into+MovieLens"}
                                                        };
              return instance;
            } }
        /// <summary>
        /// Every request URL is built by appending a path to this base.
        /// </summary>
        private string baseUrl = "http://classic.movielens.org/";
        private WebClientEx webclient;
        /// <summary>
        /// The form fields posted to the login page, set only by Instance.
        /// </summary>
        private NameValueCollection values;
        private MovielensAPI()
        {

              webclient = new WebClientEx();
        }

        public List<TheMovieDbInfo> GetTopPicks2010s()
        {
            return GetMovielensPage(baseUrl+"/search?action=newSearch&sortBy=RatePredSort&date=2010s&ExcludeRated=on&ExcludeNoPred=on");
        
        }
        public List<TheMovieDbInfo> GetTopPicks2000s()
        {
            return GetMovielensPage(baseUrl + "/search?action=newSearch&sortBy=RatePredSort&date=2000s&ExcludeRated=on&ExcludeNoPred=on");
        }
        public List<TheMovieDbInfo> GetNewDVD()
        {
            return GetMovielensPage(baseUrl+"/search?action=newSearch&date=New&format=DVD&ExcludeRated=true&ExcludeNoPred=true");
        }

        public List<TheMovieDbInfo> GetTopPicksForYou()
        {
            return GetMovielensPage(baseUrl + "/search?action=loadSearch&xmlId=1");
        
        }

        public List<TheMovieDbInfo> GetYourRatings()
        {
            return GetMovielensPage(baseUrl + "/search?action=loadSearch&xmlId=2");
        
        }

        public List<TheMovieDbInfo> GetMostOftenRated()
        {
            return GetMovielensPage(baseUrl + "/search?action=loadSearch&xmlId=6");
        
        }

        public List<TheMovieDbInfo> GetRandomMovies()
        {
            return GetMovielensPage(baseUrl + "/search?action=loadSearch&xmlId=5");

        }

        public List<TheMovieDbInfo> GetNewestEditions()
        {
            return GetMovielensPage(baseUrl + "/search?action=loadSearch&xmlId=4");
        }

        /// <summary>
        /// The genre is inserted into the query unescaped, unlike the title search, which uses
        /// Uri.EscapeDataString.
        /// </summary>
        public List<TheMovieDbInfo> SearchByGenre(string genre)
        {

            return GetMovielensPage(baseUrl + "/search?action=newSearch&sortBy=RatePredSort&genre="+genre+"&genreResultType=or&ExcludeRated=on&ExcludeNoPred=on&genreSearch=Search");

        }

        /// <summary>
        /// Looks up the movie id by title, then requests the rating URL with value as the action
        /// value. It returns false when no id is found or any exception occurs. It returns true
        /// once the request completes, without reading the response.
        /// </summary>
        public bool SubmitMovieLenVote(string title,string  value)
        {
            try
            {
                int movieLensId = GetMovieLensIdByTitle(title);
                if (movieLensId == -1) return false;
                // Logs in first if needed, although GetMovieLensIdByTitle may already have done
                // so.
                if (!webclient.IsConnected())
                     webclient.UploadValues(baseUrl + "/login", values); 
      
                webclient.DownloadString((baseUrl + "/img?movieId=" + movieLensId + "&actionType=rate&actionValue=" + value + "&ratingSource=unknown&dimension=&rand=653591"));
                
                return true;
            }
            catch (Exception ex)
            {

                
                return false;
            }
           
        }

        /// <summary>
        /// Returns the id from the first anchor in the search results whose href starts with the
        /// movie detail path, or -1 when none matches.
        /// </summary>
        private int GetMovieLensIdByTitle(string title)
        {
            if(!webclient.IsConnected())
               webclient.UploadValues(baseUrl+"/login", values); 

            string url = baseUrl+"/search?action=newSearch&searchPhrase=" + Uri.EscapeDataString(title) + "&view=print";

            string pageHTML = webclient.DownloadString(url);


            try
            {
                var movielens = new HtmlDocument();
                movielens.OptionOutputAsXml = true;
                movielens.OptionAutoCloseOnEnd = true;

                movielens.LoadHtml(pageHTML);

                 int movielensId;
                 // SelectNodes yields null when the page has no links, so the foreach then throws.
                 // The empty catch turns that into -1, as it does for an id that does not parse.
                 foreach (HtmlNode a in movielens.DocumentNode.SelectNodes("//a[@href]"))
                    {

                        HtmlAttribute movielensAtt = a.Attributes["href"];

                        if (movielensAtt.Value.StartsWith("/movieDetail?movieId="))
                        {

                            // Takes the segment after the first '=', so
                            // "/movieDetail?movieId=1234" gives "1234" and then 1234.
                            movielensId = Convert.ToInt32(movielensAtt.Value.Split('=')[1]);
                            return movielensId;

                        }

                    }
            }
            catch (Exception ex)
            {

            }


                    return -1;
        }



        /// <summary>
        /// Downloads one result page, collects each IMDb id with the alt text of a nearby image,
        /// resolves each id, and returns the resulting list. Login and download errors are not
        /// caught and reach the caller, while parsing errors only cut the scan short.
        /// </summary>
        private List<TheMovieDbInfo> GetMovielensPage(string url)
        {

            List<TheMovieDbInfo> infoList = new List<TheMovieDbInfo>();
            // Maps each IMDb id to the alt text found next to its first link.
            Dictionary<string, string> imdbMap = new Dictionary<string, string>();


            if (!webclient.IsConnected())
                  webclient.UploadValues(baseUrl+ "/login", values); 

           



             string pageHTML = webclient.DownloadString(url);
           

            try
            {
                var movielens = new HtmlDocument();
                movielens.OptionOutputAsXml = true;
                movielens.OptionAutoCloseOnEnd = true;

                movielens.LoadHtml(pageHTML);

                HtmlNodeCollection nodes = movielens.DocumentNode.SelectNodes("//a[@target]");
                // A page without target anchors yields an empty list.
                if (nodes == null) return infoList;
                foreach (HtmlNode a in nodes)
                {
                   
                    HtmlAttribute movielensAtt = a.Attributes["href"];

                    if (movielensAtt != null && movielensAtt.Value.StartsWith("http://akas.imdb.com/title/"))
                    {

                        // Splitting on '/' yields "http:", an empty segment, the host, "title" and
                        // then the id, so element 4 is the IMDb id.
                        string matchingImdb = movielensAtt.Value.Split('/').ElementAt(4);

                        // The image is searched for under the link's grandparent. A missing img or
                        // alt attribute leaves the text null.
                        HtmlNode image = a.ParentNode.ParentNode.Descendants("img").FirstOrDefault();

                        HtmlAttribute posterAtt = image != null ? image.Attributes["alt"] : null;
                       string posterString = posterAtt != null ? posterAtt.Value : null;



                      

          


                        // Only the first occurrence of an id is kept, so duplicate links on the
                        // page do not cause repeated lookups.
                        if (!imdbMap.ContainsKey(matchingImdb)) imdbMap[matchingImdb] = posterString;
                       


                    }
                }

            }
            catch (Exception ex)
            {

            }



                foreach (var id in imdbMap)
                {

                    // BeginInvoke queues the status update on the UI dispatcher without waiting,
                    // so lookups continue while the text changes. The cast requires the main
                    // window to be a MainWindow.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => ((MainWindow)Application.Current.MainWindow).UpdateBusyPlayListText("Getting: " + id.Key)));

                    // Makes one TheMovideDBapi query per id, in sequence, and a null result drops
                    // that id.
                    TheMovieDbInfo info = TheMovideDBapi.Instance.QueryByIMDB(id.Key);

                    if (info != null)
                    {
                        // Entries whose returned title equals the IMDb id are dropped. Kept
                        // entries get the scraped alt text in original_title.
                        if (info.title != id.Key)
                        {
                            info.original_title = id.Value;
                            infoList.Add(info);
                        }
                    }


                }
                //clear out future releases
                if (MySettings.Default.HideFutureReleases)
                {

                    // Iterates over a copy so that removing from infoList does not break the
                    // enumeration. Entries with no release date are kept.
                    foreach (var movie in infoList.ToList())
                    {

                      
                        if (!string.IsNullOrEmpty(movie.release_date))
                        {
                            // Convert.ToDateTime parses with the current culture. A date it cannot
                            // parse throws out of this method, since this loop is outside any try.
                            if (Convert.ToDateTime(movie.release_date) > DateTime.Today)
                                infoList.Remove(movie);
                        }
                    }


                }


          return infoList;
        }
    }


}
