using Brimeto.AuthAPI;
using System;
using System.Collections.Generic;
using TorleBex;

namespace Example
{
    // Usage: Example.exe BASEURL [UUID]; updates that application, or every installed one that is out of date
    public static class Program
    {
        public static void Main(string[] args)
        {
            LicenseManager.BaseURL = args[0];
            List<GenericUpdater.UpdateProcess> results = args.Length > 1
                ? new List<GenericUpdater.UpdateProcess> { GenericUpdater.UpdateOne(args[1]).Result }
                : GenericUpdater.Update().Result;
            foreach (var result in results)
            {
                Console.WriteLine($"{result.UUID} {result.UpdateResult} {result.UpdateException?.Message}".TrimEnd());
            }
        }
    }
}
