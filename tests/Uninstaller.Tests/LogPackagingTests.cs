/*
 * Checks the .logE writer by zipping a small folder, encrypting it twice and reading the header
 * back field by field. The header fields are read as big-endian integers at fixed offsets, and the
 * expected file length is rebuilt from the zip size and the chunk size. Further tests cover the
 * event log collector's folder rule, the signature gate and the exit code type.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Uninstaller.Tests
{
    /// <summary>
    /// What PackageLog rests on: the .logE encryption and the event log export.
    /// </summary>
    public class LogPackagingTests : TempFolder
    {
        /// <summary>
        /// Folds the bytes in most significant first; the bytes 00 00 01 00 give 256.
        /// </summary>
        private static ulong ReadBigEndian(byte[] data, int offset, int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        [Fact]
        public void EncryptLogEV2WritesTheHeaderAndChunkedCiphertext()
        {
            var random = new Random(7);
            var raw = new byte[1000];
            random.NextBytes(raw);
            Write("logs/a.log", "log line");
            File.WriteAllBytes(Path.Combine(Root, "logs", "b.bin"), raw);
            string zip = Path.Combine(Root, "ACUTLog.zip");
            ZipFile.CreateFromDirectory(Path.Combine(Root, "logs"), zip);
            long zipSize = new FileInfo(zip).Length;
            const int chunkSize = 256;
            // Ceiling division: a 1000-byte zip gives (1000 + 255) / 256 = 4 chunks, and the last
            // one holds 1000 - 768 = 232 bytes.
            long chunks = (zipSize + chunkSize - 1) / chunkSize;
            long lastChunk = zipSize - (chunks - 1) * chunkSize;

            string first = Path.Combine(Root, "first.logE");
            string second = Path.Combine(Root, "second.logE");
            long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            EncryptorCore.EncryptLogEV2(zip, first, chunkSize);
            EncryptorCore.EncryptLogEV2(zip, second, chunkSize);
            byte[] data = File.ReadAllBytes(first);

            Assert.True(chunks > 2);
            Assert.Equal("ACLOG", System.Text.Encoding.ASCII.GetString(data, 0, 5));
            Assert.Equal(new byte[] { 2, 2 }, data.Skip(5).Take(2).ToArray());
            Assert.Equal((ulong)chunkSize, ReadBigEndian(data, 7, 4));
            Assert.Equal((ulong)chunks, ReadBigEndian(data, 11, 4));
            // 1000 random bytes plus the 8 bytes of "log line" give 1008, the unzipped total.
            Assert.Equal((ulong)(raw.Length + "log line".Length), ReadBigEndian(data, 15, 8));
            Assert.Equal((ulong)zipSize, ReadBigEndian(data, 23, 8));
            // Unix seconds, allowed up to 60 s after the moment taken before encrypting.
            Assert.InRange((long)ReadBigEndian(data, 31, 8), before, before + 60);
            const int header = 39 + 4 + 256;
            // Each full chunk adds 48 bytes on top of its 256. The last chunk adds 48 bytes plus
            // its length rounded up to whole 16-byte blocks, with an extra block when it is
            // already a multiple of 16, so 232 bytes give 240 and 256 would give 272.
            long expected = header + (chunks - 1) * (16 + 32 + chunkSize) + 16 + 32 + (lastChunk / 16 + 1) * 16;
            Assert.Equal(expected, data.Length);

            byte[] other = File.ReadAllBytes(second);
            // The 4 bytes after the 39-byte header match across both runs while the chunk data
            // differs, so each run is expected to produce new ciphertext.
            Assert.Equal(data.Skip(39).Take(4), other.Skip(39).Take(4));
            Assert.NotEqual(data.Skip(header), other.Skip(header));
        }

        [Fact]
        public void EventLogCollectorMakesItsFolderOnlyInAnExistingOutput()
        {
            string missing = Path.Combine(Root, "missing");
            EventLogCollector.Collect(missing);
            // Collect must not create a missing output folder.
            Assert.False(Directory.Exists(missing));

            EventLogCollector.Collect(Root);
            Assert.True(Directory.Exists(Path.Combine(Root, "Log", "EventLog")));
        }
    }

    /// <summary>
    /// The signature gate in front of every command, and the exit codes of the steps.
    /// </summary>
    public class GateAndExitCodeTests : TempFolder
    {
        [Fact]
        public void SignatureGateRefusesMissingAndUnsignedFilesAndReleasesThem()
        {
            // The content only starts with MZ and carries no signature.
            string unsigned = Write("KillProcess.dll", "MZ not signed");

            Assert.Null(SignatureVerifier.VerifyAllowlistLocked(Path.Combine(Root, "ServiceUninstall.dll")));
            Assert.Null(SignatureVerifier.VerifyAllowlistLocked(unsigned));
            // Opening with FileShare.None throws if the verifier still holds the file, so this
            // shows the check released it.
            using (new FileStream(unsigned, FileMode.Open, FileAccess.Write, FileShare.None))
            {
            }
            Assert.False(SignatureVerifier.VerifyAllowlist(unsigned));
        }

        [Fact]
        public void ExitCodesCarryTheirFlagsAndSignAndConvert()
        {
            var code = new ACExitCode(5u, "step");
            Assert.Equal(unchecked((int)0xA0000000), code & unchecked((int)0xA0000000));
            // The mask includes the top bit, so the value is negative as an int.
            Assert.True(code < 0);
            Assert.False(code);
            Assert.Equal(0, (int)ACExitCode.Done);
            Assert.True(ACExitCode.Done);

            var status = new ACExitCode(0, "");
            status.SetServiceinstallerStatus(3);
            // The status is shifted left 20 bits: 3 << 20 = 3145728.
            Assert.Equal(3 << 20, (int)status);
        }
    }
}
