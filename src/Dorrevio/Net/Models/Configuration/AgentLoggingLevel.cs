/*
 * Models sent to agents: a logging level for one agent, and the configuration file with its vault
 * volumes.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Configuration
{
    public class AgentLoggingLevel
    {
        /// <summary>
        /// Kept in MachineAgent.LoggingLevel by name, so stored names must match what Enum.Parse
        /// reads back, case included.
        /// </summary>
        public enum LoggingLevel
        {
            Error,
            Warn,
            Info,
            Debug
        }

        public int MachineAgentId { get; set; }
        public LoggingLevel TheLoggingLevel { get; set; }
    }

    /// <summary>What an agent reads to know how to run.</summary>
    public class ConfigurationFile
    {
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsEncrypted { get; set; }
        public bool UseServiceNet { get; set; }
        public string LoggingLevel { get; set; }
        public List<ConfigurationVolume> Volumes { get; set; }
    }

    public class ConfigurationVolume
    {
        public string Name { get; set; }
        public string Region { get; set; }
        public string Uri { get; set; }
        /// <summary>
        /// ConfigurationManager sets this to the same address as Uri.
        /// </summary>
        public string FailoverUri { get; set; }
    }
}
