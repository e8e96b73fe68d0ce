/*
 * Static helpers the uninstaller uses for Windows services, processes, registry values, folders
 * and its own environment. Service methods look the name up through ServiceController.GetServices,
 * act on a fresh controller, and dispose every enumerated controller in finally. Registry readers
 * walk HKLM in the 64-bit or 32-bit view and return "0" (or 0) when a key or value is missing or
 * any exception occurs. The two counter writers create the path and let errors propagate, while
 * the other writers swallow them. File helpers copy whole folders or filtered files with
 * overwrite, and delete or lock down folders. The environment helpers remove profiler and
 * host-injection variables from the current process.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Uninstaller
{
    class CommonFunction
    {
        //服務管理
        public static void StopService(string target)
        {
            // The array is only used to check that the name exists; a separate controller does the
            // work, and the finally disposes all enumerated controllers even when the loop returns
            // early.
            ServiceController[] services = ServiceController.GetServices();
            try
            {
                foreach (ServiceController scTemp in services)
                {
                    if (scTemp.ServiceName == target)
                    {
                        using (ServiceController sc = new ServiceController(target))
                        {
                            // Only a Running service is stopped; paused or pending services are
                            // left as they are and the method still returns.
                            if (sc.Status == ServiceControllerStatus.Running)
                            {
                                sc.Stop();
                                // Stop only sends the request, so the loop polls every 500 ms.
                                // Refresh is needed because Status is cached. The loop gives up
                                // after 15 seconds without raising an error, and the message
                                // prints whether or not Stopped was reached.
                                DateTime endTime = DateTime.UtcNow.AddSeconds(15);
                                while (sc.Status != ServiceControllerStatus.Stopped && DateTime.UtcNow < endTime)
                                {
                                    Thread.Sleep(500);
                                    sc.Refresh();
                                }
                                Console.WriteLine("Stop" + target);
                            }
                            // Returns after the first matching name; a name that matches no
                            // service falls through and nothing is done.
                            return;
                        }
                    }
                }
            }
            finally
            {
                foreach (ServiceController disposesc in services)
                {
                    disposesc.Dispose();
                }
            }
        }


        public static void StartService(string target)
        {
            ServiceController[] services = ServiceController.GetServices();
            try
            {
                foreach (ServiceController scTemp in services)
                {
                    if (scTemp.ServiceName == target)
                    {
                        using (ServiceController sc = new ServiceController(target))
                        {
                            // Mirrors StopService: only a Stopped service is started, then it is
                            // polled for up to 15 seconds until it reaches Running.
                            if (sc.Status == ServiceControllerStatus.Stopped)
                            {
                                sc.Start();
                                DateTime endTime = DateTime.UtcNow.AddSeconds(15);
                                while (sc.Status != ServiceControllerStatus.Running && DateTime.UtcNow < endTime)
                                {
                                    Thread.Sleep(500);
                                    sc.Refresh();
                                }
                                Console.WriteLine("Start" + target);
                            }
                            return;
                        }
                    }
                }
            }
            finally
            {
                foreach (ServiceController disposesc in services)
                {
                    disposesc.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps the status enum to its name. "Stopped" comes back both for a stopped service (the
        /// default branch) and for a name matching no installed service, so callers cannot tell
        /// those apart.
        /// </summary>
        public static string ServiceStatus(string target)
        {
            ServiceController[] services = ServiceController.GetServices();
            try
            {
                foreach (ServiceController scTemp in services)
                {
                    if (scTemp.ServiceName == target)
                    {
                        using (ServiceController sc = new ServiceController(target))
                        {
                            switch (sc.Status)
                            {
                                case ServiceControllerStatus.Running:
                                    return "Running";
                                case ServiceControllerStatus.ContinuePending:
                                    return "ContinuePending";
                                case ServiceControllerStatus.Paused:
                                    return "Paused";
                                case ServiceControllerStatus.PausePending:
                                    return "PausePending";
                                case ServiceControllerStatus.StartPending:
                                    return "StartPending";
                                case ServiceControllerStatus.StopPending:
                                    return "StopPending";
                                default:
                                    return "Stopped";
                            }
                        }
                    }
                }
                // Reached only when no installed service has this name.
                return "Stopped";
            }
            finally
            {
                foreach (ServiceController disposesc in services)
                {
                    disposesc.Dispose();
                }
            }
        }

        /// <summary>
        /// Compares ProcessName, which has no .exe suffix, using a case-sensitive ==, and kills
        /// every match; exceptions from Kill, such as access denied, reach the caller.
        /// </summary>
        private static void killProcess(string processname)
        {
            Process[] MyProcesses;
            MyProcesses = Process.GetProcesses();
            foreach (Process MyProcess in MyProcesses)
            {
                if (MyProcess.ProcessName == processname)
                {
                    MyProcess.Kill();
                }
            }
        }

        /// <summary>
        /// Uses the same exact name match as killProcess but returns true at the first hit.
        /// </summary>
        private static bool ProcessExist(string processname)
        {
            Process[] MyProcesses;
            MyProcesses = Process.GetProcesses();
            foreach (Process MyProcess in MyProcesses)
            {
                if (MyProcess.ProcessName == processname)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the flag as a string value in the 64-bit view; CreateSubKey builds the path if it
        /// is missing, and registry errors are not caught here.
        /// </summary>
        public static void writeregistry_errorflag(int flag)//error flag
        {
            using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey ACPath = machineKey.CreateSubKey(@"SOFTWARE\BRIVERIA\ACUninstallTool", true))
            {
                ACPath.SetValue("Flag", flag.ToString());
            }
        }

        /// <summary>
        /// Returns the stored Flag text, or "0" when the key or value is missing or reading fails;
        /// a stored "0" looks the same.
        /// </summary>
        public static string Getregistry_errorflag()
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey SoftwareKey = machineKey.OpenSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        if (SoftwareKey == null)
                        {
                            return "0";
                        }
                        // Opened writable although it is only read, so denied write access throws;
                        // the catch below then yields "0".
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(@"ACUninstallTool", true))
                        {
                            if (Key == null)
                            {
                                return "0";
                            }

                            if (Key.GetValue("Flag") != null)
                            {
                                return Key.GetValue("Flag").ToString();
                            }
                            else
                            {
                                return "0";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }
        public static void writeregistry_retrycount(int count)//retry count
        {
            using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey ACPath = machineKey.CreateSubKey(@"SOFTWARE\BRIVERIA\ACUninstallTool", true))
            {
                // Stored as text and read back with int.Parse by Getregistry_retrycount.
                ACPath.SetValue("TryCount", count.ToString());
            }
        }

        public static int Getregistry_retrycount()
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey SoftwareKey = machineKey.OpenSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        if (SoftwareKey == null)
                        {
                            return 0;
                        }
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(@"ACUninstallTool", true))
                        {
                            if (Key == null)
                            {
                                return 0;
                            }

                            if (Key.GetValue("TryCount") != null)
                            {
                                // The text is parsed back, so "3" gives 3, while text like "abc"
                                // throws FormatException and the catch returns 0.
                                return int.Parse(Key.GetValue("TryCount").ToString());
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the version value under the Update key in the 32-bit registry view, which on
        /// 64-bit Windows is the redirected WOW6432Node branch; returns "0" on any miss or error.
        /// </summary>
        public static string GetOmahaClient()
        {
            try
            {
                using (RegistryKey machineKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey SoftwareKey32 = machineKey32.OpenSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        if (SoftwareKey32 == null)
                        {
                            return "0";
                        }
                        using (RegistryKey Key = SoftwareKey32.OpenSubKey(@"Update", true))
                        {
                            if (Key == null)
                            {
                                return "0";
                            }
                            else if (Key.GetValue("version") != null)
                            {
                                return Key.GetValue("version").ToString();
                            }
                            else
                            {
                                return "0";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }

        public static void Delete_ASUSregpath_viaSubKeyName(string SubKeyName)
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey SoftwareKey = machineKey.CreateSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        // The false argument makes a missing subkey a no-op. CreateSubKey above
                        // creates the parent if it is absent, and any other error is swallowed.
                        SoftwareKey.DeleteSubKeyTree(SubKeyName, false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Generic reader in the HKLM 64-bit view. keypath is opened read-only and subkey writable,
        /// and the value is returned through ToString, so a DWORD 1 comes back as "1"; "0" also
        /// stands for missing or failed.
        /// </summary>
        public static string GetHKLM_registrvianame(string keypath, string subkey, string keyname)
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey SoftwareKey = machineKey.OpenSubKey(keypath))
                    {
                        if (SoftwareKey == null)
                        {
                            return "0";
                        }
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(subkey, true))
                        {
                            if (Key == null)
                            {
                                return "0";
                            }
                            else if (Key.GetValue(keyname) != null)
                            {
                                return Key.GetValue(keyname).ToString();
                            }
                            else
                            {
                                return "0";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }

        /// <summary>
        /// Same lookup as GetHKLM_registrvianame but in the 32-bit view.
        /// </summary>
        public static string GetHKLMx86_registrvianame(string keypath, string subkey, string keyname)
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey SoftwareKey = machineKey.OpenSubKey(keypath))
                    {
                        if (SoftwareKey == null)
                        {
                            return "0";
                        }
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(subkey, true))
                        {
                            if (Key == null)
                            {
                                return "0";
                            }
                            else if (Key.GetValue(keyname) != null)
                            {
                                return Key.GetValue(keyname).ToString();
                            }
                            else
                            {
                                return "0";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }
        /// <summary>
        /// Updates EnableLog in both registry views, but only where the key already exists; neither
        /// block creates it.
        /// </summary>
        public static void setDiagnosisEnablekey(string keyvalue)
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey SoftwareKey = machineKey.CreateSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(@"ARMOURY CRATE Diagnosis", true))
                        {
                            if (Key != null)
                            {
                                // With DWord kind the string is converted to an integer, so "1"
                                // stores 1 while non-numeric text throws. A throw in the 64-bit
                                // block skips the 32-bit block because one catch covers both.
                                Key.SetValue("EnableLog", keyvalue, RegistryValueKind.DWord);
                            }
                        }
                    }
                }

                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey SoftwareKey = machineKey.CreateSubKey(@"SOFTWARE\BRIVERIA\"))
                    {
                        using (RegistryKey Key = SoftwareKey.OpenSubKey(@"ARMOURY CRATE Diagnosis", true))
                        {
                            if (Key != null)
                            {
                                Key.SetValue("EnableLog", keyvalue, RegistryValueKind.DWord);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SetEnableLogValue] Registry write failed: " + ex.Message);
            }
        }

        public static void resetofflineflag()
        {
            try
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey utilitiesKey = machineKey.OpenSubKey(@"SOFTWARE\BRIVERIA", true))
                    {
                        if (utilitiesKey != null)
                        {
                            // False makes an absent value a no-op, and if the parent key is
                            // missing nothing happens.
                            utilitiesKey.DeleteValue("OfflinePackageMode",false);
                           
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

           
        }
        /// <summary>
        /// True when the 32-bit WebAC key has any subkey other than the exact, case-sensitive name
        /// Fiirmware. For example, {Fiirmware} gives false, {Fiirmware, X} gives true, and a
        /// missing key gives false. Registry exceptions are not caught.
        /// </summary>
        public static bool includeModleApp()
        {
            bool includeModle = false;
            string modleRegedit = @"SOFTWARE\BRIVERIA\WebAC";
            using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey utilitiesKey = machineKey.OpenSubKey(modleRegedit))
            {
                if (utilitiesKey != null)
                {
                    foreach (string appName in utilitiesKey.GetSubKeyNames())
                    {
                        if (!appName.Equals("Fiirmware"))
                        {
                            includeModle = true;
                        }
                    }
                }
            }
            return includeModle;
        }

        //copy folder
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            // Throws rather than returning, so callers must handle a missing source.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Listed before the destination is created, so a destination nested directly inside
            // the source is not itself included in the recursion at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Existing files at the destination are overwritten; extra files already there are
                // kept.
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                // With copySubDirs false, only the top-level files are copied.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        //copy file by ExtensionName
        public static void fileCopybyExtensionName(string sourceDirName, string destDirName, string ExtensionName)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Extension includes the dot and compares case-sensitively, so the filter must be
                // like ".dll", and ".DLL" files won't match. Only the top level is copied.
                if (file.Extension == ExtensionName)
                {
                    file.CopyTo(temppath, true);
                }
                // get all file 
                else if (ExtensionName == "") {
                    // An empty filter copies every file; files without an extension already match
                    // in the first branch.
                    file.CopyTo(temppath, true);
                }
            }
        }

        //copy file by file name
        public static void fileCopybyFileName(string sourceDirName, string destDirName, string ExtensionName)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Despite its name, ExtensionName is an extension filter here too. A file must
                // also contain one of these substrings, case-sensitively: with ".dll",
                // "Foo_HAL.dll" is copied but "foo_hal.dll" is not.
                if (file.Extension == ExtensionName)
                {
                    if (file.Name.Contains("BRIVERIA") ||
                        file.Name.Contains("AURA") ||
                        file.Name.Contains("HAL") ||
                        file.Name.Contains("Armoury"))
                    {
                        file.CopyTo(temppath, true);
                    }
                }
            }
        }

        public static void DeleteDirectoryForcibly(string directoryPath, bool silent = false)
        {
            try
            {
                // A missing path is not treated as an error.
                if (!Directory.Exists(directoryPath))
                {
                    return; 
                }
                // Recursive Directory.Delete fails on read-only entries, so the flag is cleared on
                // every file, then every subfolder, then the root, keeping the other attributes.
                foreach (var file in Directory.GetFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories))
                {
                    FileAttributes att = File.GetAttributes(file);
                    if (att.HasFlag(FileAttributes.ReadOnly))
                    {
                        File.SetAttributes(file, att & ~FileAttributes.ReadOnly);
                    }
                }
                foreach (var dir in Directory.GetDirectories(directoryPath, "*", System.IO.SearchOption.AllDirectories))
                {
                    FileAttributes dirAtt = File.GetAttributes(dir);
                    if (dirAtt.HasFlag(FileAttributes.ReadOnly))
                    {
                        File.SetAttributes(dir, dirAtt & ~FileAttributes.ReadOnly);
                    }
                }
                FileAttributes rootAtt = File.GetAttributes(directoryPath);
                if (rootAtt.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(directoryPath, rootAtt & ~FileAttributes.ReadOnly);
                }
                // Failures from any step are logged through UninstallManager.ShowLog unless
                // silent, and are never rethrown.
                Directory.Delete(directoryPath, true);
                if (!silent)
                {
                    UninstallManager.ShowLog("Successfully forcibly deleted directory: " + directoryPath);
                }
            }
            catch (IOException ex)
            {
                if (!silent)
                {
                    UninstallManager.ShowLog("An IO error occurred while deleting directory '" + directoryPath + "' (file may be locked): " + ex.Message);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                if (!silent)
                {
                    UninstallManager.ShowLog("A permission error occurred while deleting directory '" + directoryPath + "': " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    UninstallManager.ShowLog("An unexpected error occurred while deleting directory '" + directoryPath + "': " + ex.Message);
                }
            }
        }

        public static void CreateRestrictedDirectory(string path)
        {
            // The new security object starts empty, so the final ACL holds only the two rules
            // added below.
            DirectorySecurity ds = new DirectorySecurity();

            // Block Inheritance + Remove all permissions (including child folders)
            ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // Set Full Control for Administrators (SID: S-1-5-32-544)
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Set Full Control for System (SID: S-1-5-18)
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // For an existing folder, SetAccessControl writes this whole DACL, replacing its
            // current explicit entries and cutting inheritance from the parent.
            if (!Directory.Exists(path))
            {
                // Directory doesn't exist, create and apply permissions
                Directory.CreateDirectory(path, ds);
            }
            else
            {
                // Directory exists, directly modify its permissions
                Directory.SetAccessControl(path, ds);
            }
        }

        // Daemon child processes inherit the spawning process's environment
        // via CreateProcess, so subprocesses spawned by later child processes can also
        // pick up any environment table changes made here.
        static readonly System.Collections.Generic.HashSet<string> BlockedEnvironmentKeysExact =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                // Native CLR profilers
                "COR_ENABLE_PROFILING",
                "CORECLR_ENABLE_PROFILING",

                // Managed AppDomain & host / SDK injection
                "APPDOMAIN_MANAGER_ASM",
                "APPDOMAIN_MANAGER_TYPE",
                "DOTNET_STARTUP_HOOKS",
                "DOTNET_ADDITIONAL_DEPS",
                "DOTNET_ADDITIONALDEPS", // not standard but blocked for safety
                "DOTNET_SHARED_STORE",
                "DOTNET_BUNDLE_EXTRACT_BASE_DIR",
                "DOTNET_DiagnosticPorts",
                "DOTNET_MULTILEVEL_LOOKUP",
                "DOTNET_ROOT",
                "DOTNET_ROOT(x86)",
                "DOTNET_ROOT_X86",
                "DOTNET_ROOT_X64",
                "DOTNET_ROOT_ARM64",
                "DOTNET_HOST_PATH",
            };

        /// <summary>
        /// Matched with StartsWith ignoring case, so any variable beginning with one of these, such
        /// as COR_PROFILER_PATH or complus_foo, is blocked.
        /// </summary>
        static readonly string[] BlockedEnvironmentKeyPrefixes =
        {
            "COR_PROFILER",
            "CORECLR_PROFILER",
            "COMPLUS_",
        };

        /// <summary>
        /// Exact names are checked first through the case-insensitive set, then the prefixes; null
        /// or empty is never blocked. For example, "dotnet_root" is blocked but "DOTNET_ROOTX" is
        /// not.
        /// </summary>
        public static bool IsBlockedEnvironmentKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            if (BlockedEnvironmentKeysExact.Contains(key))
            {
                return true;
            }

            foreach (var prefix in BlockedEnvironmentKeyPrefixes)
            {
                if (key.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static void StripBlockedProcessEnvironmentVariables()
        {
            // Names are copied into an array, then each blocked one is removed. This changes only
            // this process's environment and that of processes it starts later, not ones already
            // running.
            var vars = Environment.GetEnvironmentVariables();
            var keys = new string[vars.Keys.Count];
            vars.Keys.CopyTo(keys, 0);

            foreach (var key in keys)
            {
                // Setting the variable to null removes it from the process block.
                if (IsBlockedEnvironmentKey(key))
                {
                    Environment.SetEnvironmentVariable(key, null);
                }
            }
        }
    }
}
