/*
 * Drives a desktop app that downloads torrents through an engine singleton, keeps their status in
 * a RavenDB document store and serves the files over DLNA. A chain of startup tasks loads stored
 * torrents into the shared Program.Movies list, binds it to the grid and starts the engine and
 * server. Timers then poll the engine, refresh statuses and pause torrents that are buffered
 * enough. Menu handlers act on the selected torrent's info hash, and discovery searches and list
 * loads run on background workers. After the first load, Program.Movies is changed on the UI
 * thread but also read from timer threads, and closing saves it before the engine is stopped.
 */
using NetFwTypeLib;
using DralaFen.SimpleDlna.Server;
using DralaFen.SimpleDlna.Utilities;
using OpenSubtitlesDotNET;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using TorrentDLNA.Server;
using Trackerbird.Tracker;
using ObriLor;
using ObriLor.DataModel;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using WpfControls.Editors;
using Xceed.Wpf.DataGrid;
using System.Timers;
using Timer = System.Threading.Timer;
using System.Collections.Specialized;
using System.Web;

namespace ObriLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The timers are kept in fields because a System.Threading.Timer with no live reference
        /// can be garbage-collected and stop firing. Their callbacks run on thread-pool threads, so
        /// any callback that touches controls has to go through the Dispatcher.
        /// </summary>
        Timer timerRefresh;
        Timer timerDelete;
        Timer timerStatus;
        Timer timerDeleteUnwanted;
        Timer timerGenerate;
        Timer timerLicense;
        /// <summary>
        /// Tray icon built by SetupNotificationIcon. Until then it is null, and OnStateChanged
        /// returns early.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifIcon;
        /// <summary>
        /// Time the last refresh ended. RefreshData skips any tick that comes less than
        /// SecondsRefresh seconds after it.
        /// </summary>
        private DateTime lastRefresh = DateTime.Now;       
        /// <summary>
        /// Static, so it serializes refreshes across every MainWindow instance and every timer
        /// thread, not just one window.
        /// </summary>
        static Mutex mutexRefresh = new Mutex();
        static DralaFen.SimpleDlna.Utilities.Logging logger = new DralaFen.SimpleDlna.Utilities.Logging();       
        /// <summary>
        /// Set by StartupSequence as soon as its tasks are queued, before they have run.
        /// RefreshData does nothing while it is false.
        /// </summary>
        private bool StartupCompleted = false;
        /// <summary>
        /// Makes AutoFitMovieGrid queue its column fitting only once.
        /// </summary>
        private bool _fitted = false;
        /// <summary>
        /// Set when closing starts, so a refresh tick that arrives during shutdown returns at once.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// True while the download popup is open. The polling loop started in mnuAddFile_Click runs
        /// until it turns false.
        /// </summary>
        private bool downloadPopupOpen = false;

        public MainWindow()
        {
            try
            {
                // A failure while building the controls is shown in a message box but does not
                // stop the rest of startup. Logging, discovery, the startup chain and the timers
                // are still set up.
                try
                {
                    InitializeComponent();
                    this.languageList.ItemsSource = ObriLor.Helpers.OpenSubtitlesAPI.ListLanguages;
                    // The engine picker gets a fixed list of names here, not a list from settings.
                    this.torrentEngineList.ItemsSource = new List<string>(){ "KICKASS", "YTS", "TPB", "TORRENTZ","133X"};
                }
                catch (Exception e)
                {
                    // An error without an inner exception shows its own message only.
                    MessageBox.Show("error initalizing obrilor:" + e.Message + "\n" + e.InnerException?.Message);
                }            
                // Logging is given this window's Dispatcher. Device discovery starts before
                // StartupSequence, and StartupSequence returns as soon as its tasks are queued.
                TorrentDLNA.TVLogger.Setup.SetupLogging(this.Dispatcher);
                ObriLor.Helpers.UPNPapi.Instance.StartDiscovery();         
                StartupSequence();    

                // Status icons and data refresh both tick every SecondsRefresh seconds, starting
                // one period after construction. With a setting of 30, the first status check
                // comes about 30 s after start.
                timerStatus = new Timer
                    (TestProcessState, null,
                     TimeSpan.FromSeconds(MySettings.Default.SecondsRefresh),
                     TimeSpan.FromSeconds(MySettings.Default.SecondsRefresh));
            
                timerRefresh = new Timer
                    (RefreshData, null,
                     TimeSpan.FromSeconds(MySettings.Default.SecondsRefresh),
                     TimeSpan.FromSeconds(MySettings.Default.SecondsRefresh));

           
                timerGenerate = new Timer
                    (GenerateStatusImage, null,
                     TimeSpan.FromSeconds(60),
                     TimeSpan.FromSeconds(60));

                // The licence check first runs 15 s after start and then once a day.
                timerLicense = new Timer
                    (HandleLicense, null,
                     TimeSpan.FromSeconds(15),
                     TimeSpan.FromDays(1));
           
                // Unwanted-file cleanup runs every minute. Old-file deletion runs every
                // HoursToDeleteOldFiles hours, for example every 24 h with a setting of 24.
                timerDeleteUnwanted = new Timer
                    (FileSystemHandler.DeleteUnwantedFiles, null,
                     TimeSpan.FromSeconds(60),
                     TimeSpan.FromSeconds(60));


                timerDelete = new Timer
                   (FileSystemHandler.DeleteOldFiles, null,
                    TimeSpan.FromHours(MySettings.Default.HoursToDeleteOldFiles),
                    TimeSpan.FromHours(MySettings.Default.HoursToDeleteOldFiles));

                // GetCommandLineArgs puts the program path at index 0, so a count above 1 means an
                // argument was passed. The first argument goes to
                // RegistryHandler.HandleManuallyAddedMagnet, and when that returns true this
                // window closes right after construction.
                if (System.Environment.GetCommandLineArgs().Count() > 1 && 
                    RegistryHandler.HandleManuallyAddedMagnet(System.Environment.GetCommandLineArgs()[1]))
                {
                    this.Close();
                }

                SetupNotificationIcon();
            }
            catch (Exception f)
            {
                // Any failure after the controls are built is logged and the window is closed.
                logger.Error("Error while starting ObriLor: " + f.Message);
                this.Close();
            }
        }

        /// <summary>
        /// Six tasks run here: the store is read on a pool thread, then the grid is bound on the UI
        /// thread, then the engine and server start, then trailers and subtitles are fetched for
        /// each torrent, then the busy view is cleared on the UI thread, and last the tracker
        /// library starts. Each waits for the one before it. The method itself returns at once, so
        /// StartupCompleted is set while the tasks are still running.
        /// </summary>
        private void StartupSequence()
        {
            this.BusyTopView.BusyContent = "Connecting to data store";
            this.BusyTopView.IsBusy = true;
            var startDb = Task.Factory.StartNew(() =>
            {
                try
                {
                    var session = RavenDB.Instance.dbStore.OpenSession();
                    // Program.Movies is replaced with a new empty list before the store is read,
                    // so code on other threads can see a non-null list that is still filling.
                    Program.Movies = new BindingList<ObriLor.Torrents.TorrentStatus>();
                    List<ObriLor.Torrents.TorrentStatus> fromDb = session.Query<ObriLor.Torrents.TorrentStatus>().ToList();
                    
                    foreach (var tor in fromDb)
                    {
                        // Stored documents whose info hash is already in the list are skipped, so
                        // each hash appears once. For example, two stored records with the same
                        // hash give one entry: the first one the query returned.
                        if (Program.Movies.FirstOrDefault(n => n.InfoHash == tor.InfoHash) == null)
                        {
                            Program.Movies.Add(tor);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A store that cannot be opened ends startup. The message is shown and the
                    // window is closed through the Dispatcher, because this runs on a pool thread.
                    MessageBox.Show("Error initializing data store, already running?", e.Message);
                    this.Dispatcher.Invoke(new Action(() => this.Close()));
                }
            }
            );
            // This step runs on the UI thread because it sets grid sources. Its scheduler is taken
            // from the context of the constructor, which is on the UI thread.
            var loadMoviesTitles = startDb.ContinueWith(x =>
            {
                //handle null, ugly
                foreach (ObriLor.Torrents.TorrentStatus t in Program.Movies)
                {
                    // Null titles and poster paths become empty strings before the list is bound,
                    // so the title sort and the filters always see a string.
                    if (t.MovieInfo.title == null)
                    {
                        t.MovieInfo.title = "";
                    }
                    if (t.MovieInfo.poster_path == null)
                    {
                        t.MovieInfo.poster_path = "";
                    }
                }

                // The grid binds to a view over Program.Movies, so items added to or removed from
                // that list appear in the grid or leave it.
                var source = new DataGridCollectionViewSource
                {
                    AutoFilterMode = AutoFilterMode.And,
                    DistinctValuesConstraint = DistinctValuesConstraint.All,  // Do not constraint the filter list content.
                    AutoCreateItemProperties = true,            // Update the filter list content as items are added and removed from the source.
                    Source = Program.Movies
                };                
                // Sorting on the title column uses CompareTitles instead of plain string order.
                DataGridItemProperty titleProperty = new DataGridItemProperty("MovieInfo.title", typeof(string));  
                titleProperty.SortComparer = new CompareTitles();
                source.ItemProperties.Add(titleProperty);

                gridTorrents.ItemsSource = source.View;                
                gridEvents.ItemsSource = ((App)Application.Current).Events;
                this.BusyTopView.BusyContent = "Reloading movies from storage";
                this.BusyTopView.IsBusy = true;
            }
            , TaskScheduler.FromCurrentSynchronizationContext());


            // No scheduler is given here. The constructor is not inside a task, so this step and
            // the trailer step run on the default pool scheduler, off the UI thread.
            var start = loadMoviesTitles.ContinueWith((x) =>
            {
                FileSystemHandler.CreateFolders();
                LibTorrent.Instance.StartClient();
                // ReloadMoviesFromTable adds each loaded hash to the engine that was just started.
                ReloadMoviesFromTable();
                // startDb has already ended, because loadMoviesTitles ran after it, so Wait
                // returns at once.
                startDb.Wait();
                Program.StartServer(new string[] { });
                System.Net.WebClient wc = new System.Net.WebClient();
                // Sends the local host port to a remote admin endpoint and logs the reply. If the
                // request fails, this task faults, but the later tasks still run: ContinueWith
                // with no options runs its continuation whatever the outcome of the task before.
                string r = wc.DownloadString("http://www.mediahub.example/admin/SetLocalHostPort?localhostport=" + Program.LocalHostPort());
                logger.Info("Local host port set:" + Program.LocalHostPort() + " " + r);
            }
            );

            var applyBackground = start.ContinueWith(x =>
            {                
                // The loop iterates a snapshot, because refreshes on the UI thread can add to
                // Program.Movies while this loop runs on a pool thread.
                foreach (ObriLor.Torrents.TorrentStatus mov in Program.Movies.ToList())
                {
                    try
                    {
                        // The busy text is set through the Dispatcher because this code runs on a
                        // pool thread. BeginInvoke does not wait, so the text can lag behind the
                        // work.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            ((MainWindow)(System.Windows.Application.Current.MainWindow)).UpdateBusyTopView("Loading: " + mov.Name);
                        }));
                        if (ObriLor.Helpers.YouTube.Instance.StartDownloadYouTubeTrailer(mov))
                        {
                            logger.Info("Downloading YouTube trailer for: " + mov.Name);
                        }
                        
                        ObriLor.Helpers.OpenSubtitlesAPI.Instance.DownloadSubtitles(mov);
                        
                    }
                    catch (Exception ev)
                    {
                        // A failure on one torrent is logged and the loop goes on to the next.
                        logger.Error("Error generating staus:" + ev.Message);
                    }
                }
            }
            );

            // Back on the UI thread, the busy view is cleared once every torrent has been handled.
            var stopBusyIndicator = applyBackground.ContinueWith(x=>
            {
                this.BusyTopView.IsBusy = false;
            }
            , TaskScheduler.FromCurrentSynchronizationContext());


            var TrackerStart = stopBusyIndicator.ContinueWith(x =>
            {
                try
                {
                    // The tracker library is started with the executable's product version. Any
                    // failure is only logged.
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);                   
                
                    TBConfig l_Config = new TBConfig(
                        "http://YOUR_ACCOUNT.tbnet1.com",
                        "YOUR_TRACKERBIRD_PRODUCT_ID",
                        fileVersionInfo.ProductVersion, "0", false);
                    Trackerbird.Tracker.App.Start(l_Config);
                }
                catch (Exception e)
                {
                    logger.Error("Error starting trackerbird:" + e.Message);
                }
            
            }
            );
            this.StartupCompleted = true;            
        }
       
        private void CommandBinding_Minimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        private void CommandBinding_Maximize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
        }
        private void CommandBinding_Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A double-click switches between maximized and normal. A single left press drags the
        /// window. DragMove throws unless the left button is down, hence the button check.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                this.WindowState = (this.WindowState == WindowState.Maximized)
                     ? WindowState.Normal : WindowState.Maximized;
            else if (e.ChangedButton == MouseButton.Left)    
                this.DragMove();
        }

        /// <summary>
        /// Brings the store in line with Program.Movies in two passes. First, stored documents
        /// whose hash is still in the list take that item's values, and the rest are deleted. Then
        /// list items with no stored document are added. For example, with A and B stored and a
        /// list of B and C, B is updated, A is deleted and C is stored.
        /// </summary>
        private void SaveAllMovies()
        {
            //remove ones that are no longer on the list first
            var session = RavenDB.Instance.dbStore.OpenSession();
            
            List<ObriLor.Torrents.TorrentStatus> fromDb = session.Query<ObriLor.Torrents.TorrentStatus>().ToList();
            foreach (ObriLor.Torrents.TorrentStatus tor in fromDb)
            {                
                var curr = Program.Movies.FirstOrDefault(s => s.InfoHash == tor.InfoHash);
                if (curr != null)
                {
                    // tor was loaded by this session, so SaveChanges writes whatever Copy changes
                    // on it.
                    tor.Copy(curr);
                }
                else
                {
                    session.Delete<ObriLor.Torrents.TorrentStatus>(tor);                    
                }
            }
            session.SaveChanges();

            // fromDb still holds the documents deleted above, but their hashes are no longer in
            // the list, so this check only matches documents that were kept.
            foreach (ObriLor.Torrents.TorrentStatus mov in Program.Movies)
            {
                if (!fromDb.Any(s => s.InfoHash == mov.InfoHash))
                {                                            
                    session.Store(mov);
                }
            }            
            session.SaveChanges();
        }

        /// <summary>
        /// Deletes every stored torrent document in one session and leaves Program.Movies as it is.
        /// </summary>
        private void DeleteAll()
        {
            var session = RavenDB.Instance.dbStore.OpenSession();
            List<ObriLor.Torrents.TorrentStatus> fromDb = session.Query<ObriLor.Torrents.TorrentStatus>().ToList();
            foreach (ObriLor.Torrents.TorrentStatus tor in fromDb)
            {
                session.Delete<ObriLor.Torrents.TorrentStatus>(tor);
            }
            session.SaveChanges();
        }

        /// <summary>
        /// Each step runs only if the one before it succeeded. A demo licence is generated, then
        /// validated, and then, for a licence that is not a demo, validated online with the three
        /// credential settings that btnActivatePop_Click saves. This runs on a timer thread.
        /// </summary>
        public void HandleLicense(object state)
        {
            Tuple<bool, string> result = LicenseHelper.generateDemoLicense();
            if (result.Item1)
                result = LicenseHelper.ValidateLicense();
            if (result.Item1 && !LicenseHelper.isDemo)
                result = LicenseHelper.OnlineValidate(MySettings.Default.PayPalUsername,
                    MySettings.Default.PayPalPassword, MySettings.Default.PayPalTransactionId);
        }

        /// <summary>
        /// Builds the tray icon with a Quit item that closes the window. Failures while loading the
        /// icon or menu are swallowed, and the click handlers below are attached either way.
        /// </summary>
        void SetupNotificationIcon()
        {
            notifIcon = new System.Windows.Forms.NotifyIcon();
            
            try
            {
                notifIcon.Icon = new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/resources/obrilor.ico")).Stream);
                notifIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[]
                {
                  new System.Windows.Forms.MenuItem("Quit", (sender, args)=>{ this.Close(); } )
                });
            }
            catch (Exception)
            {
            }
            // Clicking the balloon or the icon shows the window and sets it to Normal.
            // OnStateChanged then hides the tray icon again.
            notifIcon.BalloonTipClicked += delegate(object sender, EventArgs args)
                {
                    Show();
                    WindowState = WindowState.Normal;
                };
            notifIcon.Click += delegate(object sender, EventArgs args)
            {
                Show();
                WindowState = WindowState.Normal;
            };
        }

        /// <summary>
        /// Minimizing hides the window and shows the tray icon with a balloon that lasts half a
        /// second. Any other state hides the icon. While notifIcon is still null, the method
        /// returns before base.OnStateChanged is called.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (notifIcon == null)
            {
                return;
            }
            if (WindowState == WindowState.Minimized)
            {
                notifIcon.Visible = true;
                notifIcon.ShowBalloonTip(500, "ObriLor", "ObriLor is right here, enabling your TV", System.Windows.Forms.ToolTipIcon.None);
                Hide();
            }
            else
            {
                notifIcon.Visible = false;
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Timer callback. It marshals to the UI thread because the image controls belong to the
        /// window, then shows ThumbsUp or ThumbsDown for the torrent engine and for
        /// Program.IsStarted.
        /// </summary>
        public void TestProcessState(object state)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (LibTorrent.Instance.IsStarted)
                {
                    statusTorrent.Source = (System.Windows.Media.ImageSource)this.FindResource("ThumbsUp");
                }
                else
                {
                    statusTorrent.Source = (System.Windows.Media.ImageSource)this.FindResource("ThumbsDown");

                }
                if (Program.IsStarted())
                {
                    statusDLNA.Source = (System.Windows.Media.ImageSource)this.FindResource("ThumbsUp");
                }
                else
                {
                    statusDLNA.Source = (System.Windows.Media.ImageSource)this.FindResource("ThumbsDown");

                }
            }));
        }

        private void GenerateStatusImage(object state)
        {
        }

        /// <summary>
        /// Periodic refresh. It copies engine statuses into the list, pauses torrents that are
        /// buffered enough, and fits the grid on the first run.
        /// </summary>
        private void RefreshData(object state)
        {

            // The whole time since the last refresh is compared, for example 75 s with 75.
            if ((DateTime.Now - this.lastRefresh).TotalSeconds < MySettings.Default.SecondsRefresh || this.isClosing || Application.Current == null || Program.Movies == null || !this.StartupCompleted)
            {
                // The method returns on early ticks, while closing, before the application or the
                // list exists, and before startup is queued. lastRefresh is stamped after the work
                // ends. With 30 s and a refresh that takes 2 s, the next tick sees only 28 s and
                // returns, so refreshes happen on about every second tick.
                return;
            }
            // The static mutex lets only one refresh run at a time when timer ticks overlap. It is
            // released in finally, so an error in the refresh is logged and frees it.
            mutexRefresh.WaitOne();
            try
            {
                // The busy text is queued with BeginInvoke, and the refresh continues without
                // waiting for it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.BusyTorrentGrid.BusyContent = "Updating statuses";
                    this.BusyTorrentGrid.IsBusy = true;
                }));
                // Statuses are updated first. Their Dispatcher calls are synchronous, so
                // PauseBufferedTorrents reads the new Buffered and Progress values.
                UpdateMovieListFromLibTorrent();
                this.PauseBufferedTorrents();
                // A copy of the list is passed. Columns are fitted only on the first call that
                // gets this far.
                AutoFitMovieGrid(Program.Movies.ToList());
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.BusyTorrentGrid.IsBusy = false;
                }));
            }
            catch (Exception e)
            {
                logger.Error("Error refreshing data:" + e.Message);
            }
            finally
            {
                mutexRefresh.ReleaseMutex();
            }
            // Stamped after the mutex is released, even when the refresh failed.
            this.lastRefresh = DateTime.Now;
                   
        }

               

        /// <summary>
        /// Picks a tool-tip resource by the exact runtime type of the row's item, so subclasses do
        /// not match. Trakt movies and shows share one tool-tip. Rows of any other type keep the
        /// tool-tip they already had.
        /// </summary>
        private void SourceToolTipOpening(object sender, ToolTipEventArgs e)
        {            
            DataRow row = (DataRow)sender;
            if (row.DataContext == null)
            {
                return;
            }
            Type t = row.DataContext.GetType();
            if (t == typeof(Movie))
            {
                System.Windows.Controls.ToolTip toolTip = (System.Windows.Controls.ToolTip)Application.Current.Resources["RottenTomatoesToolTip"];
                row.ToolTip = toolTip;
            }

            if (t == typeof(ObriLor.Helpers.ThePirateBayAPI.TPBInfo))
            {
                System.Windows.Controls.ToolTip toolTip = (System.Windows.Controls.ToolTip)Application.Current.Resources["TPBToolTip"];
                row.ToolTip = toolTip;
            }

            if (t == typeof(TraktApi.TraktMovie))
            {
                System.Windows.Controls.ToolTip toolTip = (System.Windows.Controls.ToolTip)Application.Current.Resources["TraktToolTip"];
                row.ToolTip = toolTip;
            }

            if (t == typeof(TraktApi.TraktShow))
            {
                System.Windows.Controls.ToolTip toolTip = (System.Windows.Controls.ToolTip)Application.Current.Resources["TraktToolTip"];
                row.ToolTip = toolTip;
            }

            if (t == typeof(TheMovieDbInfo))
            {
                System.Windows.Controls.ToolTip toolTip = (System.Windows.Controls.ToolTip)Application.Current.Resources["TheMovieDBToolTip"];
                row.ToolTip = toolTip;
            }
        }


        /// <summary>
        /// Torrents already in Program.Movies get the client's status copied onto them. New hashes
        /// get metadata looked up, are added and saved, and trailers and subtitles are fetched one
        /// minute later. The grid shows Program.Movies, so it and its torrents are changed on the
        /// UI thread, and searched in a copy.
        /// </summary>
        private void UpdateMovieListFromLibTorrent()
        {
            // Nothing happens before the engine reports that it has started, or while it reports
            // no torrents.
            if (!LibTorrent.Instance.IsStarted)
            {
                return;
            }
            List<TorrentStatus> updatedStatusList = LibTorrent.Instance.Statuses();
            if (updatedStatusList.Count() == 0)
            {
                return;
            }
            foreach (TorrentStatus updated in updatedStatusList)
            {                
                TorrentStatus currentStatus = Program.Movies.ToList().Where(n => n.InfoHash == updated.InfoHash)
                    .FirstOrDefault();
                if (currentStatus != null)
                {
                    try
                    {
                        // When the engine reports a different file count from the one in the list,
                        // the torrent is registered again with Program.RegisterTorrentInLookups
                        // before its status is copied.
                        if (updated.Files.Count != currentStatus.Files.Count)
                        {
                            Program.RegisterTorrentInLookups(updated);
                        }
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            currentStatus.Copy(updated);
                            // Buffered is worked out from the piece bitfield. Progress gets a " %"
                            // suffix for display, and PauseBufferedTorrents strips that suffix
                            // before parsing.
                            currentStatus.Buffered = RegistryHandler.CalcBuffered(updated.BitField);
                            currentStatus.Progress = updated.Progress + " %";
                        }));
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error updating movie info:" + e.Message);
                    }

                    continue;
                }
                //not in movies, get external data                
                int season = 0;
                int episode = 0;
                string title = string.Empty;
                // Episode names are tried first, then season names, then plain movie titles, so a
                // name that matches both TV formats gets episode details.
                if (FileSystemHandler.IsTVepisodeFormat(updated.Name, out season, out episode, out title))
                {
                    TVSeriesHelper.SetEpisodeDetails(updated, season, episode, title);
                }
                else if (FileSystemHandler.IsTVseasonFormat(updated.Name, out season))
                {
                    TVSeriesHelper.SetSeriesDetails(updated, season);
                }
                else
                {
                    var t = GetTitleFromFilename(updated.Name);
                    if (string.IsNullOrEmpty(t))
                    {
                        // A name that cleans to an empty title is not added. Because it is still
                        // missing from the list, the next refresh tries it again.
                        continue;
                    }
                    // Movie metadata comes from two separate lookups on the cleaned title.
                    updated.MovieInfo = TheMovideDBapi.Instance.QuerySingle(t);
                    updated.RTInfo = RottenTomatoesAPI.Instance.QuerySingle(t);
                }
                try
                {
                    // The torrent is added and saved on the UI thread because the grid is bound to
                    // the list. Invoke waits, so the store already holds the new torrent when the
                    // one-shot timer below starts.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Program.Movies.Add(updated);
                        this.SaveAllMovies();
                    }));
                    // The System.Timers.Timer fires once, 60 s later, so metadata generation runs
                    // once for this torrent.
                    System.Timers.Timer t = new System.Timers.Timer(60000) { AutoReset = false };
                    t.Elapsed += (object o, ElapsedEventArgs e) =>
                    {
                        try
                        {
                            this.GenerateMetaDataForTorrent(updated);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Error generating MetaData for torrent : " + updated.Name + " : " + ex.Message);                            
                        }                       
                    };
                    t.Start();
                }
                catch (Exception e)
                {
                    logger.Error("Error adding movie to queue:" + e.Message);
                }

            }
        }

        /// <summary>
        /// Cuts a release name down to a searchable title. Dots become spaces, then a bracketed
        /// year and everything after it are removed, then any four digits and what follows, then
        /// bracketed text, then "dvd" in any case and what follows. For example,
        /// "The.Movie.2012.720p.mkv" becomes "The Movie 2012 720p mkv", and the four-digit rule
        /// leaves "The Movie " with a trailing space.
        /// </summary>
        private static string GetTitleFromFilename(string filename)
        {
            var periods = filename.Replace(".", " ");
            var s1 = Regex.Replace(periods, @"\(\d\d\d\d\).*", "");
            var s2 = Regex.Replace(s1, @"\d\d\d\d.*", "");
            var s3 = Regex.Replace(s2, @"[\[\(].+?[\]\)]", "");
            var s4 = Regex.Replace(s3, @"[Dd][Vv][Dd].*", "");
            // In this pattern only the 1080i alternative also removes what follows it. A 720p or
            // 1080p token is removed on its own.
            var s5 = Regex.Replace(s4, @"720p|1080p|1080i.*", "");
            return s5;
        }

        /// <summary>
        /// Runs on the one-shot timer's thread a minute after a new torrent is added. Each success
        /// is logged, and exceptions reach the catch in the timer handler.
        /// </summary>
        private void GenerateMetaDataForTorrent(TorrentStatus updated)
        {
            if (ObriLor.Helpers.YouTube.Instance.StartDownloadYouTubeTrailer(updated))
            {
                logger.Info("Downloading YouTube trailer for: " + updated.Name);
            }
            if (ObriLor.Helpers.OpenSubtitlesAPI.Instance.DownloadSubtitles(updated))
            {
                logger.Info("Downloaded subtitles for: "+updated.Name);
            }
        }

        /// <summary>
        /// Toggles the settings tab. Hiding it selects the first tab, so the hidden tab is not left
        /// selected.
        /// </summary>
        private void btnSettingsClicked(object sender, RoutedEventArgs e)
        {
            if (this.tabItemSettings.Visibility == System.Windows.Visibility.Visible)
            {
                this.tabItemSettings.Visibility = Visibility.Hidden;
                this.tabControl.SelectedIndex = 0;
            }
            else
            {
                this.tabItemSettings.Visibility = Visibility.Visible;
                this.tabItemSettings.IsSelected = true;                
            }

        }

        /// <summary>
        /// Same toggle for the logs tab.
        /// </summary>
        private void btnLogsClicked(object sender, RoutedEventArgs e)
        {
            if (this.tabItemLogs.Visibility == System.Windows.Visibility.Visible)
            {
                this.tabItemLogs.Visibility = Visibility.Hidden;
                this.tabControl.SelectedIndex = 0;
                
            }
            else
            {
                this.tabItemLogs.Visibility = Visibility.Visible;
                this.tabItemLogs.IsSelected = true;
            }
        }

        /// <summary>
        /// Right-clicking selects the row, so the context-menu handlers, which read SelectedItem,
        /// act on the row that was clicked.
        /// </summary>
        private void MouseRightButtonUpHandler(object sender, RoutedEventArgs e)
        {
            DataRow row = (DataRow)sender;
            this.gridTorrents.SelectedItem = row.DataContext;            
        }

        private void MouseRightButtonUpHandlerPlayList(object sender, RoutedEventArgs e)
        {
            DataRow row = (DataRow)sender;
            this.gridPlaylist.SelectedItem = row.DataContext;                       
        }

        private void MouseLeftButtonUpHandlerPlayList(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item is not a TorrentStatus,
        /// because the failed cast is caught.
        /// </summary>
        private string GetInfoHashFromCurrentRow()
        {
            try
            {
                if (gridTorrents.SelectedItem == null)
                {
                    return null;
                }
                TorrentStatus row = (TorrentStatus)gridTorrents.SelectedItem;
                return row.InfoHash;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            mnuOpenFolder_Click_1(sender, e);
        }


        /// <summary>
        /// Opens the torrent's download folder. A single-file torrent's folder is its name without
        /// the extension, for example "Film.mkv" gives MoviesFolder\Film. A multi-file torrent uses
        /// the name as it is.
        /// </summary>
        private void mnuOpenFolder_Click_1(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                string dlFolder = MySettings.Default.MoviesFolder;
                TorrentStatus ts = Program.Movies.FirstOrDefault(n => n.InfoHash == hash);
                if (ts == null)
                {
                    return;
                }
                string filename = ts.Name;
                if (ts.Files.Count == 1)
                {
                    filename = Path.GetFileNameWithoutExtension(ts.Name);
                }
                string dir = Path.Combine(dlFolder, filename);
                // A path that resolves outside MoviesFolder, for example a name with ".."
                // segments, is not opened. In that case, or when the folder is missing,
                // MoviesFolder itself opens if it exists.
                if (IsInsideFolder(dlFolder, dir) && Directory.Exists(dir))
                {
                    Process.Start(dir);
                    return;
                    
                }
                if (Directory.Exists(dlFolder))
                {
                    Process.Start(dlFolder);
                }
            }
        }

        /// <summary>
        /// Fetches subtitles synchronously on the UI thread, with a wait cursor for the duration of
        /// the call.
        /// </summary>
        private void mnuDownloadSubtitles(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                TorrentStatus ts = Program.Movies.FirstOrDefault(n => n.InfoHash == hash);
                if (ts == null)
                {
                    return;
                }
                this.Cursor = Cursors.Wait;
                logger.Info("Attempting to download subtitles for: " + ts.Name);
                OpenSubtitlesAPI.Instance.DownloadSubtitles(ts);
                this.Cursor = Cursors.Arrow;
            }
        }

        private void mnuOpenInBrowser(object sender, RoutedEventArgs e)
        {
            // The browser URL is built from the local host port and the DLNA file server's id for
            // the torrent's folder. Nothing opens when the folder is missing or has no id.
            string url = "http://" + Program.LocalHostPort();
            string hash = GetInfoHashFromCurrentRow();

            if (hash != null)
            {
                TorrentStatus ts = Program.Movies.FirstOrDefault(n => n.InfoHash == hash);
                string dlFolder = MySettings.Default.MoviesFolder;
                if (ts == null)
                {
                    return;
                }
                string filename = ts.Name;
                if (ts.Files.Count == 1)
                {
                    filename = Path.GetFileNameWithoutExtension(ts.Name);
                }
                var dir = Path.Combine(dlFolder, filename);
                if (!Directory.Exists(dir))
                {
                    return;
                }
                string id = Program.dlnaFileServer.GetIdForFolder(dir);
                if (String.IsNullOrEmpty(id))
                {
                    return;
                }
                Process.Start(url + "/mm-1/index/" + id + "/");
            }

        }
        
        private void mnuStart_Click_1(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();            
            if (hash != null)
            {
                LibTorrent.Instance.StartTorrent(hash);

            }
        }

        /// <summary>
        /// Pressing Delete on the grid acts like the Remove menu item on the selected row.
        /// </summary>
        private void gridOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {                
                mnuRemove_Click_1(sender, e);
            }
        }

        /// <summary>
        /// The removal order is: list, store, engine, files. SaveAllMovies deletes the stored
        /// document because the hash is gone from the list by then.
        /// </summary>
        private void mnuRemove_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                string hash = GetInfoHashFromCurrentRow();
                if (hash != null)
                {
                    //first remove from list
                    var movie = Program.Movies.Where(n => n.InfoHash == hash).FirstOrDefault();
                    try
                    {
                        
                        // If the hash is not in the list, movie is null and this line throws. The
                        // inner catch logs the error.
                        Program.Movies.Remove(Program.Movies.Where(n => n.InfoHash == movie.InfoHash).First());
                        SaveAllMovies();
                        LibTorrent.Instance.RemoveTorrent(hash);
                        ObriLor.Helpers.FileSystemHandler.DeleteTorrentFiles(movie);
                        logger.Info("Removed: " + movie.Name);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error removing movie from queue:" + ex.Message);
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error("error removing torrent:" + err.ToString());
            }
        }

        /// <summary>
        /// After confirmation, each torrent in a snapshot is removed the same way as in
        /// mnuRemove_Click_1. The snapshot is needed because removing from a BindingList while
        /// enumerating it throws. SaveAllMovies runs once per torrent, and one failure is logged
        /// without stopping the rest.
        /// </summary>
        private void mnuRemoveAll_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Remove all files from queue?", "Just checking",
                    MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
                foreach (TorrentStatus movie in Program.Movies.ToList())                                
                {                    
                    try
                    {
                        Program.Movies.Remove(Program.Movies.Where(n => n.InfoHash == movie.InfoHash).First());
                        SaveAllMovies();
                        LibTorrent.Instance.RemoveTorrent(movie.InfoHash);
                        ObriLor.Helpers.FileSystemHandler.DeleteTorrentFiles(movie);
                        logger.Info("Removed: " + movie.Name);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error removing movie from queue:" + ex.Message);
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error("error removing all torrents: " + err.ToString());
            }
        }

        private void mnuPause_Click_1(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                LibTorrent.Instance.PauseTorrent(hash);
            }
        }

        /// <summary>
        /// Relies on the menu layout: the button's parent is a StackPanel whose second child is the
        /// query TextBox, and that panel's parent holds the named subList and subListPanel.
        /// </summary>
        private void mnuSearchSub_Click(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                this.Cursor = Cursors.Wait;
                StackPanel menu = (StackPanel)((Button)sender).Parent;
                TextBox textBox = (TextBox)menu.Children[1];

                // Keeps results whose language id equals the installed UI culture's three-letter
                // code, for example "eng" on an English system, or whose language name equals the
                // SubtitleLanguage setting.
                CultureInfo ci = CultureInfo.InstalledUICulture;
                List<SearchSubtitleResult> searchResults = OpenSubtitlesAPI.Instance.SearchSubtitleByQuery((TorrentStatus)gridTorrents.SelectedItem, textBox.Text)
                    .Where(s =>s.SubLanguageID == ci.ThreeLetterISOLanguageName || s.LanguageName == MySettings.Default.SubtitleLanguage).ToList();
                if (searchResults.Count == 0)
                {
                    myPopupTitles.IsOpen = true;
                    myPopupTextTitles.Text = "Could not find subtitles for: " + textBox.Text;
                    myPopupTitles.PlacementTarget = this.window;
                }
                else
                {
                    ComboBox subList = (ComboBox)((StackPanel)menu.Parent).FindName("subList");
                    StackPanel subListPanel = (StackPanel)((StackPanel)menu.Parent).FindName("subListPanel");
                    subListPanel.Visibility = Visibility.Visible;
                    subList.ItemsSource = searchResults;
                }

                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// When the search box gains focus while empty, it is filled with the selected torrent's
        /// title.
        /// </summary>
        private void mnuSearchSub_Focus(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                TextBox textBox = (TextBox)sender;
                if (textBox.Text.Length == 0)
                {
                    textBox.Text = ((TorrentStatus)gridTorrents.SelectedItem).MovieInfo.title;
                }
            }
        }

        /// <summary>
        /// Downloads the subtitle chosen in subList for the selected torrent, shows the file name
        /// in a popup, and hides the list. Nothing happens when no subtitle is chosen.
        /// </summary>
        private void mnuDownloadSub_Click(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                StackPanel menu = (StackPanel)((Button)sender).Parent;
                ComboBox subList = (ComboBox)((StackPanel)menu.Parent).FindName("subList");
                StackPanel subListPanel = (StackPanel)((StackPanel)menu.Parent).FindName("subListPanel");

                if (subList.SelectedItem == null) return;

                SearchSubtitleResult searchResult = (SearchSubtitleResult)subList.SelectedItem;
                OpenSubtitlesAPI.Instance.DownloadSubtitleByResult((TorrentStatus)gridTorrents.SelectedItem, searchResult);
                myPopupTitles.IsOpen = true;
                myPopupTextTitles.Text = "Downloaded: " + searchResult.SubFileName;
                myPopupTitles.PlacementTarget = this.window;

                subListPanel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// ManuallyResumed stops PauseBufferedTorrents from pausing this torrent again on the next
        /// refresh.
        /// </summary>
        private void mnuResume_Click_1(object sender, RoutedEventArgs e)
        {
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                LibTorrent.Instance.ResumeTorrent(hash);
                var row = (TorrentStatus)gridTorrents.SelectedItem;
                row.ManuallyResumed = true;

            }
        }

        /// <summary>
        /// One handler serves two menu items: the item named mnuAddSubtitleTrack adds a subtitle
        /// track, and any other item burns subtitles in. A torrent with no files yet gets a message
        /// and nothing else.
        /// </summary>
        private void mnuBurnSubtitles_Click(object sender, RoutedEventArgs e)
        {
            bool burnSubtitle = true;

            if (((Control)sender).Name == "mnuAddSubtitleTrack")
            {
                burnSubtitle = false;               
            }
            string hash = GetInfoHashFromCurrentRow();
            if (hash != null)
            {
                //kick dl to address position issue                
                var row = (TorrentStatus)gridTorrents.SelectedItem;
                if (row.Files.Count == 0)
                {
                    MessageBox.Show("Title has no files yet, allow download to begin and try again");
                    return;
                }

                logger.Info("Resuming file download, burning subtitles will begin when download is complete");
                // The torrent is resumed and marked as manually resumed, so the buffering pause
                // leaves it running while the subtitle work waits for it.
                LibTorrent.Instance.ResumeTorrent(hash);                                    
                row.ManuallyResumed = true;
                // The subtitle work runs on a pool thread, so the UI is not blocked while it
                // waits.
                Task.Factory.StartNew(() =>
                    {
                        HardSubtitles.AddSubtitlesToMovie(row, burnSubtitle);                        
                    });              

            }
        }

        /// <summary>
        /// Settings are saved before the startup registration is updated from them. Errors are
        /// shown and leave the tab open.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MySettings.Default.Save();
                RegistryHandler.RegisterInStartup(MySettings.Default.StartupWindows);
                this.tabItemSettings.Visibility = Visibility.Hidden;
                this.tabControl.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Reload discards unsaved setting changes before the tab is hidden.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MySettings.Default.Reload();                        
            this.tabItemSettings.Visibility = Visibility.Hidden;
            this.tabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Queues one column fit per torrent at ApplicationIdle priority, so the rows have been
        /// laid out before they are measured. With an empty list, _fitted still becomes true and
        /// later calls do nothing. Errors are swallowed.
        /// </summary>
        public void AutoFitMovieGrid(List<TorrentStatus> movies)
        {
            try
            {
                if (!_fitted)
                {
                    foreach (TorrentStatus movie in movies)
                    {                        
                        Dispatcher.BeginInvoke(new Action<object>(DoResizeColumnsInRow), DispatcherPriority.ApplicationIdle, movie);
                    }
                    _fitted = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Widens each column to the larger of this row's fitted cell width and the column's own
        /// fitted width, plus 2. For example, a cell of 120 and a column of 95 give 122. A row with
        /// no container yet is skipped.
        /// </summary>
        void DoResizeColumnsInRow(object item)
        {
            DataRow row = gridTorrents.GetContainerFromItem(item) as DataRow;
            if (row != null)
            {
                foreach (Column column in this.gridTorrents.Columns)
                {
                    double idealWidthOfDataInRow = row.Cells[column.FieldName].GetFittedWidth();
                    double actualWidthInDataGrid = column.GetFittedWidth();
                    column.Width = new ColumnWidth(Math.Max(idealWidthOfDataInRow, actualWidthInDataGrid) + 2);
                }
            }
        }

        /// <summary>
        /// Pauses a torrent that has buffered more than PercentToCache while it is downloading, is
        /// not paused, was not resumed by hand and has no file being played. Torrents at 100 %
        /// progress are paused too. Only entries whose Buffered value parses are checked.
        /// </summary>
        private void PauseBufferedTorrents()
        {
            try
            {
                if (Program.Movies != null)
                {
                    foreach (TorrentStatus movie in Program.Movies.ToList())
                    {
                        decimal buffered;
                        if (movie.Buffered != null && Decimal.TryParse(movie.Buffered.Trim().Replace("%", ""), out buffered))
                        {
                            // For example, with PercentToCache 5, "7.5 %" becomes "7.5 " and
                            // parses as 7.5, which is above 5, so a downloading torrent that is
                            // not playing is paused.
                            if (buffered > MySettings.Default.PercentToCache && movie.Files.FirstOrDefault(s => Path.GetFileName(s.filename) == TorrentDLNA.Signal.Signaler.Instance.CurrentFileName) == null &&
                                !movie.Paused && movie.State == ObriLor.Torrents.state_t.downloading && !movie.ManuallyResumed)
                            {
                                LibTorrent.Instance.PauseTorrent(movie.InfoHash);
                            }
                            // Progress holds text like "100 %" from UpdateMovieListFromLibTorrent.
                            // With the % removed, a value of 100 pauses the torrent.
                            if (movie.Buffered != null && Convert.ToDecimal(movie.Progress.Replace("%", "")) == 100)
                            {
                                LibTorrent.Instance.PauseTorrent(movie.InfoHash);
                            }
                        }

                    }

                }
            }
            catch (Exception e)
            {
                logger.Error("error pausing buffered torrents: " + e.Message);
            }

        }

        /// <summary>
        /// The close is cancelled so the engine can be stopped first. The list is saved on the UI
        /// thread, the engine stops on a background worker, and the completed handler shuts the
        /// application down.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                e.Cancel = true;

                isClosing = true;
                this.SaveAllMovies();
                BackgroundWorker bg = new BackgroundWorker();
                bg.DoWork += delegate(object o, DoWorkEventArgs ea)
                {
                    try
                    {                        
                        LibTorrent.Instance.StopClient();
                        int count = 0;
                        // Polls once a second while the engine reports started, with at most 10
                        // sleeps. The count is checked before it is incremented.
                        while (LibTorrent.Instance.IsStarted && count++ < 10)
                        {
                            Thread.Sleep(1000);
                        }
                        if (LibTorrent.Instance.IsStarted)
                        {
                            // If the engine still reports started after the wait, the first
                            // process named "libtorrent" is killed.
                            Process[] processes = Process.GetProcessesByName("libtorrent");
                            if (processes.Length > 0)
                            {
                                processes[0].Kill();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error stopping Obrilor:" + ex.Message);
                    }
                };

                // RunWorkerCompleted runs on the UI thread, so the busy view can be cleared there
                // before Shutdown.
                bg.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
                {
                    this.BusyTopView.IsBusy = false;
                    Application.Current.Shutdown();
                };

                this.BusyTopView.BusyContent = "Shutting down Obrilor";
                this.BusyTopView.IsBusy = true;
                bg.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                logger.Error("Error stopping client: " + ex.Message);
                Application.Current.Shutdown();

            }
        }

        private void btnEnableMagnetLink_Click(object sender, RoutedEventArgs e)
        {
            RegistryHandler.HandleMagnetUrls();           
        }

        /// <summary>
        /// Searches with the selected suggestion if there is one, otherwise with the typed text.
        /// Both empty gives a message and no search. The result list is filled on the worker and
        /// read in the completed handler on the UI thread.
        /// </summary>
        private void btnDisplay_Click(object sender, RoutedEventArgs e)
        {
            if (txtQuery.Text.Length == 0 && txtQuery.SelectedItem == null)
            {
                System.Windows.Forms.MessageBox.Show("Search for what?");
                return;
            }
            var query = txtQuery.SelectedItem==null?txtQuery.Text:(string)txtQuery.SelectedItem;
            BusyPlaylistGrid.BusyContent = "Searching for " + query;
            BusyPlaylistGrid.IsBusy = true;
            BackgroundWorker bg = new BackgroundWorker();
            List<ThePirateBayAPI.TPBInfo> res = new List<ThePirateBayAPI.TPBInfo>();
            bg.DoWork += delegate(object o, DoWorkEventArgs ea)
            {
                res = ThePirateBayAPI.Instance.SearchMovies(query);
            };
            bg.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
            {
                // Any results open the similar-titles popup with column 1 as its main column. No
                // results, or a null list, opens the not-found popup.
                if (res != null && res.Count!=0)
                {
                    similarPopup.IsOpen = true;
                    gridSimilar.ItemsSource = res;
                    gridSimilar.Columns[1].IsMainColumn = true;
                    similarPopup.PlacementTarget = this.window;
                }
                else
                {
                    myPopup.IsOpen = true;
                    myPopupText.Text = "Could not find titles for: " + query;
                    myPopup.PlacementTarget = this.window;
                }
                BusyPlaylistGrid.IsBusy = false;
            };
            bg.RunWorkerAsync();           
            
        }

        /// <summary>
        /// The source item's Tag is parsed as an integer and picks the type list shown in listType.
        /// A tag with no branch below leaves the type list unchanged.
        /// </summary>
        private void listSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listSources.SelectedItem == null)
            {
                return;
            }
            int selected = Convert.ToInt32(((ComboBoxItem)listSources.SelectedItem).Tag);
            if (selected == 0)
            {
                listType.ItemsSource = SourceManager.Instance.typesRT;
                return;
            }
            if (selected == 1)
            {
                listType.ItemsSource = SourceManager.Instance.typesTmDb;
                return;
            }
            if (selected == 3)
            {
                listType.ItemsSource = SourceManager.Instance.typesTrakt;
                return;
            }
            if (selected == 4)
            {
                listType.ItemsSource = SourceManager.Instance.typesIMDB;
                return;
            }
            if (selected == 6)
            {
                listType.ItemsSource = SourceManager.Instance.typesNYTimes;
                return;
            }
            if (selected == 9)
            {
                listType.ItemsSource = SourceManager.Instance.typesMetacritic;
                return;
            }
            if (selected == 11)
            {
                listType.ItemsSource = SourceManager.Instance.typesMovielens;
                return;
            }           
        }

        /// <summary>
        /// Called from other threads through the Dispatcher. A failure while setting the text is
        /// logged.
        /// </summary>
        public void UpdateBusyPlayListText(string text)
        {
            try
            {
                BusyPlaylistGrid.BusyContent = text;
            }
            catch (Exception e)
            { 
                logger.Error("error updating busy indicator:" + e.Message);
            }
        }

        public void UpdateBusyTopView(string text)
        {
            try
            {
                BusyTopView.BusyContent = text;
            }
            catch (Exception e)
            {             
                logger.Error("error updating busy indicator:" + e.Message);
            }
        }

        /// <summary>
        /// Adds every torrent in the list to the engine by hash and name, using a snapshot of the
        /// list. A failure stops the loop and is logged.
        /// </summary>
        private void ReloadMoviesFromTable()
        {
            try
            {
                BindingList<TorrentStatus> fromList = Program.Movies;
                int count = fromList.Count();
                logger.Info("Number of torrents on the list: " + count);
                foreach (TorrentStatus res in fromList.ToList())
                {
                    logger.Info("Loading: " + res.Name);
                    LibTorrent.Instance.AddTorrentHash(res.InfoHash, res.Name);
                }
            }
            catch (Exception e)
            {
                logger.Error("error loading torrents from storage:" + e.Message);
            }

        }

        /// <summary>
        /// A background worker checks for updates and fetches an image URL. The completed handler
        /// sets the playlist background when the URL is not empty and then loads the default source
        /// and type lists.
        /// </summary>
        private void window_Loaded_1(object sender, RoutedEventArgs e)
        {  
            BackgroundWorker bg = new BackgroundWorker();
            string imageUrl = string.Empty;
            bg.DoWork += delegate(object o, DoWorkEventArgs ea)
            {
                try
                {
                     UpgradeManager.Instance.CheckForUpdates();
                     imageUrl = TheMovideDBapi.Instance.GetPopularImage();
                }
                catch (Exception ex)
                {
                    logger.Error("Error checking for dates:" + ex.Message);
                }  
            };
            bg.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
            {
                try
                {
                    BusyPlaylistGrid.IsBusy = false;
                    if (imageUrl != string.Empty)
                    {
                        gridPlaylist.Background = new ImageBrush(new BitmapImage(new Uri(imageUrl, UriKind.Absolute)));                    
                    }
                    //combo stuff
                    listSources.SelectedIndex = 3;
                    // The index is set and the handlers are called directly: this loads the types
                    // for the source at index 3 and then the list for the first type. Neither
                    // handler reads its event arguments, so null is passed.
                    this.listSource_SelectionChanged(listSources, null);
                    listType.SelectedIndex = 0;
                    this.listType_DropDownClosed(listType, null);
                }
                catch (Exception err)
                {
                    logger.Error("Error applying background:" + err.Message);
                }
            };
            BusyPlaylistGrid.BusyContent = "Getting background artwork";
            BusyPlaylistGrid.IsBusy = true;
            bg.RunWorkerAsync();     
          
        }

        /// <summary>
        /// Fills the outputs from the selected playlist item according to its exact type. Only TPB
        /// items carry a magnet. hash is never set here, so it stays empty. For a type not listed,
        /// all four stay empty.
        /// </summary>
        private void GetMovieMagnetHashFromSelectedItem(Type type, out string movie, out string magnet, out string hash, out string movieid)
        {
            movieid = string.Empty;
            movie = string.Empty;
            magnet = string.Empty;
            hash = string.Empty;            
            if (type == typeof(ObriLor.Helpers.Movie))
            {
                movie = ((ObriLor.Helpers.Movie)gridPlaylist.SelectedItem).title;
                movieid = ((ObriLor.Helpers.Movie)gridPlaylist.SelectedItem).id;
                return;
            }
            if (type == typeof(ThePirateBayAPI.TPBInfo))
            {
                magnet = ((ThePirateBayAPI.TPBInfo)gridPlaylist.SelectedItem).magnet;
                movie = ((ThePirateBayAPI.TPBInfo)gridPlaylist.SelectedItem).name;
                movieid = ((ThePirateBayAPI.TPBInfo)gridPlaylist.SelectedItem).id.ToString();                   
                return;
            }
            if (type == typeof(TraktApi.TraktMovie))
            {
                movie = ((TraktApi.TraktMovie)gridPlaylist.SelectedItem).title;
                movieid = ((TraktApi.TraktMovie)gridPlaylist.SelectedItem).ids.imdb;
                return;
            }
            if (type == typeof(TraktApi.TraktShow))
            {
                movie = ((TraktApi.TraktShow)gridPlaylist.SelectedItem).title;
                movieid = ((TraktApi.TraktShow)gridPlaylist.SelectedItem).ids.imdb;                
                return;
            }
            if (type == typeof(TheMovieDbInfo))
            {
                movie = ((TheMovieDbInfo)gridPlaylist.SelectedItem).title;
                movieid = ((TheMovieDbInfo)gridPlaylist.SelectedItem).id.ToString();
            }       
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke, so it can be called from any thread. Only rows that
        /// already have a container are hidden or shown.
        /// </summary>
        private void HideGridRows(bool hideRows)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                foreach (Object movie in gridPlaylist.Items)
                {
                    DataRow row = gridPlaylist.GetContainerFromItem(movie) as DataRow;
                    if (row != null)
                    {
                        if (hideRows)
                        {
                            row.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            row.Visibility = Visibility.Visible;
                        }
                    }

                }          
            }));

        }

        /// <summary>
        /// Starts a download for the selected playlist item and opens the download popup. A
        /// background worker then polls that torrent's video files every two seconds until the
        /// popup closes. The playlist rows stay hidden meanwhile.
        /// </summary>
        private void mnuAddFile_Click(object sender, RoutedEventArgs e)
        {
            KeyValuePair<bool, string> res = new KeyValuePair<bool, string>();
            HideGridRows(true);                     
            string movie = string.Empty;
            string magnet = string.Empty;
            string hash = string.Empty;
            string movieid = string.Empty;            
            similarPopup.IsOpen = false;                        
            if (gridPlaylist.SelectedItem==null)
            {
                HideGridRows(false);
                return;
            }
            Type type = gridPlaylist.SelectedItem.GetType();
            GetMovieMagnetHashFromSelectedItem(type, out movie, out magnet, out hash, out movieid);
            // A button tagged "1" takes the magnet from the item selected in the similar-titles
            // grid instead.
            if (sender.GetType() == typeof(System.Windows.Controls.Button) && (string)((System.Windows.Controls.Button)sender).Tag=="1")
            {
                ThePirateBayAPI.TPBInfo tpbInfo = (ThePirateBayAPI.TPBInfo)gridSimilar.SelectedItem;
                magnet = tpbInfo.magnet;
            }
            BackgroundWorker bg = new BackgroundWorker();            
            res = new KeyValuePair<bool, string>(true, "");
            downloadPopup.IsOpen = true;
            downloadPopupOpen = true;
            downloadPopup.Closed += new EventHandler(downloadPopup_Closed);
            string fanartUrl = string.Empty;
            bg.DoWork += delegate(object o, DoWorkEventArgs ea)
            {                
                try
                {                    
                    // A magnet is preferred, then a hash, then a title lookup. The title lookup
                    // returns the magnet it found through its out parameter.
                    if (!string.IsNullOrEmpty(magnet))
                    {
                        res = SourceManager.Instance.HandleMovieMagnet(magnet, movie);                        
                    }
                    else if (!string.IsNullOrEmpty(hash))
                    {
                        res = SourceManager.Instance.HandleMovieHash(hash, movie);
                    }
                    else if (!string.IsNullOrEmpty(movie))
                    {                        
                        res = SourceManager.Instance.HandleMovieTitle(movie, out magnet);                        
                    }

                    fanartUrl = TheMovideDBapi.Instance.GetFanartBackground(movieid);

                    // The whole magnet is parsed as a query string, so its first key is
                    // "magnet:?xt". For example, "magnet:?xt=urn:btih:abc&dn=x" gives
                    // "urn:btih:abc", which splits on ':' into three parts, and the third part,
                    // "abc", becomes the hash.
                    NameValueCollection queryParameters = HttpUtility.ParseQueryString(magnet);
                    if (queryParameters["magnet:?xt"] != null)
                    {
                        string[] splitted = queryParameters["magnet:?xt"].Split(':');// urn:btih:addlkasdk                        
                        if (splitted.Length >= 3)
                        {
                            hash = splitted[2];
                        }
                    }
                    Dispatcher.Invoke(new Action(() =>
                        {
                            if (!string.IsNullOrEmpty(fanartUrl))
                            {
                                gridPlaylist.Background = new ImageBrush(new BitmapImage(new Uri(fanartUrl, UriKind.Absolute)));
                            }
                        }));

                    // Each pass reads the engine status on the UI thread and rebuilds the video
                    // file list. A status that is null or has no files leaves the popup unchanged.
                    while (downloadPopupOpen)
                    {
                        List<TorrentDLNA.FileDetailesExt> videoFiles = new List<TorrentDLNA.FileDetailesExt>();
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                TorrentStatus ts = LibTorrent.Instance.Status(hash);
                                if (ts != null && ts.Files != null)
                                {
                                    downloadName.Content = ts.Name;
                                    downloadProgress.Text = ts.Progress + "%";
                                    // The bar measures progress against the caching threshold. For
                                    // example, progress 2.5 with PercentToCache 5 gives 50, so the
                                    // bar is full once enough is cached to play.
                                    downloadProgressBar.Value = Convert.ToDouble(ts.Progress) / MySettings.Default.PercentToCache * 100;                                    
                                    foreach (FileDetails f in ts.Files)
                                    {
                                        // Only files whose lower-case extension, without the dot,
                                        // maps to the Video media type are listed.
                                        string ext = Path.GetExtension(f.filename).Replace(".", "").ToLower();
                                        if (DlnaMaps.Ext2Dlna.ContainsKey(ext)
                                            && DlnaMaps.Ext2Media[ext] == DlnaMediaTypes.Video)
                                        {
                                            TorrentDLNA.FileDetailesExt fdext = new TorrentDLNA.FileDetailesExt();
                                            fdext.StringProgress = fdext.ToSizeStr(f.progress);
                                            fdext.StringSize = fdext.ToSizeStr(f.size);
                                            fdext.filename = f.filename;
                                            fdext.Manager = ts;
                                            videoFiles.Add(fdext);
                                        }
                                    }
                                    downloadGrid.ItemsSource = videoFiles;

                                }

                            }));
                        Thread.Sleep(2000);                        
                    }                 
                }
                catch (Exception ex)
                {
                    logger.Error("Error adding file to Obrilor:"+ex.Message);
                }
            };
            bg.RunWorkerAsync();
           
        }
        /// <summary>
        /// The file is looked for under MoviesFolder, in the torrent's folder, by the same rule as
        /// mnuOpenFolder_Click_1. A path outside MoviesFolder, or a missing file, is ignored. When
        /// the file opens, the popup closes and the polling loop stops. Errors are swallowed.
        /// </summary>
        private void btnclickPlayFile(object sender, EventArgs e)
        {            
            var dlFolder = MySettings.Default.MoviesFolder;
            TorrentDLNA.FileDetailesExt ext = (TorrentDLNA.FileDetailesExt)downloadGrid.SelectedItem;
            string dirname = ext.Manager.Name;
            if (ext.Manager.Files.Count == 1)
            {
                dirname = Path.GetFileNameWithoutExtension(ext.Manager.Name);
            }
            var filepath = Path.Combine(dlFolder, dirname, ext.filename);                             
            
            try
            {
                if (!IsInsideFolder(dlFolder, filepath))
                {
                    return;
                }
                var info = new FileInfo(filepath);
                if (info.Exists)
                {
                    Process.Start(filepath);
                    this.downloadPopup.IsOpen = false;
                    this.downloadPopupOpen = false;
                }
               
            }
            catch (Exception)
            {
                
            }          
        }

        /// <summary>
        /// Resolves both paths and checks the prefix with a separator appended, without regard to
        /// case. For example, a base of C:\Movies gives the root C:\Movies\, so C:\Movies\..\x,
        /// which resolves to C:\x, and C:\Movies2\a both fail. An empty base means the current
        /// directory. A path that cannot be resolved gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the popup raises Closed, and downloadPopup_Closed does the cleanup.
        /// </summary>
        private void btnCloseDownloadPopup(object sender, EventArgs e)
        {
            this.downloadPopup.IsOpen = false;
        }

        /// <summary>
        /// Shows the rows again and ends the polling loop at its next check.
        /// </summary>
        private void downloadPopup_Closed(object sender, EventArgs e)
        {
            HideGridRows(false);
            downloadPopupOpen = false;
        }

        /// <summary>
        /// Allows this executable and libtorrent.exe from the same directory through the Windows
        /// firewall. OS major version 5 uses the WinXPSP2FireWall helper. Version 6 or later adds
        /// COM rules, but only when the firewall is installed and enabled. Errors are shown and
        /// followed by a five-second pause.
        /// </summary>
        private void SetupFirewallException()
        {
           
                string appExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string appName = "ObriLor";
                string libExe = Path.Combine(Path.GetDirectoryName(appExe), "libtorrent.exe");
                try
                {                    
                    OperatingSystem osInfo = System.Environment.OSVersion;
                    if (osInfo.Version.Major == 5)
                    {
                         WinXPSP2FireWall firewall = new WinXPSP2FireWall();
                         firewall.Initialize();
                         firewall.RemoveApplication(appExe);
                         firewall.AddApplication(appExe, appName);
                         firewall.RemoveApplication(libExe);
                         firewall.AddApplication(libExe, "libtorrent");                 
                    }
                    else if (osInfo.Version.Major >= 6 && FirewallHelper.Instance.IsFirewallInstalled && FirewallHelper.Instance.IsFirewallEnabled)
                    {


                        INetFwRule firewallRule = (INetFwRule)Activator.CreateInstance(
                            Type.GetTypeFromProgID("HNetCfg.FWRule"));
                        firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        firewallRule.Description = "allow " + appName;
                        firewallRule.ApplicationName = appExe;
                        firewallRule.Enabled = true;
                        firewallRule.InterfaceTypes = "All";
                        firewallRule.Name = appName;
                        INetFwRule firewallRule2 = (INetFwRule)Activator.CreateInstance(
                           Type.GetTypeFromProgID("HNetCfg.FWRule"));
                        firewallRule2.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        firewallRule2.Description = "allow libtorrent";
                        firewallRule2.ApplicationName = libExe;
                        firewallRule2.Enabled = true;
                        firewallRule2.InterfaceTypes = "All";
                        firewallRule2.Name = "libtorrent";


                        INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                       Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                        // Each rule is removed by name before it is added, so running this again
                        // replaces the rules instead of stacking duplicates.
                        firewallPolicy.Rules.Remove(firewallRule.Name);
                        firewallPolicy.Rules.Add(firewallRule);
                        //add libtorrent
                        firewallPolicy.Rules.Remove(firewallRule2.Name);
                        firewallPolicy.Rules.Add(firewallRule2);

                    }
                }
                catch (Exception e)
                {
                    if (e.InnerException != null)
                    {
                        MessageBox.Show("Error on firewall startup:" + e.Message + e.InnerException.ToString());
                    }
                    else
                    {
                        MessageBox.Show("Error on firewall startup:" + e.Message);
                    }

                    Thread.Sleep(5000);
                }           

        }

        /// <summary>
        /// Tests the port of the first queued torrent; with an empty queue there is no port to test.
        /// </summary>
        private void btnTestPort_Click(object sender, RoutedEventArgs e)
        {
            if (Program.Movies.Count == 0)
            {
                return;
            }
            var port = Program.Movies.FirstOrDefault().Port;
            // The result of IsPortConnected, called with true, sets the button colour. On failure,
            // the text stays as it was.
            if (!TestUPNP.IsPortConnected(port, true))
            {
                btnTestPort.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                btnTestPort.Foreground = System.Windows.Media.Brushes.Green;
                btnTestPort.Content = "Ok!";
            }
        }

        private void btnSetupFirewall_Click(object sender, RoutedEventArgs e)
        {            
            SetupFirewallException();
        }

        /// <summary>
        /// When the menu opens, the mnuSendTo item is shown with one child for each known DLNA
        /// device. Devices already listed, matched by header text, are not added again. With no
        /// devices the item is collapsed.
        /// </summary>
        private void menuSendTo_Opening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            var row = (sender as System.Windows.FrameworkElement);
            var contextMenu = row.ContextMenu;
            System.Windows.Controls.MenuItem menuParent = null;
            foreach (var parentItem in contextMenu.Items)
            {
                if ((parentItem as System.Windows.Controls.MenuItem).Name == "mnuSendTo")
                {
                    menuParent = (parentItem as System.Windows.Controls.MenuItem);
                }
            }

            if (Program.DLNAdevices.Count > 0)
            {
                menuParent.Visibility = System.Windows.Visibility.Visible;

                foreach (var device in Program.DLNAdevices)
                {
                    bool ok = false;
                    foreach (System.Windows.Controls.MenuItem item in menuParent.Items)
                    {
                        if (item.Header.ToString() == device)
                        {
                            ok = true;
                        }
                    }

                    if (!ok)
                    {
                        var newMi = new System.Windows.Controls.MenuItem();
                        newMi.Header = device;
                        newMi.Click += newMi_Click;
                        menuParent.Items.Add(newMi);
                    }
                }
            }
            else
            {
                menuParent.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sends the selected torrent's first video file that the DLNA file server knows to the
        /// device named in the clicked item's header. Files with no id are skipped.
        /// </summary>
        void newMi_Click(object sender, RoutedEventArgs e)
        {
           
            
            var dlFolder = MySettings.Default.MoviesFolder;
            string deviceName = (sender as System.Windows.Controls.MenuItem).Header.ToString();

            var url = "http://" + Program.LocalHostPort();
            string hash = GetInfoHashFromCurrentRow();
            
            if (hash != null)
            {
                TorrentStatus ts = Program.Movies.FirstOrDefault(n => n.InfoHash == hash);
                if (ts == null)
                {
                    return;
                }
                foreach (FileDetails f in ts.Files)
                {
                    // TrimStart drops the leading dot. A file with no extension gives an empty
                    // string, which maps to no media type.
                    string ext = Path.GetExtension(f.filename).ToLower().TrimStart('.');
                    if (DlnaMaps.Ext2Media.ContainsKey(ext))
                    {
                        var type = DlnaMaps.Ext2Media[ext];
                        if (type == DlnaMediaTypes.Video)
                        {

                            // Same folder rule as elsewhere: with one file, the folder is the file
                            // name without its extension. Otherwise it is the torrent name.
                            string filename = ts.Name;
                            if (ts.Files.Count == 1)
                            {
                                filename = Path.GetFileNameWithoutExtension(f.filename);
                            }
                            var fullPath = Path.Combine(dlFolder, filename, f.filename);
                            var id = Program.dlnaFileServer.GetIdForFolder(fullPath);
                            if (string.IsNullOrEmpty(id))
                            {
                                continue;
                            }
                            var mediaUrl = url + "/mm-1/file/" + id;
                            UPNPapi.Instance.PlayOn(mediaUrl, deviceName);
                            // Only the first playable video is sent.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the rating held in the clicked item's Tag for the selected torrent's title. Errors
        /// go to the console.
        /// </summary>
        private void mnuVoteMovielensQueue(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (gridTorrents.SelectedItem != null)
                {                    
                    string title =((TorrentStatus) gridTorrents.SelectedItem).MovieInfo.title;
                    string rating = ((System.Windows.FrameworkElement)sender).Tag.ToString();
                    this.Cursor = Cursors.Wait;
                    MovielensAPI.Instance.SubmitMovieLenVote(title, rating);
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Takes the title by the item's exact type. Any other type sends an empty title. Errors go
        /// to the console.
        /// </summary>
        private void mnuVoteMovielens(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (gridPlaylist.SelectedItem != null)
                {
                    Type type = gridPlaylist.SelectedItem.GetType();
                    string title = "";
                    if (type == typeof(Movie))
                    {
                        title = ((Movie)gridPlaylist.SelectedItem).title;
                    }
                    else if (type == typeof(TraktApi.TraktMovie))
                    {
                        title = ((TraktApi.TraktMovie)gridPlaylist.SelectedItem).title;
                    }
                    else if (type == typeof(TraktApi.TraktShow))
                    {
                        title = ((TraktApi.TraktShow)gridPlaylist.SelectedItem).title;
                    }                    
                    else if (type == typeof(TheMovieDbInfo))
                    {
                        title = ((TheMovieDbInfo)gridPlaylist.SelectedItem).title;
                    }
                    string rating = ((System.Windows.FrameworkElement)sender).Tag.ToString();                    
                    this.Cursor = Cursors.Wait;
                    MovielensAPI.Instance.SubmitMovieLenVote(title, rating);
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Opens the title page when an IMDb id is known. Otherwise it runs a title search. Movie
        /// items carry no id here, and TPB names are cleaned with GetTitleFromFilename first.
        /// </summary>
        private void mnuSearchIMDBSite_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (gridPlaylist.SelectedItem != null)
            {
                Type type = gridPlaylist.SelectedItem.GetType();

                string title = string.Empty;
                string imdbId = string.Empty;

                if (type == typeof(Movie))
                {

                    title = ((Movie)gridPlaylist.SelectedItem).title;
                }
                else if (type == typeof(TraktApi.TraktMovie))
                {

                    title = ((TraktApi.TraktMovie)gridPlaylist.SelectedItem).title;
                    imdbId = ((TraktApi.TraktMovie)gridPlaylist.SelectedItem).ids.imdb;
                 }
                else if (type == typeof(TraktApi.TraktShow))
                {

                    title = ((TraktApi.TraktShow)gridPlaylist.SelectedItem).title;
                    imdbId = ((TraktApi.TraktShow)gridPlaylist.SelectedItem).ids.imdb;
                    
                }
                else if (type == typeof(TheMovieDbInfo))
                {

                    title = ((TheMovieDbInfo)gridPlaylist.SelectedItem).title.ToString();
                    imdbId = ((TheMovieDbInfo)gridPlaylist.SelectedItem).Details.imdb_id;
                 }
                else if (type == typeof(ThePirateBayAPI.TPBInfo))
                {
                    title = GetTitleFromFilename(((ThePirateBayAPI.TPBInfo)gridPlaylist.SelectedItem).name);
                }
                if (string.IsNullOrEmpty(imdbId))
                {
                    Process.Start("http://www.imdb.com/search/title?title=" + title);
                    return;
                }
                Process.Start("http://www.imdb.com/title/" + imdbId);                
            }
        }

        /// <summary>
        /// Return runs the search. btnDisplay_Click does not read its arguments, so null is passed.
        /// </summary>
        private void btnDisplay_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if(e.Key==System.Windows.Input.Key.Return)
            {
                this.btnDisplay_Click(null, null);
            }
        }

        /// <summary>
        /// Builds the next episode's search text. For example, "Show S02E05" becomes "Show S02E06",
        /// and episode 9 becomes E10 through the "00" format. It then switches to the first tab and
        /// searches. The replace needs the exact token with a leading space, and titles that do not
        /// parse as episodes are ignored.
        /// </summary>
        private void mnuGetNextEpisode(object sender, RoutedEventArgs e)
        {
            try
            {
                if (gridTorrents.SelectedItem != null)
                {

                    TorrentStatus ts = ((TorrentStatus)this.gridTorrents.SelectedItem);
                    int season;
                    int episode;
                    string title;
                    if (FileSystemHandler.IsTVepisodeFormat(ts.MovieInfo.Details.title, out season, out episode, out title))
                    {                        
                        var oldEpisode = " S" + season.ToString("00") + "E" + episode.ToString("00");
                        var newEpisode = " S" + season.ToString("00") + "E" + (episode + 1).ToString("00");
                        this.txtQuery.Text = ts.MovieInfo.Details.title.Replace(oldEpisode, newEpisode);
                        this.tabControl.SelectedIndex = 0;
                        this.btnDisplay_Click(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Searches by the selected playlist item's title. An item with no title does nothing. The
        /// flow is the same as btnDisplay_Click.
        /// </summary>
        private void mnuSearchTitle_Click(object sender, RoutedEventArgs e)
        {
            if (gridPlaylist.SelectedItem != null)
            {
                Type type = gridPlaylist.SelectedItem.GetType();                

                string movie = string.Empty;
                string magnet = string.Empty;
                string hash = string.Empty;
                string movieid = string.Empty;

                GetMovieMagnetHashFromSelectedItem(type, out movie, out magnet, out hash, out movieid);                       

                if (string.IsNullOrEmpty(movie))
                {
                    return;
                }
                BackgroundWorker bg = new BackgroundWorker();
                List<ThePirateBayAPI.TPBInfo> res = new List<ThePirateBayAPI.TPBInfo>();
                bg.DoWork += delegate(object o, DoWorkEventArgs ea)
                {
                    res = ThePirateBayAPI.Instance.SearchMovies(movie);
                };
                bg.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
                {
                    if (res != null && res.Count != 0)
                    {
                        similarPopup.IsOpen = true;
                        gridSimilar.ItemsSource = res;
                        gridSimilar.Columns[1].IsMainColumn = true;
                        similarPopup.PlacementTarget = this.window;
                    }
                    else
                    {
                        myPopup.IsOpen = true;
                        myPopupText.Text = "Could not find titles for: " + movie;
                        myPopup.PlacementTarget = this.window;
                    }
                    BusyPlaylistGrid.IsBusy = false;
                };
                BusyPlaylistGrid.BusyContent = "Searching for " + movie;
                BusyPlaylistGrid.IsBusy = true;
                bg.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Toggles the activation panel between visible and collapsed.
        /// </summary>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            if (this.popActivate.Visibility == Visibility.Visible)
            {
                this.popActivate.Visibility = Visibility.Collapsed;
                return;
            }
            this.popActivate.Visibility = Visibility.Visible;            
        }

        /// <summary>
        /// Accepts either both username and password, or a transaction id alone. A username without
        /// a password gets the first message. All three empty, or a name or password together with
        /// an id, gets the second. On success, the values are saved to settings for the daily check
        /// in HandleLicense.
        /// </summary>
        private void btnActivatePop_Click(object sender, RoutedEventArgs e)
        {
            if ((txtUsername.Text.Length > 0 && txtPassword.Text.Length == 0) || 
                (txtUsername.Text.Length == 0 && txtPassword.Text.Length > 0))
            {
                MessageBox.Show("Please enter both username and password");
                return;
            }
            if (txtUsername.Text.Length == 0 && txtPassword.Text.Length == 0 && txtTransactionId.Text.Length == 0)
            {
                MessageBox.Show("Please enter both PayPal username and password OR PayPal transaction id");
                return;
            }
            if ((txtUsername.Text.Length > 0 || txtPassword.Text.Length > 0) && txtTransactionId.Text.Length > 0)
            {
                MessageBox.Show("Please enter both PayPal username and password OR PayPal transaction id");
                return;
            }
            Tuple<bool,string> res = LicenseHelper.ActivateLicense(txtUsername.Text, txtPassword.Text, txtTransactionId.Text);
            if (!res.Item1)
            {
                MessageBox.Show(res.Item2);                
                return;
            }
            else
            {
                this.popActivate.Visibility = Visibility.Hidden;
                MySettings.Default.PayPalUsername = txtUsername.Text;
                MySettings.Default.PayPalPassword = txtPassword.Text;
                MySettings.Default.PayPalTransactionId = txtTransactionId.Text;
                MySettings.Default.Save();
            }
        }

        /// <summary>
        /// Loads the chosen source and type on a worker. The pair [source tag, type index] is
        /// passed as the worker argument, and SourceSelector fills gridPlaylist from the worker
        /// thread. Errors are logged, and the busy view clears when the worker ends.
        /// </summary>
        private void listType_DropDownClosed(object sender, EventArgs e)
        {
            if (listType.SelectedItem == null)
            {
                return;
            }            
            gridPlaylist.Columns[0].IsMainColumn = true;            
            BackgroundWorker bg = new BackgroundWorker();    
            bg.DoWork += delegate(object o, DoWorkEventArgs ea)
                {
                    try
                    {
                        int[] select = (int[])ea.Argument;
                        SourceSelector.HandleTypeSelection(select[0], select[1], this.gridPlaylist);
                    }
                    catch (Exception e2)
                    {
                        logger.Error("Error switching types:" + e2.Message);              
                    }
                };

            bg.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs ea)
            {
                BusyPlaylistGrid.IsBusy = false;                
            };

            int selected = Convert.ToInt32(((ComboBoxItem)listSources.SelectedItem).Tag);            
            int[] indexArgs = new int[] { selected, listType.SelectedIndex };
            BusyPlaylistGrid.BusyContent = "Contacting data source...";
            BusyPlaylistGrid.IsBusy = true;
            bg.RunWorkerAsync(indexArgs);         

        }

        private void btnReloadTitlesToTorrent(object sender, RoutedEventArgs e)
        {
            this.ReloadMoviesFromTable();
        }

        /// <summary>
        /// Scales the row from 1 to 1.07 around its centre over 300 ms. A new ScaleTransform is
        /// installed on each enter, and the animation holds its final value until the mouse leaves.
        /// </summary>
        private void MouseEnterTitleCell(object sender, System.Windows.Input.MouseEventArgs e)
        {
            DataRow row = (DataRow)sender;            
            Storyboard storyboard = new Storyboard();
            ScaleTransform trans = new ScaleTransform(1, 1);
            row.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            row.RenderTransform = trans;
            DoubleAnimation growAnimationX = new DoubleAnimation();
            growAnimationX.Duration = TimeSpan.FromMilliseconds(300);
            growAnimationX.From = 1;
            growAnimationX.To = 1.07;
            storyboard.Children.Add(growAnimationX);
            DoubleAnimation growAnimationY = new DoubleAnimation();
            growAnimationY.Duration = TimeSpan.FromMilliseconds(300);
            growAnimationY.From = 1;
            growAnimationY.To = 1.07;
            storyboard.Children.Add(growAnimationY);
            Storyboard.SetTargetProperty(growAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTargetProperty(growAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(growAnimationX, row);
            Storyboard.SetTarget(growAnimationY, row);
            storyboard.Begin();
        }

        /// <summary>
        /// Reverses the enter animation, from 1.07 back to 1, on a fresh transform.
        /// </summary>
        private void MouseLeaveTitleCell(object sender, System.Windows.Input.MouseEventArgs e)
        {
            DataRow row = (DataRow)sender;   
            Storyboard storyboard = new Storyboard();
            ScaleTransform trans = new ScaleTransform(1, 1);
            row.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            row.RenderTransform = trans;

            DoubleAnimation growAnimationX = new DoubleAnimation();
            growAnimationX.Duration = TimeSpan.FromMilliseconds(300);
            growAnimationX.From = 1.07;
            growAnimationX.To = 1;
            storyboard.Children.Add(growAnimationX);
            DoubleAnimation growAnimationY = new DoubleAnimation();
            growAnimationY.Duration = TimeSpan.FromMilliseconds(300);
            growAnimationY.From = 1.07;
            growAnimationY.To = 1;
            storyboard.Children.Add(growAnimationY);
            Storyboard.SetTargetProperty(growAnimationX, new PropertyPath("RenderTransform.ScaleX"));
            Storyboard.SetTargetProperty(growAnimationY, new PropertyPath("RenderTransform.ScaleY"));
            Storyboard.SetTarget(growAnimationX, row);
            Storyboard.SetTarget(growAnimationY, row);
            storyboard.Begin();
        }

        /// <summary>
        /// Builds a magnet-entry popup in code, centred on the window. Clipboard text that starts
        /// with "magnet:" is filled in. Add closes the popup and passes the box's text to the
        /// engine unchanged.
        /// </summary>
        private void btnAddMagnetLink_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.Popup pop = new System.Windows.Controls.Primitives.Popup();
            StackPanel stack = new StackPanel();
            StackPanel stack2 = new StackPanel();
            stack2.Orientation = Orientation.Horizontal;
            System.Windows.Controls.TextBox txt = new System.Windows.Controls.TextBox();
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
            System.Windows.Controls.Button btnCancel = new System.Windows.Controls.Button();

            
            btn.Content = "Add";
            btnCancel.Content = "Cancel";

            btn.Height = 32;
            btnCancel.Height = 32;
            btn.Width= 200;
            btnCancel.Width = 200;
            txt.Height = 32;
            btn.Click += delegate { 
                pop.IsOpen = false;
                LibTorrent.Instance.AddMagnetLink(txt.Text);
            };

            btnCancel.Click += delegate
                {
                    pop.IsOpen = false;
                };
            
            stack2.Children.Add(btn);
            stack2.Children.Add(btnCancel);
            stack.Children.Add(txt);
            stack.Children.Add(stack2);
            var magnetContents =  Clipboard.GetText();
            if (magnetContents.StartsWith("magnet:"))
            {
                txt.Text = magnetContents;
            }
            pop.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            pop.Child = stack;
            pop.Width = 400;
            pop.Height = 64;
            pop.PlacementTarget = this.window;
            pop.IsOpen = true;
        }
    }
}
