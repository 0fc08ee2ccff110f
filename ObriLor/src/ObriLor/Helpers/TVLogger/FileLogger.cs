using System;
using System.IO;

namespace ObriLor.Helpers.TVLogger
{
    /// <summary>
    /// Appends text to log files of their own, such as subtitles.log, in the program's AppData
    /// folder.
    /// </summary>
    public class FileLogger
    {
        private static FileLogger instance;

        public static FileLogger Instance
        {
            get
            {
                if (instance == null)
                    instance = new FileLogger();
                return instance;
            }
        }

        private FileLogger() { }

        public void Write(string fileName, string text)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obrilor");
            // Subtitles for several torrents can be made at once, each from its own thread.
            lock (this)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, fileName), text);
            }
        }
    }
}
