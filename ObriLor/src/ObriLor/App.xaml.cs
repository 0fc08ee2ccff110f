using System.Collections.ObjectModel;
using System.Windows;
using log4net.Core;

namespace ObriLor
{
    /// <summary>
    /// The program's start; keeps the log events that the Logs tab shows.
    /// </summary>
    public partial class App : Application
    {
        public ObservableCollection<LoggingEvent> Events { get; } = new ObservableCollection<LoggingEvent>();
    }
}
