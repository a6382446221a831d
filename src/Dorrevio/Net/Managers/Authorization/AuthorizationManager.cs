/*
 * Decides agent ownership by comparing the agent's UserDomainID with that of the active login
 * ticket.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers.Authorization
{
    public interface IAuthorizationManager
    {
        bool UserOwnsAgent(MachineAgent agent);
    }

    public class AuthorizationManager : IAuthorizationManager
    {
        /// <summary>True where the active ticket's user owns the agent.</summary>
        public bool UserOwnsAgent(MachineAgent agent)
        {
            LoginTicketData ticket = LoginTicketManager.GetActiveLoginTicket();
            // A null agent or no active ticket gives false, so a missing agent reads as not owned.
            return agent != null && ticket != null && agent.UserDomainID == ticket.UserDomainID;
        }
    }
}
