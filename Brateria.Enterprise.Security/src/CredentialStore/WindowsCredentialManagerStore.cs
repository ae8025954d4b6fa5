/*
 * Stores, reads, deletes and lists generic Windows credentials. Each target name is the
 * application prefix, a dot, and the key with colons turned into dots. Each public method builds
 * its target name through GetTargetName and calls an advapi32 credential function through
 * P/Invoke. Buffers returned by CredRead and CredEnumerate are released with CredFree in finally
 * blocks, and the blob StoreSecret allocates is freed with FreeHGlobal after CredWrite. Secrets
 * travel as UTF-8 bytes in the credential blob, and the only state is the prefix fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Brateria.Enterprise.Security.CredentialStore
{
    /// <summary>
    /// Windows Credential Manager-based secret store.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsCredentialManagerStore : ISecretStore
    {
        /// <summary>
        /// Every target name and the enumeration filter begin with this prefix followed by a dot.
        /// </summary>
        private readonly string _applicationPrefix;

        public WindowsCredentialManagerStore(string applicationPrefix)
        {
            _applicationPrefix = applicationPrefix;
        }

        public bool IsAvailable => true;

        public string GetSecret(string key)
        {
            var targetName = GetTargetName(key);

            // A failed read, such as a target that does not exist, falls through to the empty
            // string instead of throwing.
            if (CredRead(targetName, CRED_TYPE.GENERIC, 0, out nint credentialPtr))
            {
                try
                {
                    var credential = Marshal.PtrToStructure<CREDENTIAL>(credentialPtr);
                    // The blob size is a byte count, not a character count, and the bytes are
                    // copied out before CredFree releases the native buffer.
                    var passwordBytes = new byte[credential.CredentialBlobSize];
                    Marshal.Copy(credential.CredentialBlob, passwordBytes, 0, (int)credential.CredentialBlobSize);
                    return Encoding.UTF8.GetString(passwordBytes);
                }
                finally
                {
                    // CredRead allocated the buffer, so it is released here even if copying or
                    // decoding throws.
                    CredFree(credentialPtr);
                }
            }

            return string.Empty;
        }

        public void StoreSecret(string key, string value, string comment = null)
        {
            var targetName = GetTargetName(key);
            // For example, "pä" becomes 3 UTF-8 bytes, so CredentialBlobSize is 3.
            var passwordBytes = Encoding.UTF8.GetBytes(value);

            var credentialBlob = Marshal.AllocHGlobal(passwordBytes.Length);
            try
            {
                Marshal.Copy(passwordBytes, 0, credentialBlob, passwordBytes.Length);

                // With prefix "App" and key "db:pw", the default comment reads "App secret for
                // db:pw", keeping the key unmodified, unlike the target name.
                var credential = new CREDENTIAL
                {
                    TargetName = targetName,
                    UserName = Environment.UserName,
                    CredentialBlob = credentialBlob,
                    CredentialBlobSize = (uint)passwordBytes.Length,
                    Type = CRED_TYPE.GENERIC,
                    Persist = CRED_PERSIST.LOCAL_MACHINE,
                    Comment = comment ?? $"{_applicationPrefix} secret for {key}"
                };

                if (!CredWrite(ref credential, 0))
                {
                    // The error code is read straight after the failed call, which SetLastError =
                    // true makes available, before other calls can change it.
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err, $"CredWrite failed for '{key}' (error {err}).");
                }
            }
            finally
            {
                // The unmanaged blob is freed whether CredWrite succeeds or the exception above is
                // thrown.
                Marshal.FreeHGlobal(credentialBlob);
            }
        }

        public bool RemoveSecret(string key)
        {
            var targetName = GetTargetName(key);
            // Returns false when deletion fails, for example when no credential has that target.
            return CredDelete(targetName, CRED_TYPE.GENERIC, 0);
        }

        public IEnumerable<string> ListSecrets()
        {
            // With prefix "App" the wildcard filter is "App.*", matching targets that begin with
            // "App.".
            var filter = $"{_applicationPrefix}.*";

            if (CredEnumerate(filter, 0, out int count, out nint credentialsPtr))
            {
                try
                {
                    var credentials = new List<string>();
                    var ptrArray = new nint[count];
                    // The native result is an array of count pointers, one per credential
                    // structure.
                    Marshal.Copy(credentialsPtr, ptrArray, 0, count);

                    int prefixLength = (_applicationPrefix + ".").Length;
                    foreach (var ptr in ptrArray)
                    {
                        var credential = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                        // Only names that start with the prefix and dot reach Substring, so it
                        // never runs on a shorter name.
                        if (credential.TargetName?.StartsWith(_applicationPrefix + ".") == true)
                        {
                            // Target "App.db.pw" yields "db.pw", so a key stored as "db:pw" is
                            // listed in its dotted form.
                            credentials.Add(credential.TargetName.Substring(prefixLength));
                        }
                    }

                    return credentials;
                }
                finally
                {
                    CredFree(credentialsPtr);
                }
            }

            // Failed enumeration, including no matches, yields an empty sequence.
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Prefix "App" and key "db:pw" give "App.db.pw"; a null key throws NullReferenceException.
        /// </summary>
        private string GetTargetName(string key) => $"{_applicationPrefix}.{key.Replace(":", ".")}";

        #region Windows API Declarations

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out nint credentialPtr);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(string target, CRED_TYPE type, int flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredEnumerate(string filter, int flags, out int count, out nint credentials);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(nint buffer);

        /// <summary>
        /// Sequential Unicode layout keeps fields in the native order so PtrToStructure and
        /// CredWrite agree, with strings marshalled as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public CRED_TYPE Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public nint CredentialBlob;
            public CRED_PERSIST Persist;
            public uint AttributeCount;
            public nint Attributes;
            public string TargetAlias;
            public string UserName;
        }

        private enum CRED_TYPE : uint
        {
            GENERIC = 1
        }

        private enum CRED_PERSIST : uint
        {
            /// <summary>
            /// Local-machine persistence keeps the credential across this user's logon sessions on
            /// this machine.
            /// </summary>
            LOCAL_MACHINE = 2
        }

        #endregion
    }
}
