using System;
using System.IO;
using System.Linq;

namespace Uninstaller.Tests
{
    /// <summary>
    /// A fresh temporary folder for each test, removed afterwards.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps test classes that run in parallel out of each
        /// other's folders.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "UninstallerTests_" + Guid.NewGuid().ToString("N"));

        protected TempFolder()
        {
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Writes a file under the folder, making its parent folders.
        /// </summary>
        protected string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            // CreateDirectory does nothing when the folder already exists, so several files can
            // share a parent.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The sorted names of the files directly in a folder.
        /// </summary>
        protected static string[] FileNames(string folder)
        {
            // The ordinal sort gives a fixed, culture-independent order, so name arrays can be
            // compared directly.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public void Dispose()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
