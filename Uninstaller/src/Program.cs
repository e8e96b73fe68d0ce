using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Uninstaller
{
    /// <summary>
    /// Command-line entry point. It runs one uninstall step per invocation, selected by the first
    /// argument, after checking the helper DLLs in the application folder.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Delegate for a method that is called without any arguments.
        /// </summary>
        private delegate void NoArgDelegate();

        /// <summary>
        /// Delegate for a method that is called with one integer argument.
        /// </summary>
        private delegate void OneArgDelegate(int arg);

        /// <summary>
        /// Delegate for a method that is called with a string and an integer argument.
        /// </summary>
        private delegate void TwoArgDelegate(string arg, int arg2);

        /// <summary>
        /// Both flags go to SetDefaultDllDirectories together (0x800 | 0x200 = 0xA00), so DLL
        /// lookups for this process search only System32 and the application directory.
        /// </summary>
        private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;
        private const uint LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200;

        /// <summary>
        /// Exit code used when an allowlisted DLL fails signature verification.
        /// </summary>
        private const int RESULT_SIGNATURE_FAILURE = -1;

        /// <summary>
        /// The exit code of the current uninstall step.
        /// </summary>
        public int exitcode;

        /// <summary>
        /// The enable processes to access files/directories in other search directories.
        /// </summary>
        /// <param name="DirectoryFlags">The flags.</param>
        /// <returns>Operation result.</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        /// <summary>
        /// Adds a directory to the search path used to locate DLLs for the application.
        /// </summary>
        /// <param name="NewDirectory">The directory to be added.</param>
        /// <returns>Operation result.</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddDllDirectory(string NewDirectory);

        #region Vulnerable Mitigation-20250213
        /// <summary>
        /// Only the redirection-trust policy is declared. Its value 16 is the Windows policy number
        /// for that mitigation.
        /// </summary>
        private enum ProcessMitigationPolicy
        {
            ProcessRedirectionTrustPolicy = 16
        }

        /// <summary>
        /// Flags and _bitfield share offset 0, so the struct stays 4 bytes. A bit set through the
        /// properties shows up in Flags without any copying.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY
        {
            [FieldOffset(0)]
            public uint Flags;

            // Access via Flags
            [FieldOffset(0)]
            private uint _bitfield;

            public bool EnforceRedirectionTrust
            {
                get => (_bitfield & 0b01) != 0;
                // The u suffix keeps the mask a uint. An int mask would widen the expression to
                // long, and it could not be assigned back. Example: with _bitfield = 0b10, setting
                // true gives 0b11 and setting false gives 0b10 again.
                set => _bitfield = value ? (_bitfield | 0b01) : (_bitfield & ~0b01u);
            }

            public bool AuditRedirectionTrust
            {
                get => (_bitfield & 0b10) != 0;
                set => _bitfield = value ? (_bitfield | 0b10) : (_bitfield & ~0b10u);
            }

            public uint ReservedFlags
            {
                get => _bitfield >> 2;
                // The low two bits are kept, and the value is shifted above them, so bits 30 and
                // 31 of value are lost. Example: _bitfield = 0b01 and value = 3 give 0b1101 = 13,
                // and the getter then returns 13 >> 2 = 3.
                set => _bitfield = (_bitfield & 0b11) | (value << 2);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(
            ProcessMitigationPolicy mitigationPolicy,
            ref PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY lpBuffer,
            nuint dwLength);

        private static bool EnableRedirectionGuard()
        {
            // Only bit 0 is set. Audit and the reserved bits stay 0, so Flags is 1.
            var policy = new PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY
            {
                EnforceRedirectionTrust = true
            };
            // The length passed must be the struct size, which is 4 here. SetLastError on the
            // import lets the caller read the failure code.
            return SetProcessMitigationPolicy(ProcessMitigationPolicy.ProcessRedirectionTrustPolicy, ref policy, (nuint)Marshal.SizeOf(typeof(PROCESS_MITIGATION_REDIRECTION_TRUST_POLICY)));
        }
        #endregion

        /// <summary>
        /// The main function of uninstall armoury crate via silent, it will uninstall by correct sequence.
        /// </summary>
        /// <param name="args">The parameter to execute relevant executor.</param>
        static int Main(string[] args)
        {
            // [Security 20260407] Strip GetEnvironmentVariable override paths so a
            // later platform-call-site PATH lookup cannot fall back to attacker-influenced
            // directories. Harmless if nothing was set; must run before any
            // Process.Start / LoadLibrary / DllImport call.
            Uninstaller.CommonFunction.StripBlockedProcessEnvironmentVariables();

            // The instance only carries exitcode and the instance PackageLog. Every branch below
            // uses the same object.
            Program p = new Program();

            if (!EnableRedirectionGuard())
            {
                // GetLastWin32Error is evaluated before ShowLog runs, so it reports the
                // SetProcessMitigationPolicy failure. A failure is only logged, and the run
                // continues without the policy.
                UninstallManager.ShowLog($"[Error] Failed to enable redirection guard. Error: {Marshal.GetLastWin32Error()}");
            }
            else
            {
                UninstallManager.ShowLog("Redirection Trust Policy enabled successfully.");
            }

            // [Security 20260407] Restrict uninstaller-level DLL resolution to
            // System32 + trusted app dir. Eliminates CWD / PATH-based DLL hijack for
            // any DllImport in this process.
            SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32 | LOAD_LIBRARY_SEARCH_APPLICATION_DIR);

            int exitCode = 0;
            // BaseDirectory is the executable's folder, so the checked DLL paths never depend on
            // the current directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // [Security 20260407] Keep the verified handles alive through every
            // LoadLibrary / CreateProcess call, so no post-verify file swap survives.
            // Exits with -1 if any allowlisted DLL under baseDir fails verification.
            string[] dllsToLock = new[]
            {
                System.IO.Path.Combine(baseDir, "ServiceUninstall.dll"),
                System.IO.Path.Combine(baseDir, "HalUninstall.dll"),
                System.IO.Path.Combine(baseDir, "DeviceUninstall.dll"),
                System.IO.Path.Combine(baseDir, "KillProcess.dll"),
                System.IO.Path.Combine(baseDir, "UninstallFanCtrlSvcLib.dll")
            };
            // The returned streams stay open for the whole run, which keeps the verified files
            // held. The list grows in the same order as dllsToLock.
            List<System.IO.FileStream> lockedDlls = new List<System.IO.FileStream>();
            foreach (string dllPath in dllsToLock)
            {
                System.IO.FileStream fs = SignatureVerifier.VerifyAllowlistLocked(dllPath);
                // A null stream means that file failed verification. Streams opened before it are
                // disposed, and nothing is held for the failing file itself.
                if (fs == null)
                {
                    UninstallManager.ShowLog("[SignatureVerifier] Signature verification failed: " + System.IO.Path.GetFileName(dllPath));
                    foreach (System.IO.FileStream held in lockedDlls) held.Dispose();
                    // Environment.Exit ends the process here, so the remaining files are not
                    // checked and the exit code is -1.
                    Environment.Exit(RESULT_SIGNATURE_FAILURE);
                }
                lockedDlls.Add(fs);
            }

            // This check runs after verification. With no arguments and a DLL that fails
            // verification, the exit code is -1, not 1.
            if (args.Length == 0)
            {
                UninstallManager.ShowLog("[Error] No arguments provided. Usage: Uninstaller.exe <command>");
                foreach (System.IO.FileStream fs in lockedDlls) fs.Dispose();
                return 1;
            }

            // Only args[0] is read, and it must match exactly, including case. An unrecognized
            // command reaches the end of Main and returns 0.
            if (args[0] == "-LogPackaging")
            {
                /// <summary>
                /// The start flag for packlage log.
                /// </summary>
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Armoury Crate Uninstall Tool";
                    eventLog.WriteEntry("[ACUT][" + Assembly.GetExecutingAssembly().GetName().Version + "] Uninstall start.", EventLogEntryType.Information);
                }

                p.exitcode = 0;

                // TrimEnd drops the trailing backslash so that GetDirectoryName returns the parent
                // of Logpath. For example, "C:\A\B\" becomes "C:\A". The parent is created before
                // Logpath itself.
                Uninstaller.CommonFunction.CreateRestrictedDirectory(Path.GetDirectoryName(GlobalVariables.Logpath.TrimEnd('\\')));
                Uninstaller.CommonFunction.CreateRestrictedDirectory(GlobalVariables.Logpath);
                UninstallManager.ShowLog("Tool Version : " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                UninstallManager.ShowLog("===== Log Packaging =====");

                // The first exception from any section skips every later section and returns 1.
                // Files already copied stay in Logpath.
                try
                {
                    //Diagnosis
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ARMOURY CRATE Diagnosis\\"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "ACDiagnosis"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "ACDiagnosis");

                        Uninstaller.CommonFunction.DirectoryCopy(
                            GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ARMOURY CRATE Diagnosis\\",
                            GlobalVariables.Logpath + "ACDiagnosis", true);
                    }
                    else
                    {
                        UninstallManager.ShowLog("ARMOURY CRATE Diagnosis folder doesn't exist.");
                    }

                    //RLS
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ROG Live Service\\"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "RLS"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "RLS");

                        Uninstaller.CommonFunction.fileCopybyExtensionName(
                            GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ROG Live Service\\",
                            GlobalVariables.Logpath + "RLS", "");
                    }
                    else
                    {
                        UninstallManager.ShowLog("RLS folder doesn't exist.");
                    }

                    //AC30
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\RogAura30"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "AC30"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "AC30");

                        Uninstaller.CommonFunction.fileCopybyExtensionName(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\RogAura30",
                            GlobalVariables.Logpath + "AC30", "");
                    }
                    else
                    {
                        UninstallManager.ShowLog("AC30Log folder doesn't exist.");
                    }

                    //Update
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\Update\\"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "Update"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "Update");

                        Uninstaller.CommonFunction.DirectoryCopy(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\Update\\", GlobalVariables.Logpath + "Update", true);
                    }
                    else
                    {
                        UninstallManager.ShowLog("UpdateLog folder doesn't exist.");
                    }

                    //LoaderLog
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ALL\\"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "ALL"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "ALL");

                        Uninstaller.CommonFunction.DirectoryCopy(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ALL\\", GlobalVariables.Logpath + "ALL", true);
                    }
                    else
                    {
                        UninstallManager.ShowLog("LoaderLog folder doesn't exist.");
                    }

                    //ACS
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ARMOURY CRATE Service\\"))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "ACS"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "ACS");

                        Uninstaller.CommonFunction.DirectoryCopy(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ARMOURY CRATE Service\\", GlobalVariables.Logpath + "ACS", true);

                        if (Directory.Exists(GlobalVariables.ACSUserSessionLogPath))
                        {
                            // The user-session logs go into the same ACS destination as the
                            // service folder. A file with the same name may replace the one copied
                            // just before.
                            Uninstaller.CommonFunction.DirectoryCopy(GlobalVariables.ACSUserSessionLogPath, GlobalVariables.Logpath + "ACS", true);
                        }
                    }
                    else
                    {
                        UninstallManager.ShowLog("ACService doesn't exist.");
                    }

                    //UI
                    if (Directory.Exists(GlobalVariables.CreatorFolderPath))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "Creator"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "Creator");

                        if (File.Exists(GlobalVariables.CreatorFolderPath + "DebugLog.log"))
                            File.Copy(GlobalVariables.CreatorFolderPath + "DebugLog.log", GlobalVariables.Logpath + "\\Creator\\DebugLog.log", true);

                        if (File.Exists(GlobalVariables.CreatorFolderPath + "LastPlayScript.xml"))
                            File.Copy(GlobalVariables.CreatorFolderPath + "LastPlayScript.xml", GlobalVariables.Logpath + "\\Creator\\LastPlayScript.xml", true);

                        if (File.Exists(GlobalVariables.ospath + "Program Files (x86)\\LightingService\\script\\LastScript.xml"))
                            File.Copy(GlobalVariables.ospath + "Program Files (x86)\\LightingService\\script\\LastScript.xml", GlobalVariables.Logpath + "\\Creator\\LastScript.xml", true);
                    }
                    else
                    {
                        UninstallManager.ShowLog("UI folder doesn't exist.");
                    }

                    //AC
                    if (Directory.Exists(GlobalVariables.ACFolderPath))
                    {
                        if (!Directory.Exists(GlobalVariables.Logpath + "AC"))
                            Directory.CreateDirectory(GlobalVariables.Logpath + "AC");

                        string GameVisual = GlobalVariables.ACFolderPath + "GameVisual";
                        if (Directory.Exists(GameVisual))
                        {
                            Uninstaller.CommonFunction.DirectoryCopy(GameVisual, GlobalVariables.Logpath + "AC\\GameVisual", true);
                        }

                        Uninstaller.CommonFunction.fileCopybyExtensionName(GlobalVariables.ACFolderPath, GlobalVariables.Logpath + "AC", ".log");
                    }
                    else
                    {
                        UninstallManager.ShowLog("AC folder doesn't exist.");
                    }

                    //WindowsTemp
                    //error log
                    if (!Directory.Exists(GlobalVariables.Logpath + "WindowsTemp"))
                        Directory.CreateDirectory(GlobalVariables.Logpath + "WindowsTemp");

                    Uninstaller.CommonFunction.fileCopybyFileName(GlobalVariables.ospath + "Windows\\Temp\\", GlobalVariables.Logpath + "WindowsTemp", ".log");

                    //Acsdk
                    if (!Directory.Exists(GlobalVariables.Logpath + "AcSdkInsLog"))
                        Directory.CreateDirectory(GlobalVariables.Logpath + "AcSdkInsLog");

                    if (Directory.Exists(GlobalVariables.AcSdkInsLog))
                    {
                        Uninstaller.CommonFunction.fileCopybyExtensionName(GlobalVariables.AcSdkInsLog, GlobalVariables.Logpath + "AcSdkInsLog", ".txt");
                        Uninstaller.CommonFunction.fileCopybyExtensionName(GlobalVariables.AcSdkInsLog, GlobalVariables.Logpath + "AcSdkInsLog", ".log");
                    }
                    else
                    {
                        UninstallManager.ShowLog("AcSdkInsLog folder doesn't exist.");
                    }
                }
                catch (Exception ex)
                {
                    UninstallManager.ShowLog("[Exception] Message : " + ex.Message);
                    exitCode = 1;
                    return exitCode;
                }
                return 0;
            }
            else if (args[0] == "-Uninstall_Service")
            {
                /// <summary>
                /// The regular steps for uninstall ACS.
                /// 1.With the parameter "-Uninstall_Service", it will start to uninstall ACS by silent mode and force stop the executor after 90s.
                /// 2.If the 1st step result is fail, it will start to uninstall ACS by Wise mode.
                /// 3.If the 2nd step result is fail, it will end the process and show the uninstall result.
                /// </summary>
                /// <returns>The result for uninstall ACS.</returns>
                // Step 1: It will uninstall ACS by silent mode and force stop the executor after 90s. 
                UninstallManager.ShowLog("===== Uninstall Start =====");
                UninstallManager.ShowLog("set Diagnosis Enable key to 0");
                // The key is set to "0" when the service step starts, and to "4" in the UWP step
                // just before "Uninstall End" is logged.
                Uninstaller.CommonFunction.setDiagnosisEnablekey("0");

                // When the error flag reads "1111", the silent attempt is skipped and only the
                // Wise path runs. On success the flag is not rewritten here.
                if (Uninstaller.CommonFunction.Getregistry_errorflag().Equals("1111"))
                {                    
                    exitCode = (int)UninstallManager.WiseUninstall_Service();
                   

                    if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                    {
                        Uninstaller.CommonFunction.Delete_ASUSregpath_viaSubKeyName("ROG Fonts");
                        UninstallManager.ShowLog("Wise Uninstall ...");
                        return 0;
                    }
                    else
                    {
                        UninstallManager.ShowLog("Wise Uninstall Fail ...");
                        p.PackageLog(exitCode);
                        return 1;
                    }

                }

                else
                {
                    // The silent result is kept in p.exitcode only until the Wise attempt
                    // overwrites it. PackageLog receives the Wise result.
                    exitCode = (int)UninstallManager.Uninstall_Service();

                    if (exitCode != (int)ErrorHandle.Type.SUCCESS)
                    {

                        // Step 2: It will uninstall ACS by wise mode.
                        p.exitcode = exitCode;
                        exitCode = (int)UninstallManager.WiseUninstall_Service();
                        p.exitcode = exitCode;

                        if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                        {
                            UninstallManager.ShowLog("Wise Uninstall ...");
                            // The flag is reset to 0 only after the fallback succeeds. When the
                            // silent uninstall succeeds directly, the flag is left untouched.
                            Uninstaller.CommonFunction.writeregistry_errorflag(0);
                            // Step 3 show the uninstallation step completely.
                            return 0;
                        }

                        else
                        {
                            UninstallManager.ShowLog("Wise Uninstall Fail ...");
                            p.PackageLog(exitCode);
                            return 1;
                        }
                    }
                    else UninstallManager.ShowLog("Uninstall_Service result = 0");

                    return 0;
                }


            }
            else if (args[0] == "-UninstallFanControlService")
            {
                /// <summary>
                /// The steps for uninstall FanControl Service.
                /// 1.With the parameter "-UninstallFanControlService", it will start to uninstall FanControl Service.
                /// </summary>
                /// <returns>The result for uninstall FanControl Service.</returns>
                exitCode = (int)UninstallManager.Uninstall_FanControlService();
                if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                {
                    UninstallManager.ShowLog("UninstallFanControlService Success");
                }
                else
                {
                    // Any non-success code becomes 1 before packaging, so the logged result loses
                    // the original code.
                    exitCode = 1;
                    p.exitcode = exitCode;
                    UninstallManager.ShowLog("UninstallFanControlService Fail");
                    p.PackageLog(exitCode);
                    return 1;
                }
                return 0;
            }
            else if (args[0] == "-Uninstall_DeviceView")
            {
                /// <summary>
                /// The regular steps for uninstall ViaDevice.
                /// 1.With the parameter "-Uninstall_DeviceView", it will start to uninstall ViaDevice by silent mode and force stop the executor after 90s.
                /// 2.If the 1st step result is fail, it will start to uninstall ViaDevice by Wise mode.
                /// 3.If the 2nd step result is fail, it will end the process and show the uninstall result.
                /// </summary>
                /// <returns>The result for uninstall ViaDevice.</returns>
                if (!Uninstaller.CommonFunction.includeModleApp())
                {
                    UninstallManager.ShowLog("Uninstall_DeviceView");
                    if (Uninstaller.CommonFunction.Getregistry_errorflag().Equals("1111"))
                    {
                        exitCode = (int)UninstallManager.WiseUninstall_DeviceView();
                        p.exitcode = exitCode;

                        if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                        {
                            UninstallManager.ShowLog("Wise DeviceView Uninstall ...");
                            return 0;
                        }

                        else
                        {
                            UninstallManager.ShowLog("Wise DeviceView Uninstall Fail ...");
                            p.PackageLog(exitCode);
                            return 1;
                        }
                    }
                    else
                    {
                        // Step 1: It will uninstall ViaDevice by silent mode and force stop the executor after 90s. 
                        exitCode = (int)UninstallManager.Uninstall_DeviceView();

                        if (exitCode != (int)ErrorHandle.Type.SUCCESS)
                        {
                            p.exitcode = exitCode;

                            // Step 2: It will uninstall ViaDevice by wise mode.
                            exitCode = (int)UninstallManager.WiseUninstall_DeviceView();
                            p.exitcode = exitCode;

                            if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                            {
                                UninstallManager.ShowLog("Wise DeviceView Uninstall ...");
                                Uninstaller.CommonFunction.writeregistry_errorflag(0);
                                return 0;
                            }

                            else
                            {
                                UninstallManager.ShowLog("Wise DeviceView Uninstall Fail ...");
                                p.PackageLog(exitCode);
                                return 1;
                            }
                        }
                        else return 0;
                    }
                }
                else
                {
                    UninstallManager.ShowLog("SKip -Uninstall_DeviceView");
                    return 0;
                }
            }
            else if (args[0] == "-Uninstall_Hal")
            {
                /// <summary>
                /// The regular steps for uninstall Hal.
                /// 1.With the parameter "-Uninstall_Hal", it will start to uninstall Hal by silent mode and force stop the executor after 90s.
                /// 2.If the 1st step result is fail, it will start to uninstall Hal by Wise mode.
                /// 3.If the 2nd step result is fail, it will end the process and show the uninstall result.
                /// </summary>
                /// <returns>The result for uninstall Hal.</returns>
                if (Uninstaller.CommonFunction.Getregistry_errorflag().Equals("1111"))
                {
                    exitCode = (int)UninstallManager.WiseUninstall_DeviceHal();
                    p.exitcode = exitCode;

                    if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                    {
                        UninstallManager.ShowLog("Wise Hal Uninstall ...");
                        return 0;
                    }

                    else
                    {
                        UninstallManager.ShowLog("Wise Hal Uninstall Fail ...");
                        p.PackageLog(exitCode);
                        return 1;
                    }

                }
                else
                {
                    // Step 1: It will uninstall Hal by silent mode and force stop the executor after 90s. 
                    exitCode = (int)UninstallManager.Uninstall_DeviceHal();
                    // A reboot-required result counts as success. It skips the Wise fallback and
                    // leaves the error flag untouched.
                    switch (exitCode)
                    {
                        // Success or wait for a restart of your computer to complete installation
                        case (int)ErrorHandle.Type.SUCCESS:
                        case (int)ErrorHandle.Type.ERROR_SUCCESS_REBOOT_REQUIRED:
                            return 0;
                        default:
                            break;
                    }

                    p.exitcode = exitCode;

                    // Step 2: It will uninstall Hal by wise mode.
                    exitCode = (int)UninstallManager.WiseUninstall_DeviceHal();
                    p.exitcode = exitCode;

                    if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                    {
                        UninstallManager.ShowLog("Wise Hal Uninstall ...");
                        Uninstaller.CommonFunction.writeregistry_errorflag(0);
                        return 0;
                    }
                    else
                    {
                        UninstallManager.ShowLog("Skip Wise Hal Uninstall ...");
                        p.PackageLog(exitCode);
                        return 1;
                    }
                }
            }
            else if (args[0] == "-Uninstall_UWP")
            {
                /// <summary>
                /// The steps for uninstall UWP.
                /// 1.With the parameter "-Uninstall_UWP", it will start to uninstall UWP.
                /// </summary>
                /// <returns>The result for uninstall UWP.</returns>
                exitCode = (int)UninstallManager.Uninstall_UWP();

                // A return of "0" means the Omaha registry entry is absent. The result is only
                // logged and does not change the exit code.
                if (Uninstaller.CommonFunction.GetOmahaClient().Equals("0"))
                {
                    UninstallManager.ShowLog("Omaha reg does not exist");
                }
                else
                {
                    UninstallManager.ShowLog("Omaha reg exist");
                }

                UninstallManager.ShowLog("set Diagnosis Enable key to 4");
                Uninstaller.CommonFunction.setDiagnosisEnablekey("4");

                Uninstaller.CommonFunction.resetofflineflag();
                UninstallManager.ShowLog("===== Uninstall End =====");

                if (exitCode == (int)ErrorHandle.Type.SUCCESS)
                {
                    Thread.Sleep(100);
                    // Gate the final error-flag write the same way the branches above do,
                    // so that a pre-existing registry_errorflag=1111 (set by an earlier
                    // fallback) isn't silently downgraded to 0 when UWP happens to succeed.
                    if (!Uninstaller.CommonFunction.Getregistry_errorflag().Equals("1111"))
                    {
                        // A flag of "1111" is preserved here, so a fallback recorded by an earlier
                        // step survives a successful UWP run.
                        Uninstaller.CommonFunction.writeregistry_errorflag(0);
                    }
                }
                else
                {
                    p.exitcode = exitCode;
                }
                //clear uninstall left logs
                p.PackageLog(exitCode);

                foreach (FileStream fs in lockedDlls) fs.Dispose();
                return exitCode;
            }
            // Release the DLL-verification locks that have been held for the duration of
            // this uninstaller run. After this point the executor is about to exit; the
            // OS releases the handles automatically but an explicit dispose makes the
            // intent obvious and keeps pre/post behaviour symmetric in logs/debuggers.
            foreach (FileStream fs in lockedDlls) fs.Dispose();
            return 0;
        }

        /// <summary>
        /// Package the uninstall log under %SystemDrive%\ProgramData\BRIVERIA\ 'ACUTLog' folder to a zip and move to 'ACUT Log' folder.
        /// </summary>
        /// <param name="result">Result code of trigger uninstall process</param>
        private void PackageLog(int result)
        {
            UninstallManager.ShowLog("Uninstall Result : " + result.ToString());
            UninstallManager.ShowLog("===== PackageLog =====");
            // Wait blocks until packaging has finished. This keeps the zip and encrypt work
            // complete before the staging cleanup below runs.
            Task.Run(async () => await PackageLog()).Wait();
            CleanupStagingFolder(result);
        }

        /// <summary>
        /// Hands the cleanup of the staging folder over to StagingFolderCleaner,
        /// depending on the result of the uninstall run.
        /// </summary>
        /// <param name="result">Result code of trigger uninstall process.</param>
        private static void CleanupStagingFolder(int result)
        {
            StagingFolderCleaner.ScheduleCleanupIfNeeded(result);
        }
        
        /// <summary>
        /// Asynchronously packages log files from various directories, compresses them into a zip archive, and encrypts the log.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        private static Task PackageLog()
        {
            return Task.Run(() =>
            {
                // The zip sits beside the staging folder, not inside it, so CreateFromDirectory
                // never archives its own output.
                string acutLogZipPath = GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLog.zip";

                try
                {
                    string acutLogtemp = GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLogtemp\\";

                    // The staging copy is made only when ACUTLog exists. If acutLogtemp still
                    // doesn't exist when zipping, CreateFromDirectory throws and the outer catch
                    // handles it.
                    if (Directory.Exists(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLog\\"))
                    {
                        Uninstaller.CommonFunction.CreateRestrictedDirectory(acutLogtemp);
                        Uninstaller.CommonFunction.DirectoryCopy(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLog\\", acutLogtemp, true);
                    }

                    // A collector failure is not fatal, and packaging continues without those
                    // entries.
                    try
                    {
                        EventLogCollector.Collect(acutLogtemp);
                    }
                    catch (Exception evEx)
                    {
                        // Surface a collection failure through EventLog (so operators see the
                        // warning in Event Viewer) and fall back to Trace if that fails.
                        try
                        {
                            System.Diagnostics.EventLog el = new System.Diagnostics.EventLog("Application");
                            el.Source = "Armoury Crate Uninstall Tool";
                            using (el) el.WriteEntry("[ACUT] EventLogCollector warning: " + evEx.Message, System.Diagnostics.EventLogEntryType.Warning);
                        }
                        catch (Exception elEx)
                        {
                            Trace.WriteLine("[PackageLog] EventLog write failed: " + elEx.Message);
                        }
                    }

                    // CreateFromDirectory throws when the destination file already exists, so a
                    // leftover zip must be removed first.
                    if (File.Exists(acutLogZipPath))
                    {
                        File.Delete(acutLogZipPath);
                    }

                    ZipFile.CreateFromDirectory(acutLogtemp, acutLogZipPath);

                    // Clear the log after PackageLog.
                    Uninstaller.CommonFunction.DeleteDirectoryForcibly(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLog\\", true);
                    Uninstaller.CommonFunction.DeleteDirectoryForcibly(acutLogtemp, true);

                    string logOutputDir = GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUT Log\\";
                    Uninstaller.CommonFunction.CreateRestrictedDirectory(logOutputDir);

                    // Rotation: keep the 2 most recent ACUT logE files so the user can
                    // always carry at least 2 revisions when reporting issues.
                    try
                    {
                        // The files are sorted oldest first by creation time, so index 0 is always
                        // the next one to prune.
                        var existing = new DirectoryInfo(logOutputDir)
                            .GetFiles("*.logE")
                            .OrderBy(f => f.CreationTime)
                            .ToList();
                        // At most one old file is kept, so the new file makes two. Example: with 3
                        // existing files, 2 are deleted, the newest stays, and the new one is
                        // added.
                        while (existing.Count >= 2)
                        {
                            try { existing[0].Delete(); }
                            catch (Exception delEx) { UninstallManager.ShowLog("[PackageLog] Failed to prune old logE: " + delEx.Message); }
                            // The entry is removed even when its delete failed, so the loop always
                            // ends. A locked file can leave more than two files in the folder.
                            existing.RemoveAt(0);
                        }
                    }
                    catch (Exception rotEx)
                    {
                        UninstallManager.ShowLog("[PackageLog] logE prune error: " + rotEx.Message);
                    }

                    // Names have one-second resolution. Two runs within the same second produce
                    // the same path.
                    string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    string encryptedPath = logOutputDir + "ACUTLog_" + ts + ".logE";
                    EncryptorCore.EncryptLogEV2(acutLogZipPath, encryptedPath);
                    // The plain zip is deleted only after encryption returns. If encryption
                    // throws, the catch below removes it.
                    File.Delete(acutLogZipPath);
                }
                catch (Exception ex)
                {
                    // Write the failure to EventLog so it is visible post-hoc.
                    try
                    {
                        System.Diagnostics.EventLog el = new System.Diagnostics.EventLog("Application");
                        el.Source = "Armoury Crate Uninstall Tool";
                        using (el) el.WriteEntry("[ACUT] PackageLog failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                    }
                    catch (Exception elEx)
                    {
                        Trace.WriteLine("[PackageLog] EventLog write failed: " + elEx.Message);
                    }

                    // Clean up any half-written zip left behind from the failed attempt.
                    if (File.Exists(acutLogZipPath))
                    {
                        File.Delete(acutLogZipPath);
                    }

                    // Force remove all ACUT-related log folders when PackageLog fails.
                    Uninstaller.CommonFunction.DeleteDirectoryForcibly(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLog\\", true);
                    // On failure both staging folders are removed, so the collected logs are
                    // discarded rather than left unencrypted.
                    Uninstaller.CommonFunction.DeleteDirectoryForcibly(GlobalVariables.ospath + "ProgramData\\BRIVERIA\\ACUTLogtemp\\", true);
                }
            });
        }
    }
}
