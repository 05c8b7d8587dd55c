/*
 * Holds the catalog that GetStatus deserializes, and builds a LicenseManager for one uuid from it.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.AuthAPI
{
    // The update server's catalog of applications
    public class LicenseStatus
    {
        public JObject applications;
        public Dictionary<string, string> name_to_uuid;

        public LicenseManager FromUUID(string uuid)
        {
            // First throws when no name maps to the uuid.
            var name = name_to_uuid.First(pair => pair.Value == uuid).Key;
            return new LicenseManager(name, (JObject)applications[uuid]);
        }
    }
}
