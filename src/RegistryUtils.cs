/*
 * Reads a string value from the Windows registry through the native advapi32 calls. The public
 * GetStringValue turns a textual key path into a hive handle and subkey. It then asks the private
 * overload up to three times: with the default view, then the 64-bit view, then the 32-bit view,
 * taking the first non-null answer. The private overload opens the key, queries the value into a
 * fixed buffer and closes the key it opened. Any failure there yields null, which the public
 * method replaces with the caller's default.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Renmera.Common
{
    public class RegistryUtils
    {
        /// <summary>
        /// Win32 status codes returned by the registry calls; of these, only Success is compared
        /// against in this class.
        /// </summary>
        public const int Success = 0;
        public const int FileNotFound = 2;
        public const int AccessDenied = 5;
        public const int InvalidParameter = 87;
        public const int MoreData = 234;
        public const int NoMoreEntries = 259;
        public const int MarkedForDeletion = 1018;
        public const int BufferMaxLength = 2048;
        /// <summary>
        /// Predefined hive handles, passed as the root to RegOpenKeyExW.
        /// </summary>
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        /// <summary>
        /// Access rights and view flags are OR-ed into the desired-access argument; the WOW64 flags
        /// choose the 64-bit or 32-bit registry view.
        /// </summary>
        public static int KEY_QUERY_VALUE = 1;
        public static int KEY_READ = 131097;
        public static int KEY_SET_VALUE = 2;
        public static int KEY_CREATE_SUB_KEY = 4;
        public static int KEY_ENUMERATE_SUB_KEYS = 8;
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;


        #region DllImport

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyExW(UIntPtr hKey, string subKey, uint options, Int32 sam, out UIntPtr phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
        private static extern int RegCloseKey(UIntPtr hKey);
        #endregion

        public static string GetStringValue(string keyName, string valueName, string defaultValue)
        {
            UIntPtr key = HKEY_LOCAL_MACHINE;

            // A hive name is stripped only at the very start, removing its 18 or 17 characters,
            // and any other path stays under the local machine hive. For example,
            // "HKEY_CURRENT_USER\Software\X\" selects the current user hive and, after the
            // trimming below, the subkey "Software\X".
            if (keyName.IndexOf("HKEY_LOCAL_MACHINE", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                key = HKEY_LOCAL_MACHINE;
                keyName = keyName.Remove(0, 18);
            }
            if (keyName.IndexOf("HKEY_CURRENT_USER", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                key = HKEY_CURRENT_USER;
                keyName = keyName.Remove(0, 17);
            }
            // Only one leading and one trailing backslash are removed.
            if (keyName.StartsWith("\\"))
            {
                keyName = keyName.Remove(0, 1);
            }
            if (keyName.EndsWith("\\"))
            {
                keyName = keyName.Remove(keyName.Length - 1);
            }


            // Only a null result moves on to the next view; an existing empty value returns "" and
            // ends the search.
            string result = GetStringValue(key, keyName, valueName, 0);
            try
            {
                if (result == null)
                {
                    result = GetStringValue(key, keyName, valueName, KEY_WOW64_64KEY);
                }
                if (result == null)
                {
                    result = GetStringValue(key, keyName, valueName, KEY_WOW64_32KEY);
                }
            }
            catch { }
            finally
            {
                if (result == null)
                {
                    result = defaultValue;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the value text, or null when the key cannot be opened, the value cannot be read,
        /// or anything throws.
        /// </summary>
        private static string GetStringValue(UIntPtr hKey, string subKey, string valueName, int wow64)
        {
            string result = null;
            try
            {
                UIntPtr valueKey;
                if (RegistryUtils.RegOpenKeyExW(hKey, subKey, 0, (RegistryUtils.KEY_QUERY_VALUE | wow64), out valueKey) == RegistryUtils.Success)
                {
                    try
                    {
                        uint lpType;
                        // lpcbData goes in as the buffer size and comes back as the data size in
                        // bytes; a value too large for the buffer returns MoreData, which is not
                        // Success, so the result stays null.
                        uint lpcbData = RegistryUtils.BufferMaxLength;
                        StringBuilder builder = new StringBuilder(RegistryUtils.BufferMaxLength);
                        if (RegistryUtils.RegQueryValueEx(valueKey, valueName, 0, out lpType, builder, ref lpcbData) == RegistryUtils.Success)
                        {
                            // lpcbData counts bytes, so the length can exceed the text and is
                            // padded with '\0'; e.g. "abc" plus terminator is 8 bytes, giving
                            // "abc" followed by five '\0', which is cut back to "abc" below.
                            builder.Length = (int)lpcbData;
                            result = builder.ToString();
                            if (result.IndexOf('\0') >= 0)
                            {
                                result = result.Remove(result.IndexOf('\0'));
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Closing runs in finally so the opened handle is released even when
                            // the query fails or throws.
                            RegistryUtils.RegCloseKey(valueKey);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return result;
        }

    }
}
