using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ObriLor.Helpers
{
    /// <summary>
    /// Magnet links from the command line, the buffered share of a torrent, and the registry
    /// entries that start ObriLor with Windows and make it the magnet: link handler.
    /// </summary>
    class RegistryHandler
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string MagnetKey = @"Software\Classes\magnet";

        private static string ExePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// Hands a magnet link to the engine, started first when it does not run yet. True only
        /// when another ObriLor instance runs: it shows the torrent, so this one can close.
        /// </summary>
        public static bool HandleManuallyAddedMagnet(string arg)
        {
            if (arg == null || !arg.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            bool added = LibTorrent.Instance.StartClient() && LibTorrent.Instance.AddMagnetLink(arg);
            int self = Process.GetCurrentProcess().Id;
            return added && Process.GetProcessesByName("ObriLor").Any(p => p.Id != self);
        }

        /// <summary>
        /// The share of pieces ('1' in the bit field) held without a gap from the first piece,
        /// as "NN %": "1101" gives "50 %".
        /// </summary>
        public static string CalcBuffered(string bitField)
        {
            if (string.IsNullOrEmpty(bitField))
            {
                return "0 %";
            }
            int held = bitField.TakeWhile(c => c == '1').Count();
            return (100 * held / bitField.Length) + " %";
        }

        public static void RegisterInStartup(bool isChecked)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (isChecked)
                {
                    key.SetValue("ObriLor", "\"" + ExePath + "\"");
                }
                else
                {
                    key.DeleteValue("ObriLor", false);
                }
            }
        }

        /// <summary>
        /// Registers ObriLor as the handler of magnet: links for the current user.
        /// </summary>
        public static void HandleMagnetUrls()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MagnetKey))
            {
                key.SetValue("", "URL:Magnet link");
                key.SetValue("URL Protocol", "");
                using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue("", "\"" + ExePath + "\",0");
                }
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                {
                    command.SetValue("", "\"" + ExePath + "\" \"%1\"");
                }
            }
        }
    }
}
