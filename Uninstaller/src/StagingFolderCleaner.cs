using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Uninstaller
{
    /// <summary>
    /// Cleans up the ACUT staging folder after successful uninstallation (exit 0).
    /// Files are scheduled for deletion on the next reboot via MOVEFILE_DELAY_UNTIL_REBOOT.
    /// </summary>
    internal static class StagingFolderCleaner
    {
        // Windows API: schedule a file or directory for deletion at the next system restart
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        /// <summary>
        /// With a null new name and MOVEFILE_DELAY_UNTIL_REBOOT, MoveFileEx only registers the path
        /// for removal at the next restart. Nothing is deleted now, so files still in use,
        /// including the running executable, can be scheduled.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        /// <summary>
        /// If the uninstallation completed successfully (exit 0), schedule the entire
        /// BRIVERIA\ACUTStaging folder for deletion on the next reboot.
        /// Falls back to an Application Event Log entry if scheduling fails.
        /// </summary>
        public static void ScheduleCleanupIfNeeded(int exitCode)
        {
            // Any non-zero exit code leaves the staging folder in place.
            if (exitCode != 0)
                return;

            // The trailing backslash makes the StartsWith check match only paths inside this
            // folder, not a sibling folder whose name begins the same way.
            string stagingFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"BRIVERIA\ACUTStaging\");

            // Safety check: only delete if we are actually running from the staging folder
            if (!GlobalVariables.exepath.StartsWith(stagingFolderPath, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                // A false return from MoveFileEx does not throw, so only exceptions from checking
                // or listing the folder reach the event log fallback.
                ScheduleDirectoryForDeletion(stagingFolderPath);
            }
            catch (Exception ex)
            {
                // Fallback: write to Application Event Log so the failure is visible
                try
                {
                    var eventLog = new EventLog("Application");
                    // WriteEntry registers this source if it does not exist yet, which needs
                    // administrator rights. A failure there falls through to Trace.
                    eventLog.Source = "Armoury Crate Uninstall Tool";
                    using (eventLog)
                    {
                        eventLog.WriteEntry(
                            $"[ACUT] StagingFolderCleaner failed: {ex.Message}",
                            EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex2)
                {
                    // This is the last resort, so no exception ever leaves
                    // ScheduleCleanupIfNeeded.
                    Trace.WriteLine("[StagingFolderCleaner] EventLog write failed: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// Schedule all files and subdirectories inside <paramref name="dirPath"/> for deletion
        /// on the next reboot, including the directory itself.
        /// </summary>
        private static void ScheduleDirectoryForDeletion(string dirPath)
        {
            // A missing folder is a no-op. Files are scheduled before folders, and folders longest
            // path first, so a child always comes before its parent. Each folder then comes after
            // its contents and can be empty when its turn comes. The root is scheduled last,
            // without its trailing separator.
            if (!Directory.Exists(dirPath))
                return;

            // 1. Schedule all files for deletion
            foreach (string file in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT);

            // 2. Schedule all subdirectories for deletion (deepest-first so the OS can process in order)
            foreach (string subDir in Directory.GetDirectories(dirPath, "*", SearchOption.AllDirectories)
                                               .OrderByDescending(d => d.Length))
                MoveFileEx(subDir, null, MOVEFILE_DELAY_UNTIL_REBOOT);

            // 3. Schedule the directory itself for deletion
            MoveFileEx(dirPath.TrimEnd('\\', '/'), null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }
}
