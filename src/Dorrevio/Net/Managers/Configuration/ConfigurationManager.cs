/*
 * Builds the configuration an agent reads, gated on the active user owning the agent, and hashes
 * it into an ETag. It also creates the agent's vault container and reads or writes the agent's
 * logging level, saving changes through AgentDataAccess.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Utility;
using Stubs;

namespace Dorrevio.Net.Managers.Configuration
{
    public class ConfigurationManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public ConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>The configuration of an agent that the active user owns.</summary>
        public ConfigurationFile GetConfigurationFile(string agentKey)
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(agentKey ?? "");
            // UserOwnsAgent is false for a null agent, so an unknown key and another user's key
            // throw the same error.
            if (!_authorizationManager.UserOwnsAgent(agent))
                throw new DorrevioException(ERROR_CODE.AGENT_CREDENTIAL_LOCAL_NOT_FOUND, "No agent of this user has that key");

            // The enum name is the region, as ORD gives "ORD"; it picks both the storage URL and
            // the volume's Region.
            string region = agent.StorageLocation.ToString();
            // The stand-in's storage has one network, so the failover address is the same vault.
            string vaultUri = $"{Identity.GetStorageUrl(region)}/{agent.VaultName}";
            return new ConfigurationFile
            {
                MachineAgentId = agent.ID,
                MachineName = agent.MachineName,
                IsDisabled = agent.IsDisabled,
                IsEncrypted = agent.IsEncrypted,
                UseServiceNet = agent.UseServiceNet,
                LoggingLevel = agent.LoggingLevel,
                Volumes = new List<ConfigurationVolume>
                {
                    new ConfigurationVolume { Name = agent.VaultName, Region = region, Uri = vaultUri, FailoverUri = vaultUri }
                }
            };
        }

        public string ComputeETag(ConfigurationFile configurationFile)
        {
            // The hash covers the JSON of every property, so any change to the configuration gives
            // a new tag, and equal configurations give equal tags.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(configurationFile)));
            // Wrapped in double quotes as an HTTP entity tag around 64 uppercase hex characters.
            return "\"" + Convert.ToHexString(hash) + "\"";
        }

        /// <summary>Makes the agent's vault container in its storage location and stores both.</summary>
        public void CreateVaultIfDoesntExist(MachineAgent agent)
        {
            // An existing name is kept, so a second call reuses the vault; a new name is "vault-"
            // followed by 32 hex digits.
            agent.VaultName = agent.VaultName ?? "vault-" + Guid.NewGuid().ToString("N");
            CloudFiles.CreateContainer(agent.StorageLocation.ToString(), agent.VaultName);
            AgentDataAccess.UpdateMachineAgent(agent);
        }

        public void SetLoggingLevel(AgentLoggingLevel agentLoggingLevel)
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(agentLoggingLevel.MachineAgentId);
            // Stored by enum name, as Debug gives "Debug", which GetLoggingLevel parses back.
            agent.LoggingLevel = agentLoggingLevel.TheLoggingLevel.ToString();
            AgentDataAccess.UpdateMachineAgent(agent);
        }

        public AgentLoggingLevel GetLoggingLevel(string agentKey)
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(agentKey);
            return new AgentLoggingLevel
            {
                MachineAgentId = agent.ID,
                TheLoggingLevel = Enum.Parse<AgentLoggingLevel.LoggingLevel>(agent.LoggingLevel)
            };
        }
    }
}
