using System;

namespace Dorrevio.Net.Models
{
    public enum AgentStatus
    {
        Offline,
        Online
    }

    /// <summary>The regions that hold vaults.</summary>
    public enum StorageLocation
    {
        DFW,
        ORD,
        IAD,
        LON,
        HKG,
        SYD
    }

    /// <summary>The kinds of agent that register; the value is the FlavorId.</summary>
    public enum AgentFlavor
    {
        Standard = 1,
        Managed = 2
    }

    public class MachineAgent
    {
        public int ID { get; set; }
        public string AgentKey { get; set; }
        public string UserDomainID { get; set; }
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public int FlavorId { get; set; }
        public string Flavor => ((AgentFlavor)FlavorId).ToString();
        public string RSAPublicKey { get; set; }
        public string IpAddresses { get; set; }
        /// <summary>The region of the agent's server.</summary>
        public string Datacenter { get; set; }
        /// <summary>The region of the agent's vault.</summary>
        public StorageLocation StorageLocation { get; set; }
        public string VaultName { get; set; }
        /// <summary>Filled where the agent is read with its vault, as "12 KB".</summary>
        public string VaultSize { get; set; }
        public string HostServerId { get; set; }
        public string HostServerName { get; set; }
        public string HostServerStatus { get; set; }
        public string Status { get; set; } = AgentStatus.Offline.ToString();
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEncrypted { get; set; }
        public bool UseServiceNet { get; set; }
        public bool UseFailoverUri { get; set; }
        public string LoggingLevel { get; set; } = "Info";
        public DateTime? LastSeen { get; set; }
    }
}
