/*
 * Stores and reads a generic credential in the Windows Credential Manager through advapi32, keyed
 * by a target name. SaveCredentials generates a random password and writes it as UTF-8 bytes with
 * a new GUID as the user name and local-machine persistence, then frees its unmanaged buffers. The
 * readers call CredRead, copy out what they need, and release the buffer with CredFree.
 * GetPassword accepts the first of its UTF-8, UTF-16 or UTF-32 decodings that is made only of hex
 * digits.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;

namespace MyE911.Services
{
    public class CredentialManager
    {
        static ILogger log => Log.ForContext<CredentialManager>();
        /// <summary>
        /// Win32 values for a generic credential and for persistence across logon sessions on this
        /// computer.
        /// </summary>
        private const int CRED_TYPE_GENERIC = 0x1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 0x2;

        public enum CredentialType : uint
        {
            Generic = 1
        };

        /// <summary>
        /// Field order and types mirror the Win32 CREDENTIAL structure so it marshals by layout;
        /// the strings are raw pointers because they are allocated and read by hand.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredWrite")]
        private static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredDelete")]
        public static extern bool CredDelete(string target, CredentialType type, int reservedFlag);

        /// <summary>
        /// CredRead allocates the structure it returns; the readers below release it with CredFree
        /// once they have copied out what they need.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredRead")]
        public static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredFree")]
        public static extern bool CredFree([In] IntPtr credential);

        //generates a password and stores in credstore
        public static bool SaveCredentials(string target)
        {
            // Convert the password string to a byte array

            Guid uuid = Guid.NewGuid();
            // The new GUID becomes the credential's user name, which GetUsernameGuid later parses
            // back.
            string pw = Utilities.GenerateRandomPassword.GeneratePassword();
            byte[] passwordBytes = Encoding.UTF8.GetBytes(pw);
            // The limit applies to the UTF-8 byte count, which can exceed the character count for
            // non-ASCII text.
            if (passwordBytes.Length > 512)
            {
                throw new ArgumentOutOfRangeException("The password is over 512 bytes.");
            }

            // The target and user name are copied to unmanaged UTF-16 strings and the password to
            // an unmanaged buffer, because the struct holds only pointers.
            NativeCredential cred = new NativeCredential
            {
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                Comment = IntPtr.Zero,
                TargetAlias = IntPtr.Zero,
                Type = CRED_TYPE_GENERIC,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                CredentialBlobSize = (UInt32)passwordBytes.Length,
                TargetName = Marshal.StringToCoTaskMemUni(target),
                CredentialBlob = Marshal.AllocHGlobal(passwordBytes.Length),
                UserName = Marshal.StringToCoTaskMemUni(uuid.ToString())
            };
            Marshal.Copy(passwordBytes, 0, cred.CredentialBlob, passwordBytes.Length);

            // The buffers below are freed after the call whatever it returned, and that result is
            // passed back to the caller.
            bool result = CredWrite(ref cred, 0);

            // Free the allocated memory
            Marshal.FreeCoTaskMem(cred.TargetName);
            Marshal.FreeHGlobal(cred.CredentialBlob);
            Marshal.FreeCoTaskMem(cred.UserName);

            return result;
        }

        /// <summary>
        /// Any CredRead failure, not only a missing target, yields false.
        /// </summary>
        public static bool CredentialExists(string target)
        {
            if (CredRead(target, CredentialType.Generic, 0, out IntPtr credPtr))
            {
                CredFree(credPtr);
                return true;
            }
            return false;
        }

        public static Guid GetUsernameGuid(string target)
        {

            if (CredRead(target, CredentialType.Generic, 0, out IntPtr credPtr))
            {
                // The user name points into the CredRead buffer, so the string is copied before
                // CredFree. Guid.Parse throws if the stored name is not a GUID.
                var userCred = (NativeCredential)Marshal.PtrToStructure(credPtr, typeof(NativeCredential));
                string userName = Marshal.PtrToStringUni(userCred.UserName);
                CredFree(credPtr);
                return Guid.Parse(userName);
            }
            else
            {
                // SetLastError = true on the import is what lets GetLastWin32Error report the
                // failed call's code here.
                throw new Exception($"Failed to read credential for target {target}. Error code: {Marshal.GetLastWin32Error()}");
            }
        }

        public static string GetPassword(string target)
        {
            if (CredRead(target, CredentialType.Generic, 0, out IntPtr credPtr))
            {
                try
                {
                    NativeCredential cred = (NativeCredential)Marshal.PtrToStructure(credPtr, typeof(NativeCredential));
                    // The blob is copied into managed memory before the finally block frees the
                    // native buffer.
                    byte[] passwordBytes = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, passwordBytes, 0, (int)cred.CredentialBlobSize);
                    log.Information($"Blob Size: {cred.CredentialBlobSize}");

                    // Decodings are tried in order, and the first one made only of hex digits
                    // wins. Example: bytes 33 00 66 00 decode under UTF-8 to text containing NUL
                    // characters, which fails, and then under UTF-16 to "3f", which passes.
                    string result = TryDecode(passwordBytes, Encoding.UTF8);
                    if (IsValidString(result))
                    {
                        return result;
                    }

                    result = TryDecode(passwordBytes, Encoding.Unicode);
                    if (IsValidString(result))
                    {
                        return result;
                    }

                    result = TryDecode(passwordBytes, Encoding.UTF32);
                    if (IsValidString(result))
                    {
                        return result;
                    }

                    log.Error("Invalid encoding or data format for credential.");
                    // When no decoding passes, the UTF-32 result is still returned after logging;
                    // an empty blob ends here with an empty string.
                    return result;
                }
                finally
                {
                    CredFree(credPtr);
                }
            }
            else
            {
                throw new Exception($"Failed to read credential for target {target}. Error code: {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Returns null instead of throwing, and IsValidString treats null as a failed decoding.
        /// </summary>
        private static string TryDecode(byte[] bytes, Encoding encoding)
        {
            try
            {
                return encoding.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsValidString(string decodedString)
        {
            if (decodedString == null)
            {
                return false;
            }
            // Requires at least one hex digit and nothing else, so an empty string, spaces or NUL
            // characters fail.
            string pattern = @"^[0-9a-fA-F]+$";
            return Regex.IsMatch(decodedString, pattern);
        }

        /// <summary>
        /// Returns false when the delete fails, including when no credential has this target.
        /// </summary>
        public static bool DeleteCredentials(string target)
        {
            return CredDelete(target, CredentialType.Generic, 0);
        }
    }
}
