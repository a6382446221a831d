/*
 * Sets one agent's logging level; the operator copies the id and the level into an
 * AgentLoggingLevel.
 */
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.ViewModels.Config
{
    public class AgentLoggingLevelViewModel
    {
        [Range(1, int.MaxValue)]
        public int MachineAgentId { get; set; }
        /// <summary>
        /// Nullable so that Required rejects a missing level; .Value below throws on null, so
        /// conversion needs validation to have passed first.
        /// </summary>
        [Required]
        public AgentLoggingLevel.LoggingLevel? LoggingLevel { get; set; }

        public static explicit operator AgentLoggingLevel(AgentLoggingLevelViewModel viewModel) =>
            new AgentLoggingLevel { MachineAgentId = viewModel.MachineAgentId, TheLoggingLevel = viewModel.LoggingLevel.Value };
    }
}
