/*
 * Serves agent records through IAgentManager on top of AgentDataAccess, adding the vault size from
 * CloudFiles and the host server's name and status from CloudServers. Changes are saved with
 * UpdateMachineAgent. Commands travel through RSE: PostCommand appends an event under a fresh GUID
 * command id, and the agent's CommandResult event carrying that id is what PostCommandAndWait
 * polls for. The methods after the commands marker act on the agent whose key was given to the
 * constructor; the others take the agent or its id. Log uploads are tracked in LogUploads by
 * command id and read back from the agent's logs container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Utility;
using Stubs;

namespace Dorrevio.Net.Managers.Agent
{
    /// <summary>
    /// The agents' records (through IAgentManager) and, when made with an agent key, the commands
    /// to that agent through RSE.
    /// </summary>
    public class AgentManager : IAgentManager
    {
        /// <summary>
        /// Set only by the one-argument constructor. The parameterless constructor, which the DI
        /// registration in Startup ends up using, leaves it null, and the log and command methods
        /// below need an instance made with a key.
        /// </summary>
        private readonly string _agentKey;

        public AgentManager()
        {
        }

        public AgentManager(string agentKey)
        {
            _agentKey = agentKey;
        }

        /// <summary>
        /// A null key is looked up as the empty string; every lookup here goes through
        /// WithVaultSize.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey) => WithVaultSize(AgentDataAccess.GetMachineAgent(agentKey ?? ""));

        public MachineAgent GetMachineAgent(int machineAgentId) => WithVaultSize(AgentDataAccess.GetMachineAgent(machineAgentId));

        public MachineAgent GetMachineAgent(string agentKey, bool includeVault, bool includeServer, bool includeSettings) => GetMachineAgent(agentKey);

        public MachineAgent GetMachineAgent(int machineAgentId, bool includeVault, bool includeServer, bool includeSettings) => GetMachineAgent(machineAgentId);

        public MachineAgent GetMachineAgentById(int machineAgentId) => GetMachineAgent(machineAgentId);

        public MachineAgent GetMachineAgentByServerId(string hostServerId) => WithVaultSize(AgentDataAccess.GetMachineAgentByServerId(hostServerId));

        private static MachineAgent WithVaultSize(MachineAgent agent)
        {
            // Queries CloudFiles for the container size on each lookup and adds 1023 before
            // dividing by 1024, which rounds up when the sizes are whole numbers: 0 gives 0 KB,
            // 1024 gives 1 KB and 1025 gives 2 KB. A null agent passes through unchanged.
            if (agent != null)
                agent.VaultSize = $"{(CloudFiles.GetContainerSize(agent.StorageLocation.ToString(), agent.VaultName ?? "") + 1023) / 1024} KB";
            return agent;
        }

        /// <summary>True where the agent has no host server, or its server carries one of the addresses.</summary>
        public bool VerifyServerOwnershipByServerId(string ipAddresses, MachineAgent machineAgent)
        {
            // An agent without a host server is accepted without calling CloudServers.
            if (string.IsNullOrEmpty(machineAgent.HostServerId)) return true;
            CloudServer server = CloudServers.GetServer(machineAgent.HostServerId);
            return server != null && SplitAddresses(ipAddresses).Intersect(server.IpAddresses).Any();
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops blanks: " a, ,b" gives a and b, and null
        /// gives an empty array.
        /// </summary>
        public static string[] SplitAddresses(string ipAddresses) =>
            (ipAddresses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>Copies the host server's name and status from the cloud servers API.</summary>
        public void SyncCloudServer(MachineAgent machineAgent)
        {
            CloudServer server = CloudServers.GetServer(machineAgent.HostServerId);
            // An unknown server leaves the agent unchanged and unsaved.
            if (server == null) return;
            machineAgent.HostServerName = server.Name;
            machineAgent.HostServerStatus = server.Status;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        /// <summary>Stores what the agent reported of itself at login.</summary>
        public void UpdateAgentDetails(MachineAgent machineAgent, MachineAgent updatedMachineAgent)
        {
            // Only these six reported fields and LastSeen are taken; flags such as IsDeleted and
            // IsEncrypted keep the values already on machineAgent.
            machineAgent.MachineName = updatedMachineAgent.MachineName;
            machineAgent.Architecture = updatedMachineAgent.Architecture;
            machineAgent.OS = updatedMachineAgent.OS;
            machineAgent.OSVersion = updatedMachineAgent.OSVersion;
            machineAgent.AgentVersion = updatedMachineAgent.AgentVersion;
            machineAgent.Datacenter = updatedMachineAgent.Datacenter;
            machineAgent.LastSeen = DateTime.UtcNow;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        public void UpdateMachineAgent(MachineAgent machineAgent) => AgentDataAccess.UpdateMachineAgent(machineAgent);

        /// <summary>
        /// Loads the agent by key and marks it Online; ShutdownAgent instead takes an agent that is
        /// already loaded.
        /// </summary>
        public void StartupAgent(string agentKey) => SetStatus(AgentDataAccess.GetMachineAgent(agentKey), AgentStatus.Online);

        public void ShutdownAgent(MachineAgent machineAgent) => SetStatus(machineAgent, AgentStatus.Offline);

        private static void SetStatus(MachineAgent machineAgent, AgentStatus status)
        {
            // Status is stored as the enum's name, and LastSeen moves to the current UTC time.
            machineAgent.Status = status.ToString();
            machineAgent.LastSeen = DateTime.UtcNow;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        public void UpdateActive(int machineAgentId, bool enable)
        {
            MachineAgent machineAgent = AgentDataAccess.GetMachineAgent(machineAgentId);
            // An unknown id is ignored silently.
            if (machineAgent == null) return;
            machineAgent.IsDisabled = !enable;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        public void DeleteAgent(MachineAgent machineAgent)
        {
            // A soft delete: the row stays, GetMachineAgentByServerId skips it, and lookups by key
            // or id still return it.
            machineAgent.IsDeleted = true;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        /// <summary>The FlavorId of a flavor's name, -1 where there is no such flavor.</summary>
        public int GetAgentFlavor(string flavor) =>
            Enum.TryParse(flavor, true, out AgentFlavor agentFlavor) && Enum.IsDefined(agentFlavor) ? (int)agentFlavor : -1;

        /// <summary>
        /// Hands the source's vault to the destination, another agent of the same user; the source
        /// gets a new, empty vault. False where that can't be.
        /// </summary>
        public bool MigrateMachineVault(int sourceMachineAgentId, int destinationMachineAgentId)
        {
            MachineAgent source = AgentDataAccess.GetMachineAgent(sourceMachineAgentId);
            MachineAgent destination = AgentDataAccess.GetMachineAgent(destinationMachineAgentId);
            // Returns false where either agent is missing, both ids are the same, or the agents
            // belong to different users.
            if (source == null || destination == null || source.ID == destination.ID || source.UserDomainID != destination.UserDomainID)
                return false;

            // The destination takes over the vault name and region and is saved before the source
            // is touched.
            destination.VaultName = source.VaultName;
            destination.StorageLocation = source.StorageLocation;
            AgentDataAccess.UpdateMachineAgent(destination);
            // Clearing the name before CreateVaultIfDoesntExist keeps the source object from
            // pointing at the vault just handed over.
            source.VaultName = null;
            new ConfigurationManager(new AuthorizationManager()).CreateVaultIfDoesntExist(source);
            // Both agents get a ConfigurationChanged event on their RSE feed.
            RSEDataAccess.NotifyConfigurationChanged(source.AgentKey);
            RSEDataAccess.NotifyConfigurationChanged(destination.AgentKey);
            return true;
        }

        /// <summary>Sends the volume password to the agent; returns the command's id, which the agent's confirmation names.</summary>
        public string EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword) =>
            PostCommand(machineAgent.AgentKey, "EnableVolumeEncryption", new { createVolumePassword.EncryptedPasswordHex });

        /// <summary>
        /// Only the encrypted password hex is sent, under the command name ChangeVolumePassword.
        /// </summary>
        public string ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword) =>
            PostCommand(machineAgent.AgentKey, "ChangeVolumePassword", new { changeVolumePassword.EncryptedPasswordHex });

        /// <summary>
        /// Both confirmations only set IsEncrypted and save; the content of agentConfirmation is
        /// not read.
        /// </summary>
        public void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation) => MarkEncrypted(machineAgent);

        public void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation) => MarkEncrypted(machineAgent);

        private static void MarkEncrypted(MachineAgent machineAgent)
        {
            machineAgent.IsEncrypted = true;
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        /// <summary>The events of the active user's agents after the marker; null without a ticket.</summary>
        public List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters)
        {
            LoginTicketData ticket = LoginTicketManager.GetActiveLoginTicket();
            // The user comes from the ticket's UserDomainID, so the events span all of that user's
            // agents, each after the same marker.
            return ticket == null ? null : RSEDataAccess.GetEventsForUser(ticket.UserDomainID, rseRequestParameters.LastEventId);
        }

        public List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters rseRequestParameters) =>
            RSEDataAccess.GetEvents(agentKey, rseRequestParameters.LastEventId);

        //
        // Commands to the agent of _agentKey
        //

        private static string LogContainer(MachineAgent agent) => "logs-" + agent.AgentKey;

        /// <summary>Asks the agent to upload its logs; returns the request id, the name of the uploaded file.</summary>
        public string RequestLogs()
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(_agentKey);
            // The command id doubles as the request id; the agent is told the region from its
            // StorageLocation and the container logs- followed by its key.
            string requestId = PostCommand(_agentKey, "UploadLogs", new { Region = agent.StorageLocation.ToString(), Container = LogContainer(agent) });
            // Recorded under this agent's key, so later state reports from another key leave the
            // row unchanged.
            LogDataAccess.SetLogUploadState(requestId, _agentKey, AgentLogUploadState.Requested);
            return requestId;
        }

        /// <summary>
        /// The row count from SetLogUploadState is dropped, so a report under the wrong key fails
        /// without notice.
        /// </summary>
        public void UpdateLogUploadState(string requestId, AgentLogUploadState state) => LogDataAccess.SetLogUploadState(requestId, _agentKey, state);

        public List<LogFile> GetLogFilesList()
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(_agentKey);
            // Lists the agent's log container and maps each object's name, length and UTC write
            // time.
            return CloudFiles.ListObjects(agent.StorageLocation.ToString(), LogContainer(agent))
                .Select(f => new LogFile { Name = f.Name, Size = f.Length, LastModified = f.LastWriteTimeUtc }).ToList();
        }

        /// <summary>The uploaded file of that request with its link, else null.</summary>
        public LogFile GetLogFile(string requestId)
        {
            MachineAgent agent = AgentDataAccess.GetMachineAgent(_agentKey);
            // Matches by name prefix and takes the first hit in listing order.
            LogFile logFile = GetLogFilesList().FirstOrDefault(f => f.Name.StartsWith(requestId));
            if (logFile != null)
                logFile.Url = CloudFiles.GetObjectUrl(agent.StorageLocation.ToString(), LogContainer(agent), logFile.Name);
            return logFile;
        }

        /// <summary>The agent's list of the entries that match the pattern.</summary>
        public string BrowseFolder(string pattern) => PostCommandAndWait("BrowseFolder", new { Pattern = pattern });

        /// <summary>The agent's verdict on the password for the vault at those addresses.</summary>
        public string VerifyVolumePassword(string encryptedPasswordHex, string uri, string failoverUri) =>
            PostCommandAndWait("VerifyVolumePassword", new { EncryptedPasswordHex = encryptedPasswordHex, Uri = uri, FailoverUri = failoverUri });

        private static string PostCommand(string agentKey, string command, object data)
        {
            // Each command gets a fresh GUID; the payload is serialized to JSON and posted as an
            // RSE event named after the command.
            string commandId = Guid.NewGuid().ToString();
            RSEDataAccess.PostEvent(agentKey, command, commandId, JsonConvert.SerializeObject(data));
            return commandId;
        }

        private string PostCommandAndWait(string command, object data)
        {
            string commandId = PostCommand(_agentKey, command, data);
            // int.Parse throws where the AgentAnswerWaitSeconds setting is not a whole number.
            int waitSeconds = int.Parse(YamlConfManager.GetScalarValue("appSetting", "AgentAnswerWaitSeconds"));
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 200 ms while the elapsed time is under the limit; with 10 seconds that
            // is about 50 queries, and the calling thread is blocked throughout.
            while (waited.Elapsed.TotalSeconds < waitSeconds)
            {
                RSEResponseEvent answer = RSEDataAccess.GetCommandResult(commandId);
                if (answer != null) return answer.Data;
                Thread.Sleep(200);
            }
            // When no answer arrives in time, a DorrevioException with the internal-error code is
            // raised.
            throw new DorrevioException(ERROR_CODE.DORREVIO_INTERNALERROR, $"The agent did not answer {command} within {waitSeconds} seconds");
        }
    }
}
