/*
 * Shapes for an agent's login: the credentials and agent key in the body, the machine's
 * description of itself from headers, and the issued ticket returned as a token with its expiry.
 * Each is converted to or from its model through CopyTo.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.Authentication
{
    public class AgentAuthViewModel
    {
        [Required]
        public string Username { get; set; }
        /// <summary>
        /// ApiKey and Password carry no annotation, so model validation lets a body through with
        /// either, both or neither.
        /// </summary>
        public string ApiKey { get; set; }
        public string Password { get; set; }
        [Required]
        public string AgentKey { get; set; }
        public string AgentVersion { get; set; }
        /// <summary>Comma-separated.</summary>
        public string IpAddresses { get; set; }
        public string Region { get; set; }

        public static explicit operator AgentCredentials(AgentAuthViewModel viewModel) => viewModel.CopyTo<AgentCredentials>();
    }

    /// <summary>What the agent reports of itself in its headers at login.</summary>
    public class AgentAuthHeaderViewModel
    {
        [Required]
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public string AgentFlavor { get; set; }

        public static explicit operator MachineAgent(AgentAuthHeaderViewModel viewModel) => viewModel.CopyTo<MachineAgent>();
    }

    public class LoginTicketDataViewModel
    {
        public string Token { get; set; }
        public DateTime Expires { get; set; }

        public static explicit operator LoginTicketDataViewModel(LoginTicketData ticket) => ticket.CopyTo<LoginTicketDataViewModel>();
    }
}
