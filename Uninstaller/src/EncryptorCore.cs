/*
 * Encrypts a ZIP file into a chunked container. A random 64-byte session block is split into an
 * AES-256 key and an HMAC-SHA256 key, and the whole block is sealed with the embedded RSA public
 * key. EncryptLogEV2 drives the run: it writes a fixed big-endian header through the Write
 * helpers, then one IV, MAC and ciphertext record per chunk, reading input through ReadFull.
 * ComputeKeyHint and EncryptSessionKey both use the same key string, so editing that string also
 * changes the hint.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Uninstaller
{
    /// <summary>
    /// Encrypts log ZIP archives into the .loge format (V2).
    /// </summary>
    internal static class EncryptorCore
    {
        // 2048-bit RSA public key (LogTool-Lite built-in public key), XML format
        private static readonly string LogToolLitePublicKey =
            "<RSAKeyValue><Modulus>" +
            "xh+DnUMwsACmukB2hqce/OXNHW6ZpylBWXM3j/Fg7J/QAf5zEcVB03BGpXCFpKO1" +
            "dLAn1x2Yav7x9PLjQIAjAGngwBmheQNq4T3skQTyoIkx27JJL+M+xMl6oFr9WBxS" +
            "22PY+tC5TutMe1s/Fz/q90AV48XdWgUpzXvFZMmqvIrkG2+6wR7rND64ix+gkW2f" +
            "fMSumC1vI3d8+VeKGA1m4HonLItWJ3n03+E3WAvpNeYXgyIf+6smlWxB7n1zZF7E" +
            "X7spVk8kfKfL5Le2Uia3F4rW/3yZjsLd2agOG1oCOSTMqsSfb6HYCHsOJoLq7+cb" +
            "RgNKryz3F9tkXjaPC2gs8Q==" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Only sizes the provider built in EncryptSessionKey, because FromXmlString then replaces
        /// its key.
        /// </summary>
        private const int encryptionKeySize = 2048;

        /// <summary>
        /// Computes the key hint (SHA-256 first 4 bytes)
        /// </summary>
        private static byte[] ComputeKeyHint(string rsaPublicKeyXml)
        {
            // The hint is taken over the UTF-8 bytes of the XML text itself, so reformatting the
            // string changes the 4-byte hint even for the same key.
            var keyBytes = Encoding.UTF8.GetBytes(rsaPublicKeyXml);
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(keyBytes);
                return hash.Take(4).ToArray();
            }
        }

        /// <summary>
        /// RSA public key encrypts the session key
        /// </summary>
        private static byte[] EncryptSessionKey(byte[] sessionKeyData)
        {
            using (var rsa = new RSACryptoServiceProvider(encryptionKeySize))
            {
                rsa.FromXmlString(LogToolLitePublicKey);
                // OAEP padding; the 64-byte block fits within what a 2048-bit key can seal, and
                // the result is 256 bytes, which the header write expects.
                return rsa.Encrypt(sessionKeyData, fOAEP: true);
            }
        }

        /// <summary>
        /// Encrypts ZIP to .loge format (V2)
        /// </summary>
        public static void EncryptLogEV2(string zipPath, string logEPath, int chunkSize = 65536, IProgress<int> progress = null)
        {
            // originalSize is the ZIP's own byte length and drives the chunking; originalRawSize
            // sums the uncompressed entry lengths and is only stored in the header.
            long originalSize = new FileInfo(zipPath).Length;
            long originalRawSize = 0;

            // Read original raw total size
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                    originalRawSize += entry.Length;
            }

            // 1. Generate session key (AES key + HMAC key)
            var sessionBlock = new byte[64];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(sessionBlock);
            // Bytes 0-31 become the AES key and bytes 32-63 the HMAC key; the RSA-sealed block
            // carries both.
            var aesKey   = sessionBlock.Take(32).ToArray();
            var hmacKey  = sessionBlock.Skip(32).ToArray();

            // 2. Compute key hint + encrypt session key
            var keyHint = ComputeKeyHint(LogToolLitePublicKey);
            var encryptedSessionKey = EncryptSessionKey(sessionBlock);

            // 3. Prepare output
            int totalChunks = (int)((originalSize + chunkSize - 1) / chunkSize);
            long encTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var outDir = Path.GetDirectoryName(logEPath);
            if (!string.IsNullOrWhiteSpace(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            using (var inFs  = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
            using (var outFs = new FileStream(logEPath, FileMode.Create, FileAccess.Write))
            using (var rng = new RNGCryptoServiceProvider())
            {
                // Header
                outFs.Write(new byte[] { (byte)'A', (byte)'C', (byte)'L', (byte)'O', (byte)'G', 2 }, 0, 6);
                // This byte is 2, like the last magic byte above; with the fields below, the
                // header totals 6 + 1 + 4 + 4 + 8 + 8 + 8 + 4 + 256 = 299 bytes.
                outFs.WriteByte(2);
                WriteUInt32BE(outFs, (uint)chunkSize);
                // totalChunks is a ceiling division: 150000 bytes in 65536-byte chunks gives
                // (150000 + 65535) / 65536 = 3.
                WriteUInt32BE(outFs, (uint)totalChunks);
                WriteUInt64BE(outFs, (ulong)originalRawSize);
                WriteUInt64BE(outFs, (ulong)originalSize);
                WriteInt64BE(outFs, encTime);
                outFs.Write(keyHint, 0, 4);
                outFs.Write(encryptedSessionKey, 0, 256); // 2048-bit = 256 bytes

                // 4. Chunk encryption
                int lastChunkSize = (int)(originalSize - (long)(totalChunks - 1) * chunkSize);

                for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                {
                    bool isLast = chunkIndex == totalChunks - 1;
                    // Inner chunks are exactly chunkSize bytes and the last holds the remainder,
                    // e.g. 150000 - 2 * 65536 = 18928.
                    var plainSize = isLast ? lastChunkSize : chunkSize;

                    // Read plaintext
                    var plainData = new byte[plainSize];
                    ReadFull(inFs, plainData, plainSize);

                    // Generate chunk random IV
                    var chunkIv = new byte[16];
                    rng.GetBytes(chunkIv);

                    // AES-256-CBC
                    byte[] cipherData;
                    // Each chunk starts a fresh CBC chain with its own IV, so no chunk's
                    // ciphertext depends on another's.
                    using (var aes = new AesCryptoServiceProvider())
                    {
                        aes.Key     = aesKey;
                        aes.IV      = chunkIv;
                        aes.Mode    = CipherMode.CBC;
                        // Inner chunks are unpadded, so chunkSize must be a multiple of the
                        // 16-byte AES block or FlushFinalBlock throws; the PKCS7-padded last chunk
                        // grows by 1 to 16 bytes, e.g. 18928 to 18944.
                        aes.Padding = isLast ? PaddingMode.PKCS7 : PaddingMode.None;

                        using (var enc = aes.CreateEncryptor())
                        using (var ms = new MemoryStream())
                        using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                        {
                            cs.Write(plainData, 0, plainSize);
                            cs.FlushFinalBlock();
                            cipherData = ms.ToArray();
                        }
                    }

                    // HMAC-SHA256 (chunkIndex + IV + ciphertext)
                    var hmacData = new byte[4 + 16 + cipherData.Length];
                    // The MAC covers the chunk index as 4 big-endian bytes, so a chunk moved to
                    // another position no longer matches.
                    hmacData[0] = (byte)(chunkIndex >> 24);
                    hmacData[1] = (byte)(chunkIndex >> 16);
                    hmacData[2] = (byte)(chunkIndex >> 8);
                    hmacData[3] = (byte)(chunkIndex);
                    Array.Copy(chunkIv, 0, hmacData, 4, 16);
                    Array.Copy(cipherData, 0, hmacData, 20, cipherData.Length);

                    byte[] chunkHmac;
                    using (var hmac = new HMACSHA256(hmacKey))
                        chunkHmac = hmac.ComputeHash(hmacData);

                    // Write chunk: IV(16) + HMAC(32) + ciphertext
                    outFs.Write(chunkIv, 0, 16);
                    outFs.Write(chunkHmac, 0, 32);
                    outFs.Write(cipherData, 0, cipherData.Length);

                    // Zero out memory immediately
                    Array.Clear(plainData, 0, plainData.Length);
                    Array.Clear(hmacData, 0, hmacData.Length);

                    // Integer percentage; with 3 chunks this reports 33, 66 and 100.
                    progress?.Report((chunkIndex + 1) * 100 / totalChunks);
                }
            }

            // Zero out key
            Array.Clear(aesKey, 0, 32);
            Array.Clear(hmacKey, 0, 32);
        }

        // ── Helpers ──────────────────────────────────────────

        private static void ReadFull(Stream s, byte[] buf, int count)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop; at end of stream it
            // stops and leaves the rest of buf unfilled.
            int read = 0;
            while (read < count)
            {
                int r = s.Read(buf, read, count - read);
                if (r == 0) break;
                read += r;
            }
        }

        private static void WriteUInt32BE(Stream s, uint v)
        {
            // Most significant byte first: 0x00010000 is written as 00 01 00 00.
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteUInt64BE(Stream s, ulong v)
        {
            s.WriteByte((byte)(v >> 56));
            s.WriteByte((byte)(v >> 48));
            s.WriteByte((byte)(v >> 40));
            s.WriteByte((byte)(v >> 32));
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteInt64BE(Stream s, long v)
        {
            WriteUInt64BE(s, (ulong)v);
        }
    }
}
