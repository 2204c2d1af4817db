using Microsoft.Win32;

namespace MailMigrator.Utils
{
    class RegistryUtils
    {
        /// <summary>
        /// Returns the string value of the HKLM key, or null when the key or the value is missing.
        /// </summary>
        public static string GetRegistryValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }
    }
}
