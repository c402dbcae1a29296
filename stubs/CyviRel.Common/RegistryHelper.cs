// Stand-in for CyviRel.Common's registry helpers, over Microsoft.Win32.Registry (Mono's registry emulation on Linux).
using Microsoft.Win32;

namespace CyviRel.Common
{
    public static class RegistryHelper
    {
        public static readonly RegistryKey HKEY_LOCAL_MACHINE = Registry.LocalMachine;

        public enum enumRegistryAccessFlags
        {
            regReadOnly
        }

        /// <summary>
        /// Reads a value under root\key; null when the key does not exist. A missing value gives a
        /// RegValue holding null.
        /// </summary>
        public static RegValue ReadRegValue(RegistryKey root, enumRegistryAccessFlags flags, string key, string valueName)
        {
            using (RegistryKey subKey = root.OpenSubKey(key, flags != enumRegistryAccessFlags.regReadOnly))
            {
                if (subKey == null)
                {
                    return null;
                }
                return new RegValue(subKey.GetValue(valueName));
            }
        }
    }

    public class RegValue
    {
        private readonly object value;

        public RegValue(object value)
        {
            this.value = value;
        }

        public object GetValue()
        {
            return this.value;
        }
    }
}
