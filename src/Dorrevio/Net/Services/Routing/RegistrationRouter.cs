/*
 * Registers an agent. The caller is checked at identity by token or by credentials, and a database
 * user is added on first registration. The agent is stored with a new key, the chosen region and
 * any matching cloud server, and then its vault is created. The reply carries the new agent id and
 * key.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using API.Results;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Models;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.ViewModels;
using Stubs;
using ObjectResult = api.Results.ObjectResult;

namespace Dorrevio.Net.Services.Routing
{
    /// <summary>Registers a new agent in the region that the registration names.</summary>
    public class RegistrationRouter
    {
        private readonly StorageLocation _storageLocation;

        public RegistrationRouter(RegisterAgentViewModel registerAgentViewModel)
        {
            // Case is ignored, so "ord" gives ORD; an unknown region throws here, in the
            // constructor.
            _storageLocation = Enum.Parse<StorageLocation>(registerAgentViewModel.Region, true);
        }

        public ActionResult Register(RegisterAgentViewModel registerAgentViewModel, MachineAgent machineAgent)
        {
            // The identity token, else the user's API key or password.
            bool byToken = !string.IsNullOrEmpty(registerAgentViewModel.AuthToken);
            IdentityUser identityUser = byToken ? Identity.ValidateToken(registerAgentViewModel.AuthToken) : Identity.FindUser(registerAgentViewModel.Username);
            // A valid token is enough; credentials are checked only on the username path.
            if (identityUser == null || (!byToken && !Identity.CheckCredentials(identityUser, registerAgentViewModel.ApiKey, registerAgentViewModel.Password)))
                return new HttpStatusCodeWithBodyResult(401, APIErrors.AUTHENTICATION_FAILED);

            if (AgentDataAccess.GetUser(identityUser.DomainID, null) == null)
                AgentDataAccess.InsertUser(new User { DomainID = identityUser.DomainID, Username = identityUser.Username });

            machineAgent.UserDomainID = identityUser.DomainID;
            machineAgent.AgentKey = Guid.NewGuid().ToString();
            machineAgent.StorageLocation = _storageLocation;
            // Null where no server of this user matches the agent's addresses.
            machineAgent.HostServerId = CloudServers.FindServer(identityUser.DomainID, AgentManager.SplitAddresses(machineAgent.IpAddresses))?.Id;
            // The insert comes before vault creation so that the row and its ID exist when the
            // vault name is saved.
            machineAgent.ID = AgentDataAccess.InsertMachineAgent(machineAgent);
            new ConfigurationManager(new AuthorizationManager()).CreateVaultIfDoesntExist(machineAgent);

            return new ObjectResult(new { MachineAgentId = machineAgent.ID, machineAgent.AgentKey });
        }
    }
}
