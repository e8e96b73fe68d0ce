using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Uninstaller
{
    /// <summary>
    /// Verifies Authenticode signature of binaries loaded via LoadLibrary / DllImport,
    /// pinned to a fixed certificate Serial + Thumbprint allowlist. Using a pinned
    /// allowlist instead of a dynamic subject-name check closes the self-signed /
    /// same-formatted-CN forgery window.
    /// </summary>
    internal static class SignatureVerifier
    {
        /// <summary>
        /// This GUID selects the generic Authenticode verification policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        /// <summary>
        /// Revocation data may be taken only from the local cache, never fetched over the network.
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 4096;

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Authenticode allowlist, pinned by both Serial and Thumbprint (both must match).
        /// Any other signer is rejected even if the CN string happens to match.
        /// </summary>
        private static readonly (string Serial, string Thumbprint)[] AllowedCerts = new[]
        {
            ("75ef2514de1946152a7a4e9e", "2290a112848e3241de344373d6200b7eed1ec243"),
            ("04E1D669BC6C5BCA5D9CD26447776B07", "84FDC1E88805F37010056F02CE121F1F62BC47BE"),
            ("0BBE02C8838FBF02AB56EDABB1E34C19", "7C9C6E22B13E3A435852D4B9EBFC6450F0FA3827"),
            ("062DA401684FD57FA60F1E17F1FBCF5E", "CDC99A7B84016F4FD43F2C0FF88215B5E9D97EA7")
        };

        /// <summary>
        /// Verify Authenticode AND return a read-only FileStream (shared for reading only) on the
        /// verified file. The caller keeps the FileStream alive through LoadLibrary /
        /// CreateProcess, so no post-verify swap survives. Returns null on any failure,
        /// including WinVerifyTrust failure, SN/TP allowlist miss, or missing file.
        /// </summary>
        public static FileStream VerifyAllowlistLocked(string filePath)
        {
            FileStream fs = null;
            try
            {
                // If the file disappears after this check, the FileStream open throws, and the
                // catch turns that into null.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return null;
                }

                // Hold the shared-read handle open BEFORE WinVerifyTrust so any rename/write/delete
                // attempt by another process fails while the file is being verified and used.
                fs = new FileStream(filePath,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.Read);

                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    pcwszFilePath = filePath,
                    hFile         = fs.SafeFileHandle.DangerousGetHandle(),
                    pgKnownSubject = IntPtr.Zero
                };
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

                // This buffer backs pUnion and is freed in the finally block, whatever
                // WinVerifyTrust returns.
                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                try
                {
                    // fDeleteOld is false because the buffer is freshly allocated and holds no
                    // earlier structure.
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    WINTRUST_DATA data = new WINTRUST_DATA
                    {
                        dwUIChoice        = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice     = WTD_CHOICE_FILE,
                        pUnion            = fileInfoPtr,
                        dwStateAction     = WTD_STATEACTION_VERIFY,
                        hWVTStateData     = IntPtr.Zero,
                        pwszURLReference  = IntPtr.Zero,
                        dwProvFlags       = WTD_CACHE_ONLY_URL_RETRIEVAL
                    };
                    data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));

                    Guid policyGuid = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                    int trustResult = WinVerifyTrust(IntPtr.Zero, policyGuid, ref data);

                    // The close call runs before the result is checked, so the state data
                    // allocated by the verify call is released on both the success and failure
                    // paths. It reuses the same data struct because it must carry the
                    // hWVTStateData that the first call filled in.
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    WinVerifyTrust(IntPtr.Zero, policyGuid, ref data);

                    // Only 0 counts as trusted. Every non-zero status rejects the file.
                    if (trustResult != 0)
                    {
                        // The stream is never handed out on this path, so it is disposed here.
                        fs.Dispose();
                        return null;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }

                // File has cryptographically verified. Now check the pinned SN+TP allowlist.
                // Seek back to the start so the returned FileStream always presents bytes from 0,
                // regardless of whether WinVerifyTrust rewound it.
                fs.Seek(0, SeekOrigin.Begin);
                
                // This opens the file again by path instead of using fs. That works only because
                // fs was opened with FileShare.Read, which allows other read-only opens.
                using (X509Certificate2 cert = new X509Certificate2(
                           X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // The pinned entries mix upper and lower case hex, so the match below must
                    // stay case-insensitive. Null fields become empty and then match no entry.
                    string subserial = cert.SerialNumber?.ToUpperInvariant() ?? string.Empty;
                    string subthumb  = cert.Thumbprint?.ToUpperInvariant()  ?? string.Empty;

                    // The serial and the thumbprint must both match within the same entry. A
                    // serial from one entry paired with a thumbprint from another is rejected.
                    foreach (var (serial, thumbprint) in AllowedCerts)
                    {
                        if (string.Equals(serial,     subserial, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(thumbprint, subthumb,  StringComparison.OrdinalIgnoreCase))
                        {
                            fs.Seek(0, SeekOrigin.Begin);
                            // From here the caller must dispose the stream. The file stays locked
                            // against writes and deletes until it does.
                            return fs; // caller owns the handle
                        }
                    }
                }

                fs.Dispose();
                return null;
            }
            catch (Exception)
            {
                // fs may still be null if the open threw. Any exception, including an unsigned
                // file in CreateFromSignedFile, yields null and never leaves a handle open.
                fs?.Dispose();
                return null;
            }
        }

        public static bool VerifyAllowlist(string filePath)
        {
            // The lock is released as soon as this returns, so the result holds only for that
            // moment. Callers that go on to load the file need VerifyAllowlistLocked.
            using (FileStream fs = VerifyAllowlistLocked(filePath))
            {
                return fs != null;
            }
        }

        /// <summary>
        /// [DEPRECATED] Fuzzy subject-name match against an expected publisher O=. NEVER
        /// call this from the security path — self-signed or similarly formatted CNs pass.
        /// Use VerifyAllowlist() (SN+TP pinned) or VerifyAllowlistLocked() instead.
        /// Kept for legacy callers; marked Obsolete so the compiler flags in-repo callers.
        /// </summary>
        [Obsolete("Use VerifyAllowlist instead.")]
        public static bool VerifyPublisher(string filePath, string expectedPublisher)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    return false;
                }

                // Step 1: validate the signed file (no TOCTOU patch).
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
                {
                    pcwszFilePath = filePath,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    WINTRUST_DATA data = new WINTRUST_DATA
                    {
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pUnion = fileInfoPtr,
                        dwStateAction = WTD_STATEACTION_VERIFY,
                        hWVTStateData = IntPtr.Zero,
                        pwszURLReference = IntPtr.Zero,
                        dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                    };
                    data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));

                    int trustResult = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

                    if (trustResult != 0)
                    {
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }

                // Step 2: extract subject from embedded certificate.
                X509Certificate embeddedCert = X509Certificate.CreateFromSignedFile(filePath);
                string subject = embeddedCert.Subject;

                // The first O= component decides the result, and any later ones are ignored. A
                // subject with no O= component returns false.
                foreach (string part in subject.Split(','))
                {
                    string trimmed = part.Trim();
                    if (trimmed.StartsWith("O=", StringComparison.OrdinalIgnoreCase))
                    {
                        string actualPublisher = trimmed.Substring(2).Trim();
                        return string.Equals(actualPublisher, expectedPublisher, StringComparison.OrdinalIgnoreCase);
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The field order must match the native WINTRUST_FILE_INFO. cbStruct is taken from
        /// Marshal.SizeOf of this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native WINTRUST_DATA. Fields not set here are left zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pUnion;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }
    }
}
