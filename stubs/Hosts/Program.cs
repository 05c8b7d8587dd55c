// Stand-in for Excel and ZWCAD being installed for this user: creates the registry keys that they leave.
using Microsoft.Win32;

namespace Hosts
{
    public static class Program
    {
        public static void Main()
        {
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0").Close();
            Registry.CurrentUser.CreateSubKey(@"Software\ZWSOFT\ZWCAD\2024\en-US").Close();
        }
    }
}
