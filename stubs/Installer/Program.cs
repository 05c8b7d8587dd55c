// Stand-in for an application's installer: prints the arguments it was given and exits 0.
using System;

namespace Installer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine($"Installer {String.Join(" ", args)}");
            return 0;
        }
    }
}
