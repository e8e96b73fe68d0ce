/*
 * Wraps an integer exit code and its description, with predefined static instances for each
 * uninstall failure plus Done. Implicit conversions let an instance be used directly as an int or
 * tested as a bool. Error codes carry the 0xA0000000 high bits, so they are negative as Int32 and
 * convert to false, while Done (0) converts to true.
 */
using System;

namespace Uninstaller
{
    class ACExitCode
    {
        public int Id { get; private set; }
        public string Description { get; private set; }
        public ACExitCode(Int32 id, int UninstallerId)
        {
            this.Id = id;
            this.Description = "";
        }

        public ACExitCode(int id, string description)
        {
            this.Id = id;
            this.Description = description;
        }

        public ACExitCode(UInt32 id, string description)
        {
            // The OR always sets bits 31 and 29, so for example 0xA0000008u becomes Int32
            // -1610612728 (0xA0000008), which is negative.
            this.Id = (Int32)id | unchecked((Int32)0xA0000000);
            this.Description = description;
        }
        public void SetServiceinstallerStatus(Int32 UninstallerId)
        {
            // Places UninstallerId in bits 20 and up, so 3 on 0xA0000002 gives 0xA0300002. Calling
            // this on a static instance changes that shared code for every later user.
            this.Id |= (UninstallerId << 20);
        }

        public static ACExitCode DLLError = new ACExitCode(0xA0000008u, "Dll Error.");
        public static ACExitCode RunProcessTimeout = new ACExitCode(0xA0000007u, "Run Process Timeout.");
        public static ACExitCode UninstalkillPocessFail = new ACExitCode(0xA0000006u, "Uninstall Kill Process Fail.");
        public static ACExitCode UninstallUWPFail = new ACExitCode(0xA0000005u, "Uninstall UWP Fail.");
        public static ACExitCode UninstallDeviceHalFail = new ACExitCode(0xA0000004u, "Uninstall DeviceHal Fail.");
        public static ACExitCode UninstallDeviceViewFail = new ACExitCode(0xA0000003u, "Uninstall DeviceView Fail.");
        public static ACExitCode UninstallServiceFail = new ACExitCode(0xA0000002u, "Uninstall Service Fail.");

        public static ACExitCode UnknownError = new ACExitCode(0xA0000001u, "An unknown error has occurred.");

        public static ACExitCode Done = new ACExitCode(0, "Done.");

        public override string ToString()
        {
            return this.Description;
        }

        public string ToString(string format)
        {
            return this.Id.ToString(format);
        }

        public static implicit operator Int32(ACExitCode r)
        {
            return r.Id;
        }

        public static implicit operator bool(ACExitCode r)
        {
            return (r.Id >= 0 ? true : false);
        }
    }
}
