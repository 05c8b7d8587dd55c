using Microsoft.Win32;

namespace Brimeto.Utils
{
    public static class RegistryHelper
    {
        // path: a key under HKEY_CURRENT_USER written with '/'; without create, null when it is missing
        public static RegistryKey GetRegistryKey(string path, bool create = false)
        {
            var name = path.Replace('/', '\\');
            return create ? Registry.CurrentUser.CreateSubKey(name) : Registry.CurrentUser.OpenSubKey(name);
        }
    }
}
