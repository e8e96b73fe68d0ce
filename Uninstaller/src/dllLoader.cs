/*
 * Declares the native entry points the uninstaller calls. Several uninstall DLLs export the same
 * UninstallCount and UninstallResult names, so EntryPoint maps each to a distinct C# method per
 * DLL. The DLL calls use Cdecl, and a DLL or export is located only when its method is first
 * called, so a missing file surfaces as an exception at that call.
 */
using System.Runtime.InteropServices;

namespace Uninstaller
{
    class dllLoader
    {
        //for DLL Uninstall,service part
        [DllImport("ServiceUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
        public extern static int ServiceCount();
        [DllImport("ServiceUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
        public extern static int ServiceResult();
        /// <summary>
        /// Without EntryPoint, the export must be named exactly WiseUninstall; the bool return is
        /// marshalled as a four-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("ServiceUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static bool WiseUninstall();

        //for DLL Uninstall,hal part
        [DllImport("HalUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
        public extern static int HalCount();
        [DllImport("HalUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
        public extern static int HalResult();
        [DllImport("HalUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static bool WiseHalUninstall();

        //for DLL Uninstall,device view part
        [DllImport("DeviceUninstall.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
        public extern static int DeviceCount();
        [DllImport("DeviceUninstall.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
        public extern static int DeviceResult();
        [DllImport("DeviceUninstall.dll", CallingConvention = CallingConvention.Cdecl)]
        public extern static bool WiseDevicesUninstall();

        //for DLL Uninstall,kill process part
        [DllImport("KillProcess.dll", EntryPoint = "UninstallCount", CallingConvention = CallingConvention.Cdecl)]
        public extern static int KillProcessCount();
        [DllImport("KillProcess.dll", EntryPoint = "UninstallResult", CallingConvention = CallingConvention.Cdecl)]
        public extern static int KillProcessResult();

        //for DLL Uninstall, Uninstall Fan ControlLib part
        [DllImport("UninstallFanCtrlSvcLib.dll", EntryPoint = "uninstallFanControlService", CallingConvention = CallingConvention.Cdecl)]
        public extern static bool UninstallFanControlService();

        /// <summary>
        /// Uses the default Winapi calling convention and returns the session ID attached to the
        /// physical console as an unsigned value.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();
    }
}
