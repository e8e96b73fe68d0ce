/*
 * Exports the Application and System event logs into a Log\EventLog subfolder of an existing
 * output folder by running wevtutil once per log. Failures are swallowed: a missing output folder,
 * or a subfolder that can't be created, ends the run silently, and per-log errors are only traced.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Uninstaller
{
    /// <summary>
    /// Exports the Windows Application and System event logs
    /// via wevtutil to evtx files.
    /// </summary>
    internal static class EventLogCollector
    {
        public static void Collect(string outputDir)
        {
            if (!Directory.Exists(outputDir))
                return;

            string eventLogDir = Path.Combine(outputDir, "Log", "EventLog");
            try
            {
                Directory.CreateDirectory(eventLogDir);
            }
            catch
            {
                return;
            }

            ExportEvtx("Application", Path.Combine(eventLogDir, "application.evtx"));
            ExportEvtx("System", Path.Combine(eventLogDir, "system.evtx"));
        }

        private static void ExportEvtx(string logName, string outputPath)
        {
            try
            {
                // An earlier export is removed first so the file holds only this run's output.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                var psi = new ProcessStartInfo
                {
                    FileName = "wevtutil.exe",
                    Arguments = $"epl \"{logName}\" \"{outputPath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                };

                using (var process = Process.Start(psi))
                {
                    // Waits up to 60 seconds; a process still running then is killed, and a failed
                    // kill is only traced.
                    if (!process.WaitForExit(60000))
                    {
                        try { process.Kill(); }
                        catch (Exception ex) { Trace.WriteLine("[EventLogCollector] Kill failed: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[EventLogCollector] Export failed for {logName}: {ex.Message}");
            }
        }
    }
}
