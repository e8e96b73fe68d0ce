/*
 * Runs three uninstall steps without the vendor DLLs or PowerShell and expects each to end in a
 * defined exit code.
 */
using Xunit;

namespace Uninstaller.Tests
{
    /// <summary>
    /// The uninstall steps as they run where the maker's DLLs and Windows PowerShell are absent.
    /// </summary>
    [Collection("Registry")]
    public class UninstallManagerTests
    {
        [Fact]
        public void WiseStepRecordsTheErrorFlagAndReturnsDllErrorWithoutItsDll()
        {
            try
            {
                // RunWiseStep writes 1111 before calling the DLL, so the flag stays set even
                // though the call throws.
                Assert.Equal((int)ACExitCode.DLLError, (int)UninstallManager.WiseUninstall_DeviceHal());
                Assert.Equal("1111", Uninstaller.CommonFunction.Getregistry_errorflag());
            }
            finally
            {
                // Removes the flag so RegistryTests still start from "0".
                Uninstaller.CommonFunction.Delete_ASUSregpath_viaSubKeyName("ACUninstallTool");
            }
        }

        [Fact]
        public void SilentStepReturnsDllErrorThroughTheWaitingTaskWithoutItsDll()
        {
            // The DllNotFoundException reaches Wait wrapped in an AggregateException, and
            // DllStepError unwraps it to DLLError.
            Assert.Equal((int)ACExitCode.DLLError, (int)UninstallManager.Uninstall_Service());
        }

        [Fact]
        public void UwpStepFailsWithoutPowerShell()
        {
            // Process.Start throws for the missing executable, and the catch maps this to
            // UninstallUWPFail.
            Assert.Equal((int)ACExitCode.UninstallUWPFail, (int)UninstallManager.Uninstall_UWP());
        }
    }
}
