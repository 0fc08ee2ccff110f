/*
 * Updates the running executable from binary patches. CheckForUpdates asks a remote endpoint
 * whether a patch exists for the current file version and, if so, downloads it asynchronously next
 * to the executable. The completion handler then finds the patch, applies it with BsDiff to
 * produce obrilor.updated.exe, and swaps that file in, keeping the previous executable as a .old
 * copy. Every step is appended to installer.log.
 */
using System;
using System.Reflection; //For reading product verion
using System.Diagnostics;
using System.Net; //For file downloads
using System.IO;

namespace ObriLor.Helpers
{
    class UpgradeManager
    {
        string CurrentExe;
        string CurrentVersion;
        /// <summary>
        /// A relative name, so the patched file is written to and moved from the current working
        /// directory, not the executable's folder.
        /// </summary>
        string UpdatedExe = "obrilor.updated.exe";

        private static UpgradeManager instance = null;

        public static UpgradeManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpgradeManager();
                }

                return instance;
            }
        }

        void Debug(string msg)
        {
            // Opens, appends and closes the log on every call; installer.log is also relative to
            // the working directory.
            using (StreamWriter w = System.IO.File.AppendText("installer.log"))
            {
                w.WriteLine("[" + DateTime.Now.ToString() + "] " + msg);
                
            }
        }

        private UpgradeManager() 
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            CurrentExe = fileVersionInfo.FileName;
            CurrentVersion = fileVersionInfo.FileVersion;

            Debug("---upgrade manager started----"+CurrentVersion+"----");
        }

        public enum PatchType { Patch, None }

        public void CheckForUpdates()
        {
            if (TestForUpdate() == PatchType.Patch) StartDownloadPatch();
        }
        private PatchType TestForUpdate()
        {
            using (WebClient wc = new WebClient())
            {
                string canUpgrade = wc.DownloadString("https://www.updates.example/admin/check?version=" + CurrentVersion);
                // Only the exact reply TRUE counts; any other text, including lower case or
                // trailing whitespace, means no patch.
                if (canUpgrade == "TRUE") { Debug("Patch exists for:" + CurrentVersion); return PatchType.Patch; }
                else { Debug("No patch available:" + CurrentVersion); return PatchType.None; }
            }
        }

        private void StartDownloadPatch()
        {
            Debug("Patch download started for:" + CurrentVersion);
            
            WebClient wc = new WebClient();
            wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(client_DownloadPatchCompleted);
            // The patch is saved as <version>-latest.patch, a *.patch name with the version prefix
            // that IsExistsPatchFile looks for later.
            wc.DownloadFileAsync(new Uri("https://www.updates.example/admin/patch?version=" + CurrentVersion), Path.Combine(Path.GetDirectoryName(CurrentExe), CurrentVersion + "-latest.patch"));

        }
        void client_DownloadPatchCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download only logs and stops, so no patching is attempted.
            if (e.Error != null || e.Cancelled) { Debug("Patch download failed:" + (e.Error != null ? e.Error.Message : "cancelled")); return; }
            Debug("Patch download completed");
            CheckForPatches();

        }

        void CheckForPatches()
        {
            Debug("Starting check for patches");
            var patch = IsExistsPatchFile("patch");
            if (patch == String.Empty) { Debug("No patch file found"); return; }

            Debug("Patch file found:" + patch);
            // Files are swapped only after the patched output was fully written; if HandlePatch
            // fails, the patch file stays where it is.
            if (HandlePatch(patch))
            {
                try
                {
                    Debug("Deleting patch:" + patch);
                    System.IO.File.Delete(patch);
                    Debug("Renaming file:" + CurrentExe + " to: " + CurrentExe + ".old");

                    if (System.IO.File.Exists(CurrentExe + ".old")) System.IO.File.Delete(CurrentExe + ".old");
                    // The running executable is moved aside rather than overwritten, and any
                    // earlier .old copy is deleted first because File.Move fails when the target
                    // exists.
                    System.IO.File.Move(CurrentExe, CurrentExe + ".old");

                    Debug("Renaming patched file:" + UpdatedExe + " to: " + CurrentExe);
                    System.IO.File.Move(UpdatedExe, CurrentExe);
                }
                catch (Exception e)
                {
                    Debug("Error checking patch:" + e.Message);
                }
            }

        }

        private bool HandlePatch(string patchFile)
        {
            try
            {

                Debug("Combining:" + CurrentExe + " with: " + patchFile + " to make:" + UpdatedExe);
                using (var inputStream = new FileStream(CurrentExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var outputStream = new FileStream(UpdatedExe, FileMode.Create))
                    BsDiff.BinaryPatchUtility.Apply(inputStream, () => new FileStream(patchFile, FileMode.Open, FileAccess.Read, FileShare.Read), outputStream);


                return true;
            }
            catch (Exception e)
            {
                Debug("Error patching obrilor:" + e.Message);
                return false;
                
            }
            
        }

        private string IsExistsPatchFile(string suffix)
        {
            // Returns the first *.<suffix> file in the executable's folder whose name starts with
            // the current version, or an empty string when none match.
            var patches = Directory.GetFiles(System.IO.Path.GetDirectoryName(CurrentExe), "*." + suffix);
            foreach (var p in patches)
            {
                Debug("Checking patch: "+p+" for current version:"+CurrentVersion);
                if (System.IO.Path.GetFileName(p).StartsWith(CurrentVersion)) return p;
            }
           return String.Empty;
        }
    } 
}
