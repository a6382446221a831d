/*
 * Request and response shapes for the agent endpoints. Inputs carry data-annotation rules that
 * model validation checks before a handler sees them. Outputs and domain models are converted
 * through explicit operators built on CopyTo, and the detail view then replaces StorageLocation
 * with its text form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Agent
{
    public class EnableViewModel
    {
        /// <summary>
        /// Range from 1 rejects negatives and 0, so a request that leaves the field out, and so
        /// binds the int default 0, fails validation.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int MachineAgentId { get; set; }
        public bool Enable { get; set; }
    }

    public class AgentConfirmationViewModel
    {
        public string RequestId { get; set; }

        public static explicit operator AgentConfirmation(AgentConfirmationViewModel viewModel) => viewModel.CopyTo<AgentConfirmation>();
    }

    public class MachineAgentDetailViewModel
    {
        public int ID { get; set; }
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public string Flavor { get; set; }
        public string Datacenter { get; set; }
        public string StorageLocation { get; set; }
        /// <summary>
        /// Sent as text with a unit; the tests expect "0 KB" for an empty vault and "3 KB" once the
        /// vault holds 3000 bytes.
        /// </summary>
        public string VaultSize { get; set; }
        public string HostServerId { get; set; }
        public string HostServerName { get; set; }
        public string HostServerStatus { get; set; }
        public string Status { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEncrypted { get; set; }
        public bool UseServiceNet { get; set; }
        public DateTime? LastSeen { get; set; }

        public static explicit operator MachineAgentDetailViewModel(MachineAgent agent)
        {
            MachineAgentDetailViewModel viewModel = agent.CopyTo<MachineAgentDetailViewModel>();
            // StorageLocation is written as the ToString text of the agent's value, such as "ORD"
            // in the tests. The null check returns a null CopyTo result as it is, rather than
            // failing on the assignment.
            if (viewModel != null) viewModel.StorageLocation = agent.StorageLocation.ToString();
            return viewModel;
        }
    }

    public class UpdateAgentViewModel
    {
        /// <summary>The new storage location of the vault, or empty to keep it.</summary>
        public string BackupDatacenter { get; set; }
        public bool UseServiceNet { get; set; }
    }

    public class DeleteAgentViewModel
    {
        /// <summary>
        /// Carries no Range, unlike EnableViewModel, so either this field or MachineId may be left
        /// at 0; the tests delete an agent by sending MachineId alone.
        /// </summary>
        public int MachineAgentId { get; set; }
        /// <summary>Stands for MachineAgentId where set.</summary>
        public int MachineId { get; set; }
    }

    public class RegisteredAgentViewModel
    {
        /// <summary>
        /// Required rejects a null, empty or whitespace-only MachineName; the other fields have no
        /// rules.
        /// </summary>
        [Required]
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string RSAPublicKey { get; set; }
        public string IpAddresses { get; set; }
        public string Datacenter { get; set; }
        public int FlavorId { get; set; }
        public bool UseServiceNet { get; set; }

        public static explicit operator MachineAgent(RegisteredAgentViewModel viewModel) => viewModel.CopyTo<MachineAgent>();
    }

    public class LogUploadViewModel
    {
        [Required]
        public string RequestId { get; set; }
    }

    public class LogFileViewModel
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string Url { get; set; }

        public static explicit operator LogFileViewModel(LogFile logFile) => logFile.CopyTo<LogFileViewModel>();
    }

    public class MigrateMachineAgentViewModel
    {
        /// <summary>
        /// Both ids only need to be at least 1 here. An id with no agent behind it, such as 999999
        /// in the tests, passes this check and is refused later with 403.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int SourceMachineAgentId { get; set; }
        [Range(1, int.MaxValue)]
        public int DestinationMachineAgentId { get; set; }
    }
}
