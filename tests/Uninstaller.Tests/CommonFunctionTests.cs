/*
 * Checks CommonFunction's registry, file-copy and environment helpers against the real registry,
 * temporary folders and the process environment. RegistryTests removes every subkey and value
 * these tests touch under the vendor key, both before and after each test, so each test starts
 * from a missing key. The shared Registry collection keeps these tests from running at the same
 * time as the uninstall step tests, which write the same error flag. FileHelperTests builds a
 * small source tree in a fresh TempFolder for each test. EnvironmentFilterTests sets its own
 * variables and removes them in finally.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Uninstaller.Tests
{
    /// <summary>
    /// The registry rules under SOFTWARE\BRIVERIA (Mono keeps HKLM in files and ignores RegistryView).
    /// </summary>
    [Collection("Registry")]
    public class RegistryTests : IDisposable
    {
        private const string Briveria = @"SOFTWARE\BRIVERIA";

        public RegistryTests()
        {
            // Calling Dispose from the constructor clears anything an aborted earlier run left
            // behind, so the first asserts, such as the "0" error flag, see a clean key.
            Dispose();
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Briveria, true))
            {
                // OpenSubKey gives null when the vendor key was never created, and then there is
                // nothing to remove.
                if (key == null)
                {
                    return;
                }
                foreach (string subKey in new[] { "ACUninstallTool", "WebAC", "ARMOURY CRATE Diagnosis", "Update", "ROG Fonts" })
                {
                    // The false argument makes a missing subkey no error, so the cleanup works
                    // whichever keys a test happened to create.
                    key.DeleteSubKeyTree(subKey, false);
                }
                key.DeleteValue("OfflinePackageMode", false);
                key.DeleteValue("TestKeep", false);
            }
        }

        private static RegistryKey Create(string subKey)
        {
            // CreateSubKey opens an existing key or makes every missing level, so a nested path
            // like WebAC\Aura needs one call; callers dispose the handle it returns.
            return Registry.LocalMachine.CreateSubKey(Briveria + "\\" + subKey);
        }

        [Fact]
        public void ErrorFlagAndRetryCountReadBackWhatWasWritten()
        {
            // With no ACUninstallTool key, the flag reads back as the string "0", not as null.
            Assert.Equal("0", Uninstaller.CommonFunction.Getregistry_errorflag());
            Uninstaller.CommonFunction.writeregistry_errorflag(1111);
            Assert.Equal("1111", Uninstaller.CommonFunction.Getregistry_errorflag());

            Uninstaller.CommonFunction.writeregistry_retrycount(3);
            Assert.Equal(3, Uninstaller.CommonFunction.Getregistry_retrycount());
            using (RegistryKey key = Create("ACUninstallTool"))
            {
                // TryCount is overwritten with a non-numeric string, and the reader is expected to
                // give 0 instead of throwing.
                key.SetValue("TryCount", "three");
            }
            Assert.Equal(0, Uninstaller.CommonFunction.Getregistry_retrycount());
        }

        [Fact]
        public void ModuleAppsCountOnceWebAcHoldsASubkey()
        {
            // Mono returns subkey names in lower case, so the Fiirmware exception can't be seen here.
            Assert.False(Uninstaller.CommonFunction.includeModleApp());
            // An empty WebAC key doesn't count; includeModleApp turns true only once a subkey
            // exists under it.
            Create("WebAC").Dispose();
            Assert.False(Uninstaller.CommonFunction.includeModleApp());
            Create(@"WebAC\Aura").Dispose();
            Assert.True(Uninstaller.CommonFunction.includeModleApp());
        }

        [Fact]
        public void DiagnosisEnableLogIsSetOnlyWhereTheKeyExists()
        {
            Uninstaller.CommonFunction.setDiagnosisEnablekey("4");
            // The setter must not create the diagnosis key when it is absent, so it is still
            // missing afterwards.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Briveria + @"\ARMOURY CRATE Diagnosis"));

            Create("ARMOURY CRATE Diagnosis").Dispose();
            Uninstaller.CommonFunction.setDiagnosisEnablekey("4");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Briveria + @"\ARMOURY CRATE Diagnosis"))
            {
                // The string "4" is expected to be stored as an integer, because a stored string
                // "4" would not equal the boxed int 4.
                Assert.Equal(4, key.GetValue("EnableLog"));
            }
        }

        [Fact]
        public void OfflineFlagAndFontsAreRemovedAndValuesReadWithZeroForMissing()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Briveria))
            {
                key.SetValue("OfflinePackageMode", "1");
                // TestKeep is a neighbouring value that shows resetofflineflag deletes only
                // OfflinePackageMode.
                key.SetValue("TestKeep", "1");
            }
            Uninstaller.CommonFunction.resetofflineflag();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Briveria))
            {
                Assert.Null(key.GetValue("OfflinePackageMode"));
                Assert.Equal("1", key.GetValue("TestKeep"));
            }

            Create(@"ROG Fonts\Cache").Dispose();
            // Deleting by subkey name is expected to remove the whole tree, including the Cache
            // child made above.
            Uninstaller.CommonFunction.Delete_ASUSregpath_viaSubKeyName("ROG Fonts");
            Assert.Null(Registry.LocalMachine.OpenSubKey(Briveria + @"\ROG Fonts"));

            // The update version reader gives "0" both when the Update key is missing and when it
            // has no version value.
            Assert.Equal("0", Uninstaller.CommonFunction.GetOmahaClient());
            Create("Update").Dispose();
            Assert.Equal("0", Uninstaller.CommonFunction.GetOmahaClient());
            // The arguments are parent path, subkey and value name; a missing value, like the
            // missing vendor path below, gives "0".
            Assert.Equal("0", Uninstaller.CommonFunction.GetHKLM_registrvianame(Briveria, "Update", "version"));
            using (RegistryKey key = Create("Update"))
            {
                key.SetValue("version", "1.3.5");
            }
            Assert.Equal("1.3.5", Uninstaller.CommonFunction.GetOmahaClient());
            Assert.Equal("1.3.5", Uninstaller.CommonFunction.GetHKLM_registrvianame(Briveria, "Update", "version"));
            Assert.Equal("0", Uninstaller.CommonFunction.GetHKLM_registrvianame(@"SOFTWARE\NoSuchVendor", "Update", "version"));
        }
    }

    /// <summary>
    /// The copy and delete helpers that -LogPackaging and PackageLog use.
    /// </summary>
    public class FileHelperTests : TempFolder
    {
        /// <summary>
        /// Five top-level files plus sub/c.log, so each copy helper can be checked for whether it
        /// takes subfolders and for its name filter.
        /// </summary>
        private string MakeSource()
        {
            Write("src/a.log", "a");
            Write("src/b.txt", "b");
            Write("src/BRIVERIA_setup.log", "c");
            Write("src/AURA.txt", "d");
            Write("src/HAL_x.log", "e");
            Write("src/sub/c.log", "f");
            return Path.Combine(Root, "src");
        }

        [Fact]
        public void DirectoryCopyTakesSubfoldersOnlyWhenAsked()
        {
            string src = MakeSource();
            string flat = Path.Combine(Root, "flat");
            string deep = Path.Combine(Root, "deep");

            Uninstaller.CommonFunction.DirectoryCopy(src, flat, false);
            Uninstaller.CommonFunction.DirectoryCopy(src, deep, true);

            Assert.Equal(FileNames(src), FileNames(flat));
            // With false, not even an empty subfolder is made.
            Assert.False(Directory.Exists(Path.Combine(flat, "sub")));
            Assert.Equal("f", File.ReadAllText(Path.Combine(deep, "sub", "c.log")));
        }

        [Fact]
        public void CopyByExtensionAndByNameTakeOnlyMatchingTopLevelFiles()
        {
            string src = MakeSource();
            string byExtension = Path.Combine(Root, "ext");
            string all = Path.Combine(Root, "all");
            string byName = Path.Combine(Root, "name");

            Uninstaller.CommonFunction.fileCopybyExtensionName(src, byExtension, ".log");
            // An empty extension copies every top-level file but still makes no subfolder.
            Uninstaller.CommonFunction.fileCopybyExtensionName(src, all, "");
            Uninstaller.CommonFunction.fileCopybyFileName(src, byName, ".log");

            // The ordinal sort puts upper-case names before "a.log".
            Assert.Equal(new[] { "BRIVERIA_setup.log", "HAL_x.log", "a.log" }, FileNames(byExtension));
            Assert.Equal(FileNames(src), FileNames(all));
            Assert.False(Directory.Exists(Path.Combine(all, "sub")));
            // a.log also ends in .log, yet it is not expected here, so fileCopybyFileName doesn't
            // simply take every .log file.
            Assert.Equal(new[] { "BRIVERIA_setup.log", "HAL_x.log" }, FileNames(byName));
        }

        [Fact]
        public void CopyHelpersThrowForAMissingSource()
        {
            string missing = Path.Combine(Root, "missing");
            string dest = Path.Combine(Root, "dest");
            // Each helper is expected to throw DirectoryNotFoundException for a missing source
            // rather than return quietly.
            Assert.Throws<DirectoryNotFoundException>(() => Uninstaller.CommonFunction.DirectoryCopy(missing, dest, true));
            Assert.Throws<DirectoryNotFoundException>(() => Uninstaller.CommonFunction.fileCopybyExtensionName(missing, dest, ""));
            Assert.Throws<DirectoryNotFoundException>(() => Uninstaller.CommonFunction.fileCopybyFileName(missing, dest, ".log"));
        }

        [Fact]
        public void DeleteDirectoryForciblyRemovesReadOnlyTreesAndIgnoresMissingPaths()
        {
            string locked = Write("tree/sub/locked.log", "x");
            // A read-only file makes a plain recursive Directory.Delete fail on Windows, so the
            // helper is expected to remove the tree anyway.
            File.SetAttributes(locked, FileAttributes.ReadOnly);
            string tree = Path.Combine(Root, "tree");

            Uninstaller.CommonFunction.DeleteDirectoryForcibly(tree, true);
            Assert.False(Directory.Exists(tree));

            // A second call on the now missing path must not throw.
            Uninstaller.CommonFunction.DeleteDirectoryForcibly(tree, true);
        }
    }

    /// <summary>
    /// The filter of the environment variables that could inject code into the uninstaller.
    /// </summary>
    public class EnvironmentFilterTests
    {
        [Fact]
        public void BlockedKeysAreExactNamesInAnyCaseAndProfilerPrefixes()
        {
            // Exact names match in any case, so a lower-case name is blocked too.
            Assert.True(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("dotnet_startup_hooks"));
            Assert.True(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("DOTNET_ROOT(x86)"));
            Assert.True(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("COR_PROFILER_PATH"));
            Assert.True(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("CORECLR_PROFILER"));
            Assert.True(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("complus_Version"));
            // DOTNET_ROOT(x86) is blocked but DOTNET_ROOT_X is not, so DOTNET_ROOT names are
            // matched exactly, not as a prefix.
            Assert.False(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("DOTNET_ROOT_X"));
            Assert.False(Uninstaller.CommonFunction.IsBlockedEnvironmentKey("PATH"));
            // Null and empty keys are not blocked and must not throw.
            Assert.False(Uninstaller.CommonFunction.IsBlockedEnvironmentKey(null));
            Assert.False(Uninstaller.CommonFunction.IsBlockedEnvironmentKey(""));
        }

        [Fact]
        public void StripRemovesBlockedVariablesAndKeepsOthers()
        {
            Environment.SetEnvironmentVariable("COMPLUS_UninstallerTest", "1");
            Environment.SetEnvironmentVariable("UNINSTALLER_TEST_KEEP", "1");
            try
            {
                // The helper works on the current process environment, which is the same
                // environment the asserts below read.
                Uninstaller.CommonFunction.StripBlockedProcessEnvironmentVariables();
                Assert.Null(Environment.GetEnvironmentVariable("COMPLUS_UninstallerTest"));
                Assert.Equal("1", Environment.GetEnvironmentVariable("UNINSTALLER_TEST_KEEP"));
            }
            finally
            {
                // Setting a variable to null removes it, so later tests see the environment
                // unchanged.
                Environment.SetEnvironmentVariable("COMPLUS_UninstallerTest", null);
                Environment.SetEnvironmentVariable("UNINSTALLER_TEST_KEEP", null);
            }
        }
    }
}
