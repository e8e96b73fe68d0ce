using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Uninstaller
{
    /// <summary>
    /// Runs the uninstall steps through the maker's uninstall DLLs and writes the uninstall log.
    /// </summary>
    internal static class UninstallManager
    {
        /// <summary>
        /// The time after which a silent step is no longer waited for (90 s).
        /// </summary>
        private const int SilentStepTimeout = 90000;

        /// <summary>
        /// Writes a message with a time stamp to the console and to the log file that PackageLog packs.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void ShowLog(string message)
        {
            // Local time to the millisecond, with the same line going to the console and to the
            // file.
            string line = "[" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "] " + message;
            // The console gets the line before any file access, so it still shows when the log
            // file can't be written.
            Console.WriteLine(line);
            try
            {
                // The folder is created only when missing, through CreateRestrictedDirectory
                // rather than Directory.CreateDirectory.
                if (!Directory.Exists(GlobalVariables.Logpath))
                {
                    Uninstaller.CommonFunction.CreateRestrictedDirectory(GlobalVariables.Logpath);
                }
                // Logpath is joined by plain concatenation, so it must end with a path separator.
                File.AppendAllText(GlobalVariables.Logpath + "ACUT.log", line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Log failures are swallowed, so ShowLog never throws to its caller.
                Trace.WriteLine("[ShowLog] Log write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the suite's processes, then uninstalls the service by silent mode, stopped after 90 s.
        /// </summary>
        /// <returns>The result of the service uninstall.</returns>
        public static ACExitCode Uninstall_Service()
        {
            // The process kill counts toward the 90 s limit of this step. A non-zero kill result
            // stops the step before any service call.
            return RunSilentStep(() =>
            {
                dllLoader.KillProcessCount();
                if (dllLoader.KillProcessResult() != 0)
                {
                    return ACExitCode.UninstalkillPocessFail;
                }
                int count = dllLoader.ServiceCount();
                return new ACExitCode(dllLoader.ServiceResult(), count);
            });
        }

        /// <summary>
        /// Uninstalls the device view by silent mode, stopped after 90 s.
        /// </summary>
        /// <returns>The result of the device view uninstall.</returns>
        public static ACExitCode Uninstall_DeviceView()
        {
            return RunSilentStep(() =>
            {
                int count = dllLoader.DeviceCount();
                return new ACExitCode(dllLoader.DeviceResult(), count);
            });
        }

        /// <summary>
        /// Uninstalls Hal by silent mode, stopped after 90 s.
        /// </summary>
        /// <returns>The result of the Hal uninstall; 3010 when a restart is required.</returns>
        public static ACExitCode Uninstall_DeviceHal()
        {
            return RunSilentStep(() =>
            {
                int count = dllLoader.HalCount();
                return new ACExitCode(dllLoader.HalResult(), count);
            });
        }

        /// <summary>
        /// Uninstalls the service by Wise mode.
        /// </summary>
        /// <returns>Done, or UninstallServiceFail.</returns>
        public static ACExitCode WiseUninstall_Service()
        {
            // Each Wise step passes its own failure code for a false return. Thrown exceptions
            // still go through DllStepError.
            return RunWiseStep(dllLoader.WiseUninstall, ACExitCode.UninstallServiceFail);
        }

        /// <summary>
        /// Uninstalls the device view by Wise mode.
        /// </summary>
        /// <returns>Done, or UninstallDeviceViewFail.</returns>
        public static ACExitCode WiseUninstall_DeviceView()
        {
            return RunWiseStep(dllLoader.WiseDevicesUninstall, ACExitCode.UninstallDeviceViewFail);
        }

        /// <summary>
        /// Uninstalls Hal by Wise mode.
        /// </summary>
        /// <returns>Done, or UninstallDeviceHalFail.</returns>
        public static ACExitCode WiseUninstall_DeviceHal()
        {
            return RunWiseStep(dllLoader.WiseHalUninstall, ACExitCode.UninstallDeviceHalFail);
        }

        /// <summary>
        /// Uninstalls the FanControl service.
        /// </summary>
        /// <returns>Done, or UnknownError.</returns>
        public static ACExitCode Uninstall_FanControlService()
        {
            try
            {
                // A false return maps to UnknownError, while a DLL that fails to load maps to
                // DLLError.
                return dllLoader.UninstallFanControlService() ? ACExitCode.Done : ACExitCode.UnknownError;
            }
            catch (Exception ex)
            {
                return DllStepError(ex);
            }
        }

        /// <summary>
        /// Removes the suite's UWP apps for all users through Windows PowerShell.
        /// </summary>
        /// <returns>Done, RunProcessTimeout, or UninstallUWPFail.</returns>
        public static ACExitCode Uninstall_UWP()
        {
            string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            // The packages are handled in this order. The first failure or timeout returns at
            // once, and the later package is not attempted.
            foreach (string name in new[] { "B9ECED6F.ArmouryCrate", "B9ECED6F.AURACreator" })
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = powershell,
                        Arguments = "-NoProfile -NonInteractive -Command \"Get-AppxPackage -AllUsers -Name " + name + " | Remove-AppxPackage -AllUsers\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(psi))
                    {
                        // On timeout the process is killed and its exit code is never read.
                        if (!process.WaitForExit(SilentStepTimeout))
                        {
                            process.Kill();
                            return ACExitCode.RunProcessTimeout;
                        }
                        if (process.ExitCode != 0)
                        {
                            return ACExitCode.UninstallUWPFail;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A missing powershell.exe makes Process.Start throw, and that ends here as
                    // UninstallUWPFail.
                    Trace.WriteLine("[Uninstall_UWP] " + name + ": " + ex.Message);
                    return ACExitCode.UninstallUWPFail;
                }
            }
            return ACExitCode.Done;
        }

        /// <summary>
        /// Runs a silent DLL step and stops waiting for it after 90 s.
        /// </summary>
        private static ACExitCode RunSilentStep(Func<ACExitCode> step)
        {
            try
            {
                // On timeout the task is not cancelled. The DLL call keeps running on its pool
                // thread after this method has returned RunProcessTimeout.
                Task<ACExitCode> task = Task.Run(step);
                // If the step throws, Wait rethrows it wrapped in an AggregateException, which
                // DllStepError unwraps.
                return task.Wait(SilentStepTimeout) ? task.Result : ACExitCode.RunProcessTimeout;
            }
            catch (Exception ex)
            {
                return DllStepError(ex);
            }
        }

        /// <summary>
        /// Records the Wise fallback in the error flag, then runs the Wise uninstall of a DLL.
        /// </summary>
        private static ACExitCode RunWiseStep(Func<bool> wiseUninstall, ACExitCode failure)
        {
            try
            {
                // The flag is written before the DLL call, so it stays recorded even when the DLL
                // can't be loaded or throws.
                Uninstaller.CommonFunction.writeregistry_errorflag(1111);
                return wiseUninstall() ? ACExitCode.Done : failure;
            }
            catch (Exception ex)
            {
                return DllStepError(ex);
            }
        }

        /// <summary>
        /// DLLError for a DLL that can't be loaded or lacks the entry point, else UnknownError.
        /// </summary>
        private static ACExitCode DllStepError(Exception ex)
        {
            // Only the first inner exception is examined.
            if (ex is AggregateException aggregate)
            {
                ex = aggregate.InnerException;
            }
            Trace.WriteLine("[UninstallManager] " + ex.Message);
            // These three types mean the DLL or its export could not be loaded, for example a
            // missing file or an image of the wrong bitness.
            return ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException
                ? ACExitCode.DLLError
                : ACExitCode.UnknownError;
        }
    }
}
