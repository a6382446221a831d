/*
 * Turns agent credentials into a login ticket by checking them at identity, then finding the
 * database user and the agent whose key was given. Each outcome is written into the ticket's
 * flags, so a caller can tell an unknown user from a missing or foreign agent. Only a fully
 * matched ticket is stored. Token checks go through identity and map back to the database user.
 */
using System.Linq;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Stubs;

namespace Dorrevio.Net.Managers.Authentication
{
    public static class AuthenticationManager
    {
        /// <summary>
        /// Asks identity about the credentials and fills a ticket; an authenticated one is stored
        /// under a new token. Throws with "403" in the message where identity refuses them.
        /// </summary>
        public static LoginTicketData Authenticate(AgentCredentials credentials)
        {
            IdentityUser identityUser = Identity.FindUser(credentials.Username);
            // An unknown username is not an error here: it falls through with identityUser null
            // and ends in an unauthenticated ticket.
            if (identityUser != null && !Identity.CheckCredentials(identityUser, credentials.ApiKey, credentials.Password))
                throw new DorrevioException(ERROR_CODE.AGENT_CREDENTIAL_AUTHENTICATION_FAILED, $"403: identity refused the credentials of '{credentials.Username}'");

            User user = AgentDataAccess.GetUser(identityUser?.DomainID, credentials.Username);
            MachineAgent agent = user == null ? null : AgentDataAccess.GetMachineAgent(credentials.AgentKey ?? "");
            // The agent counts only if it is not deleted and belongs to this user's DomainID;
            // otherwise AgentKey stays null and the ticket is not authenticated.
            bool agentOfUser = agent != null && !agent.IsDeleted && agent.UserDomainID == user.DomainID;

            var ticket = new LoginTicketData
            {
                Username = credentials.Username,
                UserDomainID = user?.DomainID ?? identityUser?.DomainID,
                AgentKey = agentOfUser ? agent.AgentKey : null,
                UserIsInCloud = identityUser != null,
                UserIsInDatabase = user != null,
                IsAuthenticated = identityUser != null && agentOfUser,
                IsPrivilegedUser = identityUser?.IsPrivileged ?? false
            };
            if (identityUser != null)
                ticket.CloudFilesStorageUrls = identityUser.Regions.Select(r => new CloudFilesStorageUrl { Region = r, Url = Identity.GetStorageUrl(r) }).ToList();

            // Unauthenticated tickets come back unstored, carrying only the flags.
            return ticket.IsAuthenticated ? LoginTicketManager.CreateLoginTicket(ticket) : ticket;
        }

        /// <summary>The database user whose identity token this is, else null.</summary>
        public static User AuthenticateToken(string token)
        {
            IdentityUser identityUser = Identity.ValidateToken(token);
            return identityUser == null ? null : AgentDataAccess.GetUser(identityUser.DomainID, null);
        }
    }
}
