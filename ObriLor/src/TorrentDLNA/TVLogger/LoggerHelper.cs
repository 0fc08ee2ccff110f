/*
 * Routes log4net events into the WPF application's Events list. SetupLogging configures log4net
 * with a NotifyAppender at INFO threshold, the appender hands each event to the UI dispatcher, and
 * AddEvent keeps the list bounded. The Appender property finds the configured NotifyAppender again
 * by scanning the appenders of the loggers' repositories.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using ObriLor;


namespace TorrentDLNA.TVLogger
{
    /// <summary>
    /// A log4net Appender that writes to terminal and inner logger.
    /// </summary>
    public class NotifyAppender : log4net.Appender.AppenderSkeleton
    {
        /// <summary>
        /// Signature matches AddEvent so Append can marshal a logging event onto the UI
        /// dispatcher.
        /// </summary>
        public delegate void AddEventDelegate(log4net.Core.LoggingEvent loggingEvent);
        Dispatcher mainDispatcher;

        public NotifyAppender Appender
        {
            get {
                // When no loggers exist yet, one info message is logged before the scan; the first
                // NotifyAppender found is returned, or null if there is none.
                if (log4net.LogManager.GetCurrentLoggers().Count() == 0)
                {
                    new DralaFen.SimpleDlna.Utilities.Logging().Info("Starting logger.");
                }

                foreach (var l in log4net.LogManager.GetCurrentLoggers())
                {
                    foreach (var a in l.Logger.Repository.GetAppenders())
                    {
                        if (a is NotifyAppender) {
                            return a as NotifyAppender;
                        }
                    }
                }
                return null;
            }
        }

        public NotifyAppender(Dispatcher disp)
        {
            this.mainDispatcher = disp;
        }

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            // BeginInvoke queues AddEvent on the dispatcher's thread without waiting, so events
            // logged on any thread reach the list through the dispatcher.
            mainDispatcher.BeginInvoke(new AddEventDelegate(AddEvent), loggingEvent);
        }

        public void AddEvent(log4net.Core.LoggingEvent loggingEvent)
        {
            // Past 1000 entries, the oldest 500 are dropped before adding; for example, 1001
            // entries become 501, then 502.
            if (((ObriLor.App)System.Windows.Application.Current).Events.Count() > 1000)
            {
                for (int i = 0; i < 500; i++)
                {
                    ((ObriLor.App)System.Windows.Application.Current).Events.RemoveAt(0);
                }
            }
            ((ObriLor.App)System.Windows.Application.Current).Events.Add(loggingEvent);
        }
    }

    public static class Setup
    {
        public static void SetupLogging(Dispatcher mainDispatcher)
        {
            var appender = new NotifyAppender(mainDispatcher);
            log4net.Config.BasicConfigurator.Configure(appender);
            var repository = log4net.LogManager.GetRepository();
            // Events below INFO, such as DEBUG, are discarded at the repository.
            var level = repository.LevelMap["INFO"];
            repository.Threshold = level;
        }
    }
}
