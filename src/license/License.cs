using Microsoft.Win32;

namespace license
{
    /// <summary>
    /// Reads the licence values stored under the product's registry key.
    /// </summary>
    public class License
    {
        const string RegistryPath = @"Software\PlayOnce";

        /// <summary>
        /// Returns the named value as text, or "" when the key or the value is absent.
        /// </summary>
        public static string ReadRegeditKey(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }
    }
}
