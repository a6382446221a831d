/*
 * Declares the contract for reading and changing machine agents: lookups by key, id or host server
 * id, updates and lifecycle steps from startup to deletion, vault migration, volume-password
 * commands with the agent's confirmations, and reading agent events. Callers depend only on these
 * signatures, and the implementing class decides how each is carried out.
 */
using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.RSE;

namespace Dorrevio.Net.Managers.Agent
{
    public interface IAgentManager
    {
        MachineAgent GetMachineAgent(string agentKey);
        MachineAgent GetMachineAgent(int machineAgentId);
        /// <summary>
        /// The flags name which related details to read along with the agent; VaultSize, for one,
        /// is filled only where the vault is read.
        /// </summary>
        MachineAgent GetMachineAgent(string agentKey, bool includeVault, bool includeServer, bool includeSettings);
        MachineAgent GetMachineAgent(int machineAgentId, bool includeVault, bool includeServer, bool includeSettings);
        MachineAgent GetMachineAgentById(int machineAgentId);
        MachineAgent GetMachineAgentByServerId(string hostServerId);
        bool VerifyServerOwnershipByServerId(string ipAddresses, MachineAgent machineAgent);
        void SyncCloudServer(MachineAgent machineAgent);
        void UpdateAgentDetails(MachineAgent machineAgent, MachineAgent updatedMachineAgent);
        void UpdateMachineAgent(MachineAgent machineAgent);
        void StartupAgent(string agentKey);
        void ShutdownAgent(MachineAgent machineAgent);
        void UpdateActive(int machineAgentId, bool enable);
        void DeleteAgent(MachineAgent machineAgent);
        int GetAgentFlavor(string flavor);
        bool MigrateMachineVault(int sourceMachineAgentId, int destinationMachineAgentId);
        string EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword);
        string ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword);
        void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation);
        void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation);
        /// <summary>
        /// Both event reads take a LastEventId marker in the parameters, so a caller passes the
        /// greatest id it has seen to get only newer events.
        /// </summary>
        List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters rseRequestParameters);
        List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters rseRequestParameters);
    }
}
