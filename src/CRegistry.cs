/*
 * Reads and writes values under one fixed subkey of the current user's registry hive. Every method
 * swallows exceptions and reports failure through a default result: false, 0 or an empty string.
 * The writers open only an existing key, so CreateKey must run first for Update, UpdateString and
 * SetLiwID to store anything. GetLiwID and SetLiwID share a binary value whose first 11 bytes hold
 * ASCII text of at most 10 characters followed by a zero, while bytes after those are left as
 * found.
 */
using System;
using Microsoft.Win32;

namespace Update
{
    internal class CRegistry
    {
        /// <summary>
        /// Path relative to HKEY_CURRENT_USER; every method opens this same key.
        /// </summary>
        private static string BaseWzKey = @"Software\Webzen\Mu\Config";

        /// <summary>
        /// Opens the key if it exists or creates it, along with any missing parent keys. Errors are
        /// ignored, so callers learn of a failure only when later writes return false.
        /// </summary>
        public static void CreateKey()
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(BaseWzKey))
                {
                    regKey.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores Value as a DWORD named Subkey. Returns false when the key is absent, since it is
        /// not created here, or when the write throws.
        /// </summary>
        public static bool Update(string Subkey, int Value)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey, true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue(Subkey, Value, RegistryValueKind.DWord);
                        regKey.Close();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public static int GetValueInt(string Subkey)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey))
                {
                    if (regKey != null)
                    {
                        object val = regKey.GetValue(Subkey);
                        if (val != null)
                        {
                            // The cast throws for anything but a boxed int, such as a string or
                            // binary value, and the catch turns that into 0. So 0 means missing,
                            // unreadable or truly zero.
                            int res = (int)val;
                            regKey.Close();
                            return res;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        public static string GetLiwID()
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey))
                {
                    if (regKey != null)
                    {
                        // A value of any other kind yields null through the as cast and falls
                        // through to the empty result.
                        byte[] buffer = regKey.GetValue("LiwID") as byte[];
                        if (buffer != null && buffer.Length >= 11)
                        {
                            // Counts bytes up to the first zero, capped at 10. For bytes
                            // 'a','b','c',0 the result is "abc", and ten non-zero bytes give all
                            // ten.
                            int len = 0;
                            while (len < 10 && len < buffer.Length && buffer[len] != 0) len++;
                            return System.Text.Encoding.ASCII.GetString(buffer, 0, len);
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        public static void SetLiwID(string id)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey, true))
                {
                    if (regKey != null)
                    {
                        byte[] buffer = regKey.GetValue("LiwID") as byte[];
                        byte[] newBuffer;
                        // An existing value longer than 11 bytes keeps its length and its contents
                        // after byte 10. Otherwise a 110-byte zeroed buffer is used, with any
                        // shorter old value copied into its start.
                        int size = (buffer != null && buffer.Length > 11) ? buffer.Length : 110;
                        newBuffer = new byte[size];
                        if (buffer != null) Array.Copy(buffer, newBuffer, Math.Min(buffer.Length, size));

                        // Characters outside ASCII become '?'. A null id throws here, and the
                        // catch leaves the stored value untouched.
                        byte[] idBytes = System.Text.Encoding.ASCII.GetBytes(id);
                        // Byte 10 is cleared and never overwritten below, so the text always ends
                        // with a zero within the 11 bytes GetLiwID reads. An 11-character id keeps
                        // only its first 10.
                        for(int i=0; i<11; i++) newBuffer[i] = 0; 
                        for(int i=0; i<Math.Min(idBytes.Length, 10); i++) newBuffer[i] = idBytes[i];

                        regKey.SetValue("LiwID", newBuffer, RegistryValueKind.Binary);
                        regKey.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same open-only rule as Update, but writes a REG_SZ value.
        /// </summary>
        public static bool UpdateString(string Subkey, string Value)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey, true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue(Subkey, Value, RegistryValueKind.String);
                        regKey.Close();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public static string GetValueString(string Subkey)
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(BaseWzKey))
                {
                    if (regKey != null)
                    {
                        object val = regKey.GetValue(Subkey);
                        if (val != null)
                        {
                            // ToString accepts any value kind, so a DWORD comes back as its
                            // decimal text and a binary value as its type name rather than its
                            // bytes.
                            string res = val.ToString();
                            regKey.Close();
                            return res;
                        }
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
