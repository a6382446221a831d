// Stand-in for the cloud servers (host-server) API: servers come from the data file that the
// setting appSetting/CloudServersFile names (stubs/cloud-servers.json).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Dorrevio.Net.Utility;

namespace Stubs
{
    public class CloudServer
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>ACTIVE, DELETED, ...</summary>
        public string Status { get; set; }
        public List<string> IpAddresses { get; set; }
        /// <summary>The DomainID of the owning user.</summary>
        public string Owner { get; set; }
    }

    public static class CloudServers
    {
        private static List<CloudServer> Servers =>
            JsonConvert.DeserializeObject<List<CloudServer>>(File.ReadAllText(YamlConfManager.GetScalarValue("appSetting", "CloudServersFile")));

        public static CloudServer GetServer(string id) => Servers.FirstOrDefault(s => s.Id == id);

        /// <summary>The owner's server that carries one of the addresses, or null.</summary>
        public static CloudServer FindServer(string owner, IEnumerable<string> ipAddresses) =>
            Servers.FirstOrDefault(s => s.Owner == owner && s.IpAddresses.Intersect(ipAddresses).Any());
    }
}
