/*
 * Holds process-wide folder paths computed once when the type loads, each ending in a backslash so
 * callers can append file names directly.
 */
using System;
using System.IO;

namespace Uninstaller
{
    internal class GlobalVariables
    {
        /// <summary>
        /// Root of the drive holding the system directory, e.g. "C:\"; Logpath is built on the same
        /// root.
        /// </summary>
        public static readonly string ospath = Path.GetPathRoot(Environment.SystemDirectory);

        /// <summary>
        /// UninstallLogpath appends a relative folder to this base directory, so it relies on the
        /// base ending in a separator.
        /// </summary>
        public static string exepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        public static string Logpath = Path.GetPathRoot(Environment.SystemDirectory) + "ProgramData\\BRIVERIA\\ACUTLog\\LOG\\";

        public static string UninstallLogpath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "LOG\\UninstallLog\\";

        public static string AcSdkInsLog = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AcSdkInsLog\\";

        public static string CreatorFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\B9ECED6F.AURACreator_qmba6cd70vzyy\\LocalState\\";

        public static string ACFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\B9ECED6F.ArmouryCrate_qmba6cd70vzyy\\LocalState\\";

        // Armoury Crate Diagnosis session log path.
        public static string ACSUserSessionLogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BRIVERIA\\ARMOURY CRATE Diagnosis\\";
    }
}
