/*
 * Fetches movie and show lists from several rating and catalog services. A tag number or
 * SourceType picks the service, and an index picks the list. HandleTypeSelection runs the fetch on
 * the calling thread and then queues the result onto the WPF dispatcher as a grid's ItemsSource,
 * keeping each service's own item type. GetMoviesBySourceAndTypes instead returns the list to its
 * caller, converting Rotten Tomatoes and Trakt items into TheMovieDbInfo so every branch yields
 * one type. Genre names and IMDB list names come from index lookups into collections held by
 * SourceManager.Instance, so an index only has meaning together with the order of those
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Trackerbird.Tracker;
using System.Windows.Media.Effects;
using MediaWebAPIs;
using ObriLor.Helpers;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Holds no state; both methods are static and call the API singletons afresh on every request.
    /// </summary>
    class SourceSelector
    {
        /// <summary>
        /// listSourceTAG picks the service: 0, 1, 3, 4, 9 and 11 are handled, and any other value
        /// does nothing. listType_SelectedIndex picks the list within that service. The network
        /// call runs before the dispatcher hop, so the calling thread blocks on it and the UI
        /// thread only receives the finished list.
        /// </summary>
        public static void HandleTypeSelection(int listSourceTAG, int listType_SelectedIndex, Xceed.Wpf.DataGrid.DataGridControl gridPlaylist)
        {
            if (listSourceTAG == 0)
            {//Rotten
                // Stays null when the index matches no case, and that null is then assigned to the
                // grid, which empties it.
                List<Movie> res = null;

                // Index order here differs from GetMoviesBySourceAndTypes. Here 0 to 3 are the DVD
                // lists and 4 to 7 the theatre lists, and there it is the reverse, so the same
                // number picks different lists in the two methods.
                switch (listType_SelectedIndex)
                {
                    case 0:
                        res = RottenTomatoesAPI.Instance.GetDvdTopRentals();
                        break;
                    case 1:
                        res = RottenTomatoesAPI.Instance.GetDvdCurrentReleases();
                        break;
                    case 2:
                        res = RottenTomatoesAPI.Instance.GetDvdNewReleases();
                        break;
                    case 3:
                        res = RottenTomatoesAPI.Instance.GetDvdUpcoming();
                        break;
                    case 4:
                        res = RottenTomatoesAPI.Instance.GetBoxOffice();
                        break;
                    case 5:
                        res = RottenTomatoesAPI.Instance.GetInTheatres();
                        break;
                    case 6:
                        res = RottenTomatoesAPI.Instance.GetOpening();
                        break;
                    case 7:
                        res = RottenTomatoesAPI.Instance.GetUpcoming();
                        break;

                }
                // WPF controls may only be changed on their dispatcher thread. BeginInvoke queues
                // the assignment there and returns at once, so the grid updates after this method
                // has returned, using the list captured in res.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridPlaylist.ItemsSource = res;
                }));
            }
            else if (listSourceTAG == 1)
            {//TMDB API V3
                List<TheMovieDbInfo> res = null;

                switch (listType_SelectedIndex)
                {
                    case 0:
                        res = TheMovideDBapi.Instance.GetUpcoming();
                        break;
                    case 1:
                        res = TheMovideDBapi.Instance.GetNowPlaying();
                        break;
                    case 2:
                        res = TheMovideDBapi.Instance.GetPopular();
                        break;
                    case 3:
                        res = TheMovideDBapi.Instance.GetTopRated();
                        break;
                    case 4:
                        // The year is passed as text. With a current year Y, cases 4 and 5 use Y,
                        // cases 6 and 7 use Y-1, and cases 8 and 9 use Y-2, alternating between
                        // top rated and popular.
                        res = TheMovideDBapi.Instance.GetTopRatedForYear(DateTime.Today.Year.ToString());
                        break;
                    case 5:
                        res = TheMovideDBapi.Instance.GetPopularForYear(DateTime.Today.Year.ToString());
                        break;
                    case 6:
                        res = TheMovideDBapi.Instance.GetTopRatedForYear((DateTime.Today.Year - 1).ToString());
                        break;
                    case 7:
                        res = TheMovideDBapi.Instance.GetPopularForYear((DateTime.Today.Year - 1).ToString());
                        break;
                    case 8:
                        res = TheMovideDBapi.Instance.GetTopRatedForYear((DateTime.Today.Year - 2).ToString());
                        break;
                    case 9:
                        res = TheMovideDBapi.Instance.GetPopularForYear((DateTime.Today.Year - 2).ToString());
                        break;
                    default:
                        // Indexes from 10 upward are genres: index 10 maps to the first entry of
                        // genres and 12 to the third. ElementAt throws ArgumentOutOfRangeException
                        // for an index past the end, and for a negative index such as -1, which
                        // arrives here as -11.
                        string genre = SourceManager.Instance.genres.ElementAt(listType_SelectedIndex - 10);
                        res = TheMovideDBapi.Instance.GetMoviesByGenre(genre);
                        break;

                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridPlaylist.ItemsSource = res;
                }));
            }
            else if (listSourceTAG == 3)
            {//Trakt API
                // Movies and shows have different item types, so each case fills only one of the
                // two lists.
                List<TraktApi.TraktMovie> resM = null;
                List < TraktApi.TraktShow> resS = null;
                switch (listType_SelectedIndex)
                {
                    case 0:
                        resM = TraktApi.Instance.GetTrendingMovies();
                        break;
                    case 1:
                        resS = TraktApi.Instance.GetTrendingShows();
                        break;
                    case 2:
                        resM = TraktApi.Instance.GetPopularMovies();
                        break;
                    case 3:
                        resS = TraktApi.Instance.GetPopularShows();
                        break;
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // At most one list is set. If the index matched none of 0 to 3, both are null
                    // and the grid keeps what it showed before.
                    if (resM != null)
                        gridPlaylist.ItemsSource = resM;
                    if (resS != null)
                        gridPlaylist.ItemsSource = resS;
                }));
            }
            else if (listSourceTAG == 4)
            {//IMDB
                // There is no switch here. The index goes straight into typesIMDB to get the list
                // name for the IMDB call, so the IMDB lists are defined entirely by that
                // collection's order, and ElementAt throws for an index outside it.
                string type = SourceManager.Instance.typesIMDB.ElementAt(listType_SelectedIndex);
                List<TheMovieDbInfo> resM = IMDBapi.Instance.GetIMDBByListName(type);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridPlaylist.ItemsSource = resM;
                }));
            }
            else if (listSourceTAG == 9)
            {//METACRITIC    
                List<TheMovieDbInfo> resM = null;
                switch (listType_SelectedIndex)
                {
                    case 0:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreLast90Days();
                        break;
                    case 1:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreAllTimes();
                        break;
                    case 2:
                        resM = MetacriticAPI.Instance.GetMoviesUserscoreLast90Days();
                        break;
                    case 3:
                        resM = MetacriticAPI.Instance.GetMoviesUserscoreAllTimes();
                        break;
                    case 4:
                        // Metacritic takes the year as an int, whereas the TMDB calls take it as
                        // text.
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year);
                        break;
                    case 5:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year - 1);
                        break;
                    case 6:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year - 2);
                        break;
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // An index outside 0 to 6 leaves resM null, and this check then keeps the
                    // current grid contents.
                    if (resM != null)
                        gridPlaylist.ItemsSource = resM;
                }));
            }
            else if (listSourceTAG == 11)
            {//MOVIELENS
                List<TheMovieDbInfo> resM = null;
                switch (listType_SelectedIndex)
                {
                    case 0:
                        resM = MovielensAPI.Instance.GetTopPicksForYou();
                        break;
                    case 1:
                        resM = MovielensAPI.Instance.GetTopPicks2000s();
                        break;
                    case 2:
                        resM = MovielensAPI.Instance.GetTopPicks2010s();
                        break;
                    case 3:
                        resM = MovielensAPI.Instance.GetYourRatings();
                        break;
                    case 4:
                        resM = MovielensAPI.Instance.GetNewestEditions();
                        break;
                    case 5:
                        resM = MovielensAPI.Instance.GetMostOftenRated();
                        break;
                    case 6:
                        resM = MovielensAPI.Instance.GetRandomMovies();
                        break;
                    case 7:
                        resM = MovielensAPI.Instance.GetNewDVD();
                        break;
                    // Indexes from 8 upward land here, but unlike the TMDB genre branch nothing is
                    // subtracted. Index 9 reads typesMovielens[9], so that collection's positions
                    // must line up with the full index, fixed entries included.
                    default://GENRES
                        string g = SourceManager.Instance.typesMovielens[listType_SelectedIndex];
                        resM = MovielensAPI.Instance.SearchByGenre(g);
                        break;
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (resM != null)
                        gridPlaylist.ItemsSource = resM;
                }));
            }
        }

        /// <summary>
        /// Uses the same services as HandleTypeSelection, chosen by SourceType instead of a tag
        /// number. It returns the list to the caller and never touches the UI. It returns an empty
        /// list for sources with no branch below and for a Trakt index outside 0 to 3. Metacritic
        /// returns null for an index outside 0 to 6.
        /// </summary>
        public static List<TheMovieDbInfo> GetMoviesBySourceAndTypes(SourceType source, int listType)
        {
            //Rotten
            if (source == SourceType.RottenTomatoes)
            {
                // Starts as an empty list, so an index outside 0 to 7 converts to an empty result
                // instead of reaching Select on null.
                List<Movie> resM = new List<Movie>();
                switch (listType)
                {
                    case 0:
                        resM = RottenTomatoesAPI.Instance.GetBoxOffice();
                        break;
                    case 1:
                        resM = RottenTomatoesAPI.Instance.GetInTheatres();
                        break;
                    case 2:
                        resM = RottenTomatoesAPI.Instance.GetOpening();
                        break;
                    case 3:
                        resM = RottenTomatoesAPI.Instance.GetUpcoming();
                        break;
                    case 4:
                        resM = RottenTomatoesAPI.Instance.GetDvdTopRentals();
                        break;
                    case 5:
                        resM = RottenTomatoesAPI.Instance.GetDvdCurrentReleases();
                        break;
                    case 6:
                        resM = RottenTomatoesAPI.Instance.GetDvdNewReleases();
                        break;
                    case 7:
                        resM = RottenTomatoesAPI.Instance.GetDvdUpcoming();
                        break;
                }

                // Each Rotten item is copied field by field. The title fills both title fields,
                // the year becomes release_date text and the profile poster goes into
                // backdrop_path. The id text is parsed with Convert.ToInt32, so "771" becomes 771,
                // and a non-numeric id throws FormatException.
                return resM.Select(s => new TheMovieDbInfo()
                {
                    title = s.title, 
                    original_title = s.title,
                    id = Convert.ToInt32(s.id), 
                    release_date = s.year.ToString(),
                    backdrop_path = s.posters.profile
                })
                    .ToList<TheMovieDbInfo>();
            }

            //TheMovieDB
            else if (source == SourceType.TheMovieDB)
            {
                // This initial empty list is replaced in every branch, because the default branch
                // covers all indexes from 10 up.
                List<TheMovieDbInfo> resM = new List<TheMovieDbInfo>();
                switch (listType)
                {
                    case 0:
                        resM = TheMovideDBapi.Instance.GetUpcoming();
                        break;
                    case 1:
                        resM = TheMovideDBapi.Instance.GetNowPlaying();
                        break;
                    case 2:
                        resM = TheMovideDBapi.Instance.GetPopular();
                        break;
                    case 3:
                        resM = TheMovideDBapi.Instance.GetTopRated();
                        break;
                    case 4:
                        resM = TheMovideDBapi.Instance.GetTopRatedForYear(DateTime.Today.Year.ToString());
                        break;
                    case 5:
                        resM = TheMovideDBapi.Instance.GetPopularForYear(DateTime.Today.Year.ToString());
                        break;
                    case 6:
                        resM = TheMovideDBapi.Instance.GetTopRatedForYear((DateTime.Today.Year - 1).ToString());
                        break;
                    case 7:
                        resM = TheMovideDBapi.Instance.GetPopularForYear((DateTime.Today.Year - 1).ToString());
                        break;
                    case 8:
                        resM = TheMovideDBapi.Instance.GetTopRatedForYear((DateTime.Today.Year - 2).ToString());
                        break;
                    case 9:
                        resM = TheMovideDBapi.Instance.GetPopularForYear((DateTime.Today.Year - 2).ToString());
                        break;
                    default:
                        // Same genre offset as the grid version: listType 10 reads the first entry
                        // of genres.
                        string genre = SourceManager.Instance.genres.ElementAt(listType - 10);
                        resM = TheMovideDBapi.Instance.GetMoviesByGenre(genre);
                        break;
                }
                return resM;
            }

            //Trakt
            else if (source == SourceType.Trakt)
            {
                List<TraktApi.TraktMovie> resM = null;
                List<TraktApi.TraktShow> resS = null;
                switch (listType)
                {
                    case 0:
                        resM = TraktApi.Instance.GetTrendingMovies();
                        break;
                    case 1:
                        resS = TraktApi.Instance.GetTrendingShows();
                        break;
                    case 2:
                        resM = TraktApi.Instance.GetPopularMovies();
                        break;
                    case 3:
                        resS = TraktApi.Instance.GetPopularShows();
                        break;
                }

                // Trakt items carry their TMDB id in ids.tmdb, which becomes the id here. Movies
                // use the medium poster and shows the thumb as backdrop_path.
                if (resM != null)
                    return resM.Select(s => new TheMovieDbInfo() { title = s.title, id = s.ids.tmdb, backdrop_path = s.images.poster.medium }).ToList<TheMovieDbInfo>();

                // If neither list was set, control leaves this branch and reaches the empty list
                // at the end of the method.
                if (resS != null)
                    return resS.Select(s => new TheMovieDbInfo() { title = s.title, id = s.ids.tmdb, backdrop_path = s.images.poster.thumb }).ToList<TheMovieDbInfo>();
            }

            //IMDB
            else if (source == SourceType.IMDB)
            {

                // The index goes straight into typesIMDB with no switch, as in the grid version.
                string type = SourceManager.Instance.typesIMDB.ElementAt(listType);
                return IMDBapi.Instance.GetIMDBByListName(type);
            }

            //Metacritic    
            else if (source == SourceType.Metacritic)
            {
                List<TheMovieDbInfo> resM = null;
                switch (listType)
                {
                    case 0:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreLast90Days();
                        break;
                    case 1:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreAllTimes();
                        break;
                    case 2:
                        resM = MetacriticAPI.Instance.GetMoviesUserscoreLast90Days();
                        break;
                    case 3:
                        resM = MetacriticAPI.Instance.GetMoviesUserscoreAllTimes();
                        break;
                    case 4:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year);
                        break;
                    case 5:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year - 1);
                        break;
                    case 6:
                        resM = MetacriticAPI.Instance.GetMoviesMetascoreByYear(DateTime.Today.Year - 2);
                        break;
                }
                // Null when listType is outside 0 to 6.
                return resM;
            }

            //Movielens   
            else if (source == SourceType.movielens)
            {
                List<TheMovieDbInfo> resM = null;
                switch (listType)
                {
                    case 0:
                        resM = MovielensAPI.Instance.GetTopPicksForYou();
                        break;
                    case 1:
                        resM = MovielensAPI.Instance.GetTopPicks2000s();
                        break;
                    case 2:
                        resM = MovielensAPI.Instance.GetTopPicks2010s();
                        break;
                    case 3:
                        resM = MovielensAPI.Instance.GetYourRatings();
                        break;
                    case 4:
                        resM = MovielensAPI.Instance.GetNewestEditions();
                        break;
                    case 5:
                        resM = MovielensAPI.Instance.GetMostOftenRated();
                        break;
                    case 6:
                        resM = MovielensAPI.Instance.GetRandomMovies();
                        break;
                    case 7:
                        resM = MovielensAPI.Instance.GetNewDVD();
                        break;
                    default://GENRES
                        // The full listType is used as the position, with no offset for the eight
                        // fixed lists.
                        string g = SourceManager.Instance.typesMovielens[listType];
                        resM = MovielensAPI.Instance.SearchByGenre(g);
                        break;
                }
                return resM;
            }
            // Reached for any SourceType without a branch above, and by the Trakt branch when
            // listType matched none of its cases.
            return new List<TheMovieDbInfo>();
        }
    }
}
