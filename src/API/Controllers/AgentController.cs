/*
 * Serves the v1.0/agent HTTP endpoints through which a machine agent authenticates, registers,
 * reports startup and shutdown, and reads its configuration and events, and through which callers
 * manage agents, volume encryption, logging levels, log uploads and folder browsing. Actions find
 * the target agent either by the agent key on the active login ticket or by a numeric id from the
 * route or form, look it up through the injected IAgentManager, and then delegate to manager
 * objects. ConfigurationManager, BackupManager, ActivityManager and key-scoped AgentManager
 * instances are created per call. Results are mapped to HTTP status codes. Every action except
 * AuthenticateAgent and Register carries RequiresValidLoginTicket.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using log4net;
using API.Controllers;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Kronos;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.ViewModels.RSE;
using Dorrevio.Net.ViewModels.Config;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Managers.Configuration;
using Dorrevio.Net.Managers.Kronos;
using Dorrevio.Net.Services.Attributes;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Services.Routing;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Managers.Activity;
using ObjectResult = api.Results.ObjectResult;
using AuthenticationManager = Dorrevio.Net.Managers.Authentication.AuthenticationManager;

namespace api.Controllers
{
    [Route("v1.0/agent")]
    [ApiController]
    public class AgentController : DorrevioControllerBase
    {
        /// <summary>
        /// Injected agent manager used for lookups by id, key or host server id, and for most agent
        /// state changes; it is distinct from the per-key AgentManager instances created inside
        /// some actions.
        /// </summary>
        private readonly IAgentManager _agentManager;
        /// <summary>
        /// Injected manager that receives the SYSTEM_CHANGE event posted by Shutdown.
        /// </summary>
        private readonly IKronosManager _kronosManager;
        /// <summary>
        /// Not used directly for checks here; it is passed into each ConfigurationManager and
        /// BackupManager that actions create.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;

        /// <summary>
        /// Dependency injection supplies the three managers; the constructor only stores them.
        /// </summary>
        public AgentController(IAgentManager agentManager, IKronosManager kronosManager, IAuthorizationManager authorizationManager)
        {
            _agentManager = agentManager;
            _kronosManager = kronosManager;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// A single static logger, named after the declaring type, is shared by all requests.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(
                    MethodInfo.GetCurrentMethod().DeclaringType);

        //
        // These endpoints are used by users with username/password or API key
        //

        /// <summary>
        /// This request gets sent after the agent sends a startup message to the API
        /// </summary>
        [HttpPost("auth")]
        public ActionResult AuthenticateAgent(AgentAuthViewModel agentAuthVM)
        {
            // ScopeLog is disposed at the end of the block, so the scope also closes on every
            // early return.
            using (new ScopeLog())
            {
                // Validates the bound body first; the header-derived model further down is
                // validated separately.
                if (this.ModelState.IsValid)
                {
                    string errorCode = String.Empty;
                    LoginTicketData loginTicketData = null;

                    // Authenticate can fail in two ways: it returns a ticket whose flags describe
                    // the failure, or it throws a DorrevioException.
                    try
                    {
                        loginTicketData = AuthenticationManager.Authenticate((AgentCredentials)agentAuthVM);
                    }
                    catch (DorrevioException ex)
                    {
                        // Only a message containing "403" sets errorCode. Any other
                        // DorrevioException leaves it empty. In both cases loginTicketData stays
                        // null because the assignment never completed. Exceptions of other types
                        // are not caught here.
                        if (ex.Message.Contains("403"))
                            errorCode = "403";
                    }

                    // The checks run in a fixed order and the first match wins: no ticket gives
                    // 403; a user missing from the database gives 401; a user in the database but
                    // not in the cloud identity gives 403 or 401 with the username appended; an
                    // unauthenticated ticket gives 403. Only after all of them pass is the agent
                    // looked up.
                    if (loginTicketData == null)
                    {
                        log.InfoFormat("E{0}: Couldn't auth agent user '{1}' (is their account closed?)", ERROR_CODE.AGENT_CREDENTIAL_AUTHENTICATION_FAILED, agentAuthVM.Username);
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.AUTHENTICATION_FAILED);
                    }

                    if (!loginTicketData.UserIsInDatabase)
                    {
                        log.InfoFormat("E{0}: Agent user '{1}' is not in DB sending 401 for agent shutdown", ERROR_CODE.AGENT_CREDENTIAL_LOCAL_NOT_FOUND, agentAuthVM.Username);
                        return StatusCode((int)HttpStatusCode.Unauthorized, APIErrors.AUTHENTICATION_FAILED);
                    }

                    if (loginTicketData.UserIsInDatabase && !loginTicketData.UserIsInCloud && errorCode == "403")
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.USER_NOT_IN_IDENTITY + "-" + agentAuthVM.Username);
                    }

                    // A local user without a cloud identity gets 401 rather than 403, and the
                    // username is appended after a hyphen so the error text names the account.
                    if (loginTicketData.UserIsInDatabase && !loginTicketData.UserIsInCloud)
                    {
                        return StatusCode((int)HttpStatusCode.Unauthorized, APIErrors.USER_NOT_IN_IDENTITY + "-" + agentAuthVM.Username);
                    }

                    if (loginTicketData.IsAuthenticated == false)
                    {
                        log.InfoFormat("E{0}: Could not get cloud auth info for agent user '{1}'", ERROR_CODE.AGENT_CREDENTIAL_LOCAL_NOT_FOUND, agentAuthVM.Username);
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.AUTHENTICATION_FAILED);
                    }


                    // The agent is resolved from the agent key on the authenticated ticket, not
                    // from anything in the request body, so the identity comes from the
                    // credentials that were just checked.
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(loginTicketData.AgentKey, false, false, false);

                    // verify ip address is registered for host server id
                    bool verified = _agentManager.VerifyServerOwnershipByServerId(agentAuthVM.IpAddresses, machineAgent);

                    // The request's IP addresses must match the server recorded for this agent.
                    // Otherwise the response is 401 with SERVER_OWNERSHIP_FAILED, and no agent
                    // details are updated.
                    if (!verified)
                    {
                        log.Info($"Can't authenticate agent {machineAgent.ID} (server ownership check failed)");
                        return StatusCode((int)HttpStatusCode.Unauthorized, APIErrors.SERVER_OWNERSHIP_FAILED);
                    }


                    // Machine details come from the X-MachineName, X-Architecture,
                    // X-OperatingSystem and X-OperatingSystemVersion request headers. The version
                    // comes from the body and the flavor from the stored agent. A missing header
                    // yields an empty value, which validation below can reject.
                    AgentAuthHeaderViewModel authHeaderViewModel = new AgentAuthHeaderViewModel
                    {
                        MachineName = Request.Headers["X-MachineName"],
                        Architecture = Request.Headers["X-Architecture"],
                        OS = Request.Headers["X-OperatingSystem"],
                        OSVersion = Request.Headers["X-OperatingSystemVersion"],
                        AgentVersion = agentAuthVM.AgentVersion,
                        AgentFlavor = machineAgent.Flavor
                    };

                    // TryValidateModel adds any errors to ModelState. Because ModelState was valid
                    // at entry, any error found by the check below comes from this header model.
                    TryValidateModel(authHeaderViewModel);

                    if (!this.ModelState.IsValid)
                    {
                        return Return400WithValidationMessages();
                    }


                    // Sync up the server name/status with NWA DB
                    if (!string.IsNullOrEmpty(machineAgent.HostServerId))
                    {
                        // The HostServerStatus test follows the sync call, so it reads whatever
                        // that call leaves on machineAgent. The comparison is upper-cased, so
                        // "deleted" and "Deleted" also disable the agent.
                        _agentManager.SyncCloudServer(machineAgent);

                        // Disable the agent, if the server was DELETED from Cloud side. 
                        if (machineAgent.HostServerStatus != null && machineAgent.HostServerStatus.ToUpperInvariant() == "DELETED")
                            machineAgent.IsDisabled = true;
                    }

                    // The header model is converted into a MachineAgent. Region comes from the
                    // body rather than the headers, so it is set on the converted object
                    // afterwards.
                    MachineAgent updatedMachineAgent = (MachineAgent)authHeaderViewModel;
                    updatedMachineAgent.Datacenter = agentAuthVM.Region;

                    // The stored agent, including an IsDisabled flag set just above, is passed
                    // with the new details, so a disable decided here reaches this update.
                    _agentManager.UpdateAgentDetails(
                        machineAgent,
                        updatedMachineAgent
                        );

                    // The ticket data is returned as a view model, which gives the agent its
                    // credentials for the ticket-protected endpoints.
                    return new ObjectResult((LoginTicketDataViewModel)loginTicketData);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        //
        // These endpoints are used by the agent with the logged-in agent api user credentials
        //

        /// <summary>
        /// Uses the shared login ticket's agent key to notify backend of startup.
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpPost("startup")]
        public ActionResult Startup()
        {
            using (new ScopeLog())
            {
                // The key is read from the caller's ticket, so an agent can only report startup
                // for itself. A null or empty key falls through to 403.
                string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                if (!string.IsNullOrEmpty(agentKey))
                {
                    _agentManager.StartupAgent(agentKey);
                    return StatusCode((int)HttpStatusCode.OK);
                }

                return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.FORBIDDEN);
            }
        }

        /// <summary>
        /// Sets the agent's isactive indicator in the database. Meant to be
        /// used to disable an agent to avoid spending money while still keeping 
        /// that agent's details in the database in disabled state
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpPost("enable")]
        public ActionResult Enable([FromForm] Dorrevio.Net.ViewModels.Agent.EnableViewModel viewModel)
        {
            using (new ScopeLog())
            {
                // Validation covers only the form. MachineAgentId is passed to UpdateActive
                // without a lookup here, and success returns 204 with no body.
                if (!this.ModelState.IsValid)
                {
                    return Return400WithValidationMessages();
                }

                _agentManager.UpdateActive(viewModel.MachineAgentId, viewModel.Enable);


                return StatusCode((int)HttpStatusCode.NoContent);
            }
        }

        /// <summary>
        /// Uses the shared login ticket's agent key to notify backend of shutdown.
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpPost("shutdown")]
        public ActionResult Shutdown()
        {
            using (new ScopeLog())
            {
                // One catch covers every step. A missing ticket, an agent that cannot be resolved,
                // a missing RequestGUID item or a value that does not parse as a Guid all end as a
                // debug log and a 401.
                try
                {
                    LoginTicketData loginTicketData = LoginTicketManager.GetActiveLoginTicket();

                    var agent = _agentManager.GetMachineAgent(loginTicketData.AgentKey);
                    // ShutdownAgent runs before the event is built. A failure while building or
                    // posting the event therefore still leaves the shutdown applied, while the
                    // response is 401.
                    _agentManager.ShutdownAgent(agent);

                    // The event ties the shutdown to the ticket's domain user, the agent and this
                    // web request's GUID, which is read from HttpContext.Items and must be in a
                    // Guid-parsable format.
                    KronosEvent ke = new KronosEvent()
                    {
                        DomainUsernameId = loginTicketData.UserDomainID,
                        EventType = KronosEventType.SYSTEM_CHANGE,
                        MachineAgentId = agent.ID,
                        WebRequestGuid = new Guid(HttpContext.Items["RequestGUID"].ToString())
                    };
                    _kronosManager.PostEvent(ke);
                }
                catch (Exception e)
                {
                    log.Debug($"Exception in /agent/shutdown: {e}", e);
                    return StatusCode((int)HttpStatusCode.Unauthorized);
                }

                return StatusCode((int)HttpStatusCode.OK);
            }
        }


        [RequiresValidLoginTicket()]
        [HttpGet("busy/{machineAgentId}")]
        public ActionResult Busy(int machineAgentId)
        {
            using (new ScopeLog())
            {
                // A zero or negative id skips the lookup and returns 400.
                if (machineAgentId > 0)
                {
                    bool busy = false;
                    var activityManager = new ActivityManager();
                    List<ActivityItem> data = activityManager.GetSystemActivity(machineAgentId);
                    // The agent counts as busy when at least one activity is in one of these five
                    // states and its parent is not deleted. For example, a Queued item whose
                    // parent is deleted plus an item in a state outside the list returns false.
                    // The state match uses exact, case-sensitive string equality.
                    string[] busyStates = { "Queued", "InProgress", "Preparing", "StartRequested", "StartScheduled" };
                    List<ActivityItem> dataItems = data.Where(item => busyStates.Contains(item.CurrentState) && !item.IsActivityParentDeleted).ToList();
                    if (dataItems.Count() > 0)
                    {
                        busy = true;
                    }
                    return new ObjectResult(busy);
                }
                return Return400WithValidationMessages();
            }
        }


        //
        // These endpoints are used by the agent with the logged-in agent api user credentials to respond to commands from manager's encryption dialog
        // 

        [RequiresValidLoginTicket()]
        [HttpPost("encrypt")]
        public ActionResult EnableVolumeEncryption([FromForm] Dorrevio.Net.ViewModels.CreateVolumePasswordViewModel createVolumePasswordViewModel)
        {
            using (new ScopeLog())
            {
                // Encryption can only be enabled on an agent that is not yet encrypted. An unknown
                // agent or an already encrypted one gets 400 BAD_REQUEST. ChangeVolumePassword
                // applies the opposite rule.
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(createVolumePasswordViewModel.MachineAgentId);
                    if (machineAgent != null)
                    {
                        if (!machineAgent.IsEncrypted)
                        {
                            // The view model is converted to CreateVolumePassword. The string that
                            // comes back is returned to the caller as is.
                            string cryptoResult = _agentManager.EnableVolumeEncryption(machineAgent, (CreateVolumePassword)createVolumePasswordViewModel);
                            return new ObjectResult(cryptoResult);
                        }
                        else
                        {
                            return StatusCode((int)HttpStatusCode.BadRequest, APIErrors.BAD_REQUEST);
                        }
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.BadRequest, APIErrors.BAD_REQUEST);
                    }
                }

                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPost("verifyvolumepassword")]
        public ActionResult VerifyVolumePassword([FromForm] Dorrevio.Net.ViewModels.VerifyVolumePasswordViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(viewModel.MachineAgentId);
                    // The agent's own key is the default. A non-zero BackupId replaces it with the
                    // key that owns that backup, so a password can be checked against another
                    // agent's vault configuration.
                    var agentKey = machineAgent?.AgentKey;
                    if (viewModel.BackupId != 0)
                    {
                        var bManager = new BackupManager(_authorizationManager);
                        agentKey = bManager.GetAgentKeyForBackup(viewModel.BackupId);
                    }

                    var cm = new ConfigurationManager(_authorizationManager);
                    // The configuration file is loaded only when a key was found. Its first volume
                    // supplies the Uri and FailoverUri used for verification.
                    var cf = agentKey != null ? cm.GetConfigurationFile(agentKey) : null;

                    if (machineAgent != null)
                    {
                        // Verification needs an online agent: Status must equal the Online enum
                        // name exactly. Any other status gives AGENT_OFFLINE, and an unknown agent
                        // gives a plain 400.
                        if (machineAgent.Status == AgentStatus.Online.ToString())
                        {
                            // The key-scoped manager uses the target machine's own key even when
                            // the configuration came from a backup's key.
                            AgentManager agentManager = new AgentManager(machineAgent.AgentKey);
                            string verifiedResult = agentManager.VerifyVolumePassword(viewModel.EncryptedPasswordHex, cf.Volumes[0].Uri, cf.Volumes[0].FailoverUri);
                            result = new ObjectResult(verifiedResult);
                        }
                        else
                        {
                            result = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                        }
                    }
                    else
                    {
                        result = Return400WithValidationMessages();
                    }

                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return result;
            }

        }

        [RequiresValidLoginTicket()]
        [HttpPost("encryption/volumepasswordchanged")]
        public ActionResult VolumePasswordChanged([FromForm] Dorrevio.Net.ViewModels.Agent.AgentConfirmationViewModel agentConfirmationViewModel)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    // The agent key comes from the ticket, so only the agent that changed the
                    // password can confirm it. An unknown key gets 403 with the BAD_REQUEST
                    // message.
                    string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(agentKey);
                    if (machineAgent != null)
                    {
                        _agentManager.VolumePasswordChanged(machineAgent, (AgentConfirmation)agentConfirmationViewModel);
                        return StatusCode((int)HttpStatusCode.OK);
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.BAD_REQUEST);
                    }
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPost("encryption/volumeencryptionenabled")]
        public ActionResult VolumeEncryptionEnabled([FromForm] Dorrevio.Net.ViewModels.Agent.AgentConfirmationViewModel agentConfirmationViewModel)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    // Same flow as VolumePasswordChanged, but the confirmation is recorded through
                    // VolumePasswordCreated.
                    string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(agentKey);
                    // Debug.Print is conditional on the DEBUG symbol, so release builds drop this
                    // line.
                    Debug.Print("Got VolumeEncryptionEnabled from:" + agentKey);
                    if (machineAgent != null)
                    {
                        _agentManager.VolumePasswordCreated(machineAgent, (AgentConfirmation)agentConfirmationViewModel);
                        return StatusCode((int)HttpStatusCode.OK);
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.BAD_REQUEST);
                    }

                }
                return Return400WithValidationMessages();
            }
        }

        //
        // These endpoints are used by the agent and service ticket to get and reply to server requests

        [RequiresValidLoginTicket()]
        [HttpGet("events")]
        [LogWebRequestAttribute()]
        public ActionResult GetAllEventsForUser([FromForm] RSERequestParametersViewModel rseRequestParametersViewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result;
                // Request parameters are bound from form fields even though this is a GET.
                if (this.ModelState.IsValid)
                {
                    List<Dorrevio.Net.RSE.RSEResponseEvent> events = _agentManager.GetAllEventsForUser((RSERequestParameters)rseRequestParametersViewModel);
                    // A null result becomes an empty list, so the caller always receives a JSON
                    // array.
                    if (events == null)
                    {
                        events = new List<Dorrevio.Net.RSE.RSEResponseEvent>();
                    }

                    result = new ObjectResult(events);
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the list of RSE events
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpGet("events/{machineAgentID}")]
        [LogWebRequestAttribute(false)]
        public ActionResult GetAgentEvents(int machineAgentID, [FromForm] RSERequestParametersViewModel rseRequestParametersViewModel)
        {

            using (new ScopeLog())
            {
                ActionResult result = null;
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(machineAgentID);
                    if (machineAgent != null)
                    {
                        // Events are copied into a fresh list so that a null result from GetEvents
                        // still yields an empty array.
                        List<Dorrevio.Net.RSE.RSEResponseEvent> events = new List<Dorrevio.Net.RSE.RSEResponseEvent>();

                        List<Dorrevio.Net.RSE.RSEResponseEvent> agentEvents = _agentManager.GetEvents(machineAgent.AgentKey, (RSERequestParameters)rseRequestParametersViewModel);
                        if (agentEvents != null)
                            events.AddRange(agentEvents);

                        // The newest id comes first. For example, ids 3, 7 and 5 are returned as
                        // 7, 5, 3.
                        result = new ObjectResult(events.OrderByDescending(e => e.id));

                    }
                    else
                    {
                        // An unknown agent id is reported as 400, not 404.
                        result = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return result;
            }
        }

        [RequiresValidLoginTicket()]
        [HttpGet("configuration/{agentId}")]
        public ActionResult GetConfigurationByAgentId(int agentId)
        {
            using (new ScopeLog())
            {
                // This uses GetMachineAgentById, not the GetMachineAgent(int) overload that the
                // other actions use. The two 403 texts tell a missing agent apart from one that
                // has no agent key.
                MachineAgent machineAgent = _agentManager.GetMachineAgentById(agentId);

                if (machineAgent != null)
                {
                    if (!string.IsNullOrEmpty(machineAgent.AgentKey))
                    {
                        return FetchConfiguration(machineAgent.AgentKey);
                    }

                    return StatusCode((int)HttpStatusCode.Forbidden, "Invalid Agent Id/Key");
                }

                return StatusCode((int)HttpStatusCode.Forbidden, "Invalid Agent Id");

            }
        }

        [RequiresValidLoginTicket()]
        [HttpGet("configuration")]
        public ActionResult GetConfiguration()
        {
            // The agent reads its own configuration through its ticket key. Unlike the other
            // actions, this one opens no ScopeLog.
            string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;

            if (!string.IsNullOrEmpty(agentKey))
            {
                return FetchConfiguration(agentKey);
            }
            else
            {
                return StatusCode((int)HttpStatusCode.Forbidden, "Invalid Agent Key");
            }
        }

        /// <summary>
        /// Returns all details of the agent
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpGet("{machineagentid}")]
        public ActionResult GetAgentDetails(int machineAgentId)
        {
            using (new ScopeLog())
            {
                // Route matching ignores case, so the "machineagentid" template value binds to
                // machineAgentId. Non-positive ids get 400 and unknown ids get 404.
                if (machineAgentId > 0)
                {
                    // All three boolean flags are true here, unlike the lookups that return
                    // smaller results elsewhere.
                    MachineAgent agent = _agentManager.GetMachineAgent(machineAgentId, true, true, true);
                    if (agent != null)
                    {
                        return new ObjectResult((Dorrevio.Net.ViewModels.Agent.MachineAgentDetailViewModel)agent);
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.NotFound, APIErrors.NOT_FOUND);
                    }
                }
                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPost("{machineAgentId}")]
        public ActionResult UpdateAgent(int machineAgentId, Dorrevio.Net.ViewModels.Agent.UpdateAgentViewModel agent)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(machineAgentId, true, false, false);
                    if (machineAgent != null)
                    {
                        // An empty BackupDatacenter leaves the storage location unchanged and
                        // skips straight to the service-net rules.
                        if (!string.IsNullOrEmpty(agent.BackupDatacenter))
                        {
                            try
                            {
                                // Enum.Parse is case-sensitive and also accepts numeric strings.
                                // An unknown or empty name throws ArgumentException and a number
                                // out of range throws OverflowException; both are caught below as
                                // "Invalid Datacenter".
                                StorageLocation newStorageLocation = (StorageLocation)Enum.Parse(typeof(StorageLocation), agent.BackupDatacenter);
                                // A new location is accepted only while the vault size string is
                                // exactly "0 KB". A non-empty vault with a different location is
                                // refused. A location equal to the current one changes nothing.
                                if (!newStorageLocation.Equals(machineAgent.StorageLocation) && machineAgent.VaultSize == "0 KB")
                                {
                                    var ticket = LoginTicketManager.GetActiveLoginTicket();
                                    var cloudUrls = ticket.CloudFilesStorageUrls;
                                    bool isUrlFound = false;
                                    // The requested location is allowed only if its enum name
                                    // equals, exactly and with case, the Region of one of the
                                    // cloud storage URLs on the caller's ticket.
                                    foreach (var url in cloudUrls)
                                    {
                                        if (newStorageLocation.ToString() == url.Region)
                                        {
                                            isUrlFound = true;
                                            break;
                                        }
                                    }

                                    if (isUrlFound)
                                    {
                                        machineAgent.StorageLocation = newStorageLocation;

                                        ConfigurationManager cm = new ConfigurationManager(_authorizationManager);
                                        // The vault is created for the new location, then the
                                        // agent is reloaded. Later steps work on the reloaded
                                        // copy, not on the object whose StorageLocation was set in
                                        // memory.
                                        cm.CreateVaultIfDoesntExist(machineAgent);

                                        //refresh machineagent
                                        machineAgent = _agentManager.GetMachineAgent(machineAgentId, false, false, false);
                                    }
                                    else
                                    {
                                        return Return400WithValidationMessages("Cannot change backup data center");
                                    }
                                }
                                else if (!newStorageLocation.Equals(machineAgent.StorageLocation) && machineAgent.VaultSize != "0 KB")
                                {
                                    return Return400WithValidationMessages("Changing backup center not allowed.");
                                }
                            }
                            catch (Exception ex) when (ex is ArgumentException || ex is OverflowException)
                            {
                                return Return400WithValidationMessages("Invalid Datacenter");
                            }
                        }
                        // The requested UseServiceNet value is applied first and then may be
                        // overridden. It is forced off when the storage location name differs,
                        // ignoring case, from the agent's Datacenter text, and forced off again
                        // for privileged users.
                        machineAgent.UseServiceNet = agent.UseServiceNet;

                        // ensure target data center equals server's data center
                        if (!machineAgent.StorageLocation.ToString().Equals(machineAgent.Datacenter, StringComparison.CurrentCultureIgnoreCase))
                        {
                            machineAgent.UseServiceNet = false;
                        }

                        // prevent privileged users from enabling use service net
                        if (LoginTicketManager.GetActiveLoginTicket().IsPrivilegedUser)
                            machineAgent.UseServiceNet = false;

                        // Every update resets UseFailoverUri to false, whatever its previous
                        // value.
                        machineAgent.UseFailoverUri = false;
                        _agentManager.UpdateMachineAgent(machineAgent);

                        // Notification follows the save, so the agent is told to reload only after
                        // the new settings are stored.
                        Dorrevio.Net.DataAccess.RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);

                        //refresh machineagent
                        var ma = _agentManager.GetMachineAgent(machineAgentId, true, false, false);
                        return new ObjectResult((Dorrevio.Net.ViewModels.Agent.MachineAgentDetailViewModel)ma);
                    }
                    else
                    {
                        return Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPost("delete")]
        public ActionResult DeleteAgent([FromForm] Dorrevio.Net.ViewModels.Agent.DeleteAgentViewModel vm)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    // A non-zero MachineId takes precedence and overwrites MachineAgentId, so
                    // either field can name the agent.
                    if (vm.MachineId != 0)
                    {
                        vm.MachineAgentId = vm.MachineId;
                    }

                    MachineAgent machineAgent = _agentManager.GetMachineAgent(vm.MachineAgentId, false, false, false);
                    if (machineAgent != null)
                    {
                        // The agent is deleted before the shutdown is issued. An unknown id
                        // returns 403, not 404.
                        _agentManager.DeleteAgent(machineAgent);
                        _agentManager.ShutdownAgent(machineAgent);

                        return StatusCode((int)HttpStatusCode.NoContent);
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.FORBIDDEN);
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        /// <summary>
        /// Registers a new Agent
        /// </summary>
        [HttpPost("register")]
        public ActionResult Register(RegisterAgentViewModel regAgentView)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {

                    // Registration needs no login ticket. Machine details come from the same X-
                    // headers as authentication, and the key, IP addresses and region come from
                    // the body.
                    var ma = new Dorrevio.Net.ViewModels.Agent.RegisteredAgentViewModel();
                    ma.MachineName = Request.Headers["X-MachineName"];
                    ma.Architecture = Request.Headers["X-Architecture"];
                    ma.OS = Request.Headers["X-OperatingSystem"];
                    ma.OSVersion = Request.Headers["X-OperatingSystemVersion"];

                    ma.RSAPublicKey = regAgentView.RSAPublicKey;
                    ma.IpAddresses = regAgentView.IpAddresses;
                    ma.Datacenter = regAgentView.Region;

                    // GetAgentFlavor signals an unknown flavor with -1. That check is made before
                    // the credential check, so a bad flavor is reported first.
                    ma.FlavorId = _agentManager.GetAgentFlavor(regAgentView.Flavor);

                    // The X-Auth-Token header is copied onto the view model before the check
                    // below, so a request may carry an auth token or a password, but not both.
                    regAgentView.AuthToken = Request.Headers["X-Auth-Token"];

                    if (ma.FlavorId == -1)
                    {
                        return Return400WithValidationMessages("Invalid Flavor");
                    }

                    if (!string.IsNullOrEmpty(regAgentView.AuthToken) && !string.IsNullOrEmpty(regAgentView.Password))
                    {
                        return Return400WithValidationMessages("Register with either APIKey or Authtoken, not both");
                    }

                    try
                    {
                        if (!String.IsNullOrEmpty(regAgentView.ServiceNetEnabled))
                        {
                            // Convert.ToBoolean accepts "true" or "false" in any case, with
                            // surrounding whitespace. Any other text throws FormatException, and
                            // the catch turns that into 400.
                            ma.UseServiceNet = Convert.ToBoolean(regAgentView.ServiceNetEnabled);
                        }

                        // Validator.ValidateObject throws ValidationException on the first failing
                        // attribute across all properties, which also ends in the 400 below.
                        Validator.ValidateObject(ma, new ValidationContext(ma), validateAllProperties: true);
                    }
                    catch (Exception)
                    {
                        return Return400WithValidationMessages();
                    }

                    MachineAgent machineAgent = (MachineAgent)ma;

                    // The router is built from the registration request and performs the actual
                    // registration; its result is returned unchanged.
                    var registrationRouter = new RegistrationRouter(regAgentView);
                    return registrationRouter.Register(regAgentView, machineAgent);


                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }


        [RequiresValidLoginTicket()]
        [HttpPut("logging")]
        public ActionResult SetLoggingLevel([FromForm] Dorrevio.Net.ViewModels.Config.AgentLoggingLevelViewModel alvm)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    // The lookup only confirms that the agent exists. The level that is saved
                    // comes entirely from the converted form model.
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(alvm.MachineAgentId);
                    if (machineAgent != null)
                    {
                        ConfigurationManager cm = new ConfigurationManager(_authorizationManager);
                        AgentLoggingLevel agentLoggingLevel = (AgentLoggingLevel)alvm;
                        cm.SetLoggingLevel(agentLoggingLevel);
                        // Runs after SetLoggingLevel so the agent is notified only once the new
                        // level is stored.
                        Dorrevio.Net.DataAccess.RSEDataAccess.NotifyConfigurationChanged(machineAgent.AgentKey);
                    }
                    else
                    {
                        return Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return StatusCode((int)HttpStatusCode.NoContent);
            }
        }

        [RequiresValidLoginTicket()]
        [HttpGet("logging/{machineAgentId}")]
        public ActionResult GetLoggingLevel(int machineAgentId)
        {
            using (new ScopeLog())
            {
                // ModelState here only reflects binding of the int route value.
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(machineAgentId);
                    if (machineAgent != null)
                    {
                        ConfigurationManager cm = new ConfigurationManager(_authorizationManager);
                        AgentLoggingLevel agentLoggingLevel = cm.GetLoggingLevel(machineAgent.AgentKey);
                        AgentLoggingLevel.LoggingLevel loggingLevel = agentLoggingLevel.TheLoggingLevel;
                        // The level is returned as its enum name string.
                        return new ObjectResult(loggingLevel.ToString());
                    }
                    else
                    {
                        return Return400WithValidationMessages();
                    }

                }
                else
                {
                    return Return400WithValidationMessages();
                }
            }
        }

        /// <summary>
        /// Posts a log request command to the Tasker service.  This will queue
        /// an event for the agent to upload logs to cloud files.
        /// </summary>
        /// <returns>The request id (filename) if success or error</returns>
        [RequiresValidLoginTicket()]
        [HttpPost("requestlog/{machineAgentId}")]
        public ActionResult RequestLog(int machineAgentId)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                MachineAgent agent = _agentManager.GetMachineAgent(machineAgentId);

                // Deleted agents are rejected like unknown ones. Status is compared against enum
                // names, so a status that is neither Online nor Offline gets a plain 400 without
                // the AGENT_OFFLINE message.
                if (agent == null || agent.IsDeleted)
                {
                    result = Return400WithValidationMessages();
                }
                else if (agent.Status == AgentStatus.Online.ToString())
                {
                    AgentManager dorrevioAgentManager = new AgentManager(agent.AgentKey);
                    // The request id returned here is the value a caller later passes to
                    // GetLogFile and LogUpload.
                    string requestId = dorrevioAgentManager.RequestLogs();
                    result = new ObjectResult(requestId);
                }
                else if (agent.Status == AgentStatus.Offline.ToString())
                {
                    result = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                }
                else
                {
                    result = Return400WithValidationMessages();
                }

                return result;
            }
        }

        /// <summary>
        /// Sets/updates the log upload process state
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpPost("logupload/{newState}")]
        public ActionResult LogUpload(string newState, Dorrevio.Net.ViewModels.Agent.LogUploadViewModel logUploadVM)
        {
            using (new ScopeLog())
            {
                // The default result is 204. Only an unrecognised state replaces it with 400.
                ActionResult result = StatusCode((int)HttpStatusCode.NoContent);

                // The agent is taken from the ticket, so the request id is updated under the
                // calling agent's own key.
                string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                AgentManager dorrevioAgentManager = new AgentManager(agentKey);
                string requestId = logUploadVM.RequestId;

                // Matching ignores case, so "Started" and "STARTED" both select Started. Any other
                // value, such as "paused", returns 400 without updating anything.
                switch (newState.ToLower())
                {
                    case "started":
                        dorrevioAgentManager.UpdateLogUploadState(requestId, AgentLogUploadState.Started);
                        break;

                    case "finished":
                        dorrevioAgentManager.UpdateLogUploadState(requestId, AgentLogUploadState.Finished);
                        break;

                    default:
                        result = Return400WithValidationMessages();
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns all details of the agent
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpGet]
        public ActionResult GetCurrentAgentDetails()
        {
            using (new ScopeLog())
            {
                // Returns the calling agent's details using its ticket key. A null or empty key
                // gives 403.
                string agentKey = LoginTicketManager.GetActiveLoginTicket().AgentKey;
                if (!string.IsNullOrEmpty(agentKey))
                {
                    MachineAgent agent = _agentManager.GetMachineAgent(agentKey);
                    return new ObjectResult((Dorrevio.Net.ViewModels.Agent.MachineAgentDetailViewModel)agent);
                }

                return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.FORBIDDEN);
            }
        }

        /// <summary>
        /// Retrieves a list of metadata (no content) for log files for this agent/account
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpGet("logfiles/{machineAgentId}/")]
        public ActionResult GetLogFilesList(int machineAgentId)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                if (this.ModelState.IsValid)
                {
                    MachineAgent agent = _agentManager.GetMachineAgent(machineAgentId);
                    if (agent != null)
                    {
                        AgentManager dorrevioAgentManager = new AgentManager(agent.AgentKey);
                        var logFiles = dorrevioAgentManager.GetLogFilesList();
                        // Each log file model is converted one by one to the metadata view model.
                        // No file content is included.
                        result = new ObjectResult(logFiles.Select(x => (Dorrevio.Net.ViewModels.Agent.LogFileViewModel)x).ToList());
                    }
                    else
                    {
                        result = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }

                return result;
            }
        }

        /// <summary>
        /// Gets download link based on supplied log filename
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpGet("logfiles/{machineAgentId}/{requestId}")]
        public ActionResult GetLogFile(int machineAgentId, string requestId)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                if (this.ModelState.IsValid)
                {
                    MachineAgent agent = _agentManager.GetMachineAgent(machineAgentId);
                    if (agent != null)
                    {
                        AgentManager dorrevioAgentManager = new AgentManager(agent.AgentKey);
                        // requestId is the request id from RequestLog, and the file is looked up
                        // under the agent's own key.
                        Dorrevio.Net.Models.LogFile logFile = dorrevioAgentManager.GetLogFile(requestId);
                        result = new ObjectResult((Dorrevio.Net.ViewModels.Agent.LogFileViewModel)logFile);
                    }
                    else
                    {
                        result = Return400WithValidationMessages();
                    }
                }
                else
                {
                    return Return400WithValidationMessages();
                }

                return result;
            }
        }

        /// <summary>
        /// Requests browse info for any folders
        /// </summary>
        [RequiresValidLoginTicket()]
        [HttpPost("browse")]
        public ActionResult Browse(Dorrevio.Net.ViewModels.BrowseFilesViewModel viewModel)
        {
            using (new ScopeLog())
            {
                ActionResult result = null;
                if (this.ModelState.IsValid)
                {
                    MachineAgent agent = _agentManager.GetMachineAgent(viewModel.EntityId);
                    if (agent != null)
                    {
                        // Browsing is refused only for Offline. Any other status is allowed,
                        // unlike VerifyVolumePassword, which requires Online.
                        if (agent.Status != AgentStatus.Offline.ToString())
                        {
                            AgentManager dorrevioAgentManager = new AgentManager(agent.AgentKey);
                            // The pattern is percent-decoded before use. For example,
                            // "C%3A%5CData" becomes "C:\Data". A null or empty pattern is sent as
                            // an empty string.
                            var pattern = string.IsNullOrEmpty(viewModel.Pattern) ? "" : Uri.UnescapeDataString(viewModel.Pattern);
                            string files = dorrevioAgentManager.BrowseFolder(pattern);
                            result = new ObjectResult(files);
                        }
                        else
                        {
                            result = Return400WithValidationMessages(APIErrors.AGENT_OFFLINE);
                        }
                    }
                    else
                    {
                        result = Return400WithValidationMessages();
                    }

                }
                else
                {
                    return Return400WithValidationMessages();
                }
                return result;
            }

        }

        [RequiresValidLoginTicket()]
        [HttpGet("server/{hostServerId}")]
        public ActionResult GetAgentDetailsByHostServerId(string hostServerId)
        {
            using (new ScopeLog())
            {
                // Route binding can leave the id null or empty; both return 400 before any lookup.
                if (String.IsNullOrEmpty(hostServerId))
                {
                    return Return400WithValidationMessages("Host Server Id is empty");
                }

                MachineAgent agent = _agentManager.GetMachineAgentByServerId(hostServerId);
                if (agent != null)
                {
                    return new ObjectResult((Dorrevio.Net.ViewModels.Agent.MachineAgentDetailViewModel)agent);
                }
                else
                {
                    return StatusCode((int)HttpStatusCode.NotFound, APIErrors.NOT_FOUND);
                }
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPut("migratevault")]
        public ActionResult MigrateVault(Dorrevio.Net.ViewModels.Agent.MigrateMachineAgentViewModel mmavm)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    MachineAgent sourceMachineAgent = _agentManager.GetMachineAgent(mmavm.SourceMachineAgentId);
                    MachineAgent destinationMachineAgent = _agentManager.GetMachineAgent(mmavm.DestinationMachineAgentId);

                    // The null-conditional comparison treats a missing agent as not encrypted. An
                    // unknown id therefore passes this check, and MigrateMachineVault decides the
                    // outcome.
                    if (sourceMachineAgent?.IsEncrypted == true || destinationMachineAgent?.IsEncrypted == true)
                    {
                        return Return400WithValidationMessages(APIErrors.ENCRYPTED_AGENT);
                    }

                    // A false result from the migration becomes 403 with the text "Forbidden".
                    if (_agentManager.MigrateMachineVault(mmavm.SourceMachineAgentId, mmavm.DestinationMachineAgentId))
                    {
                        return StatusCode((int)HttpStatusCode.OK);
                    }

                    return StatusCode((int)HttpStatusCode.Forbidden, "Forbidden");
                }

                return Return400WithValidationMessages();
            }
        }

        [RequiresValidLoginTicket()]
        [HttpPost("changeencryption")]
        public ActionResult ChangeVolumePassword(Dorrevio.Net.ViewModels.ChangeVolumePasswordViewModel changeVolumePasswordViewModel)
        {
            using (new ScopeLog())
            {
                if (this.ModelState.IsValid)
                {
                    MachineAgent machineAgent = _agentManager.GetMachineAgent(changeVolumePasswordViewModel.MachineAgentId);
                    if (machineAgent != null)
                    {
                        // A password can only be changed on an agent that is already encrypted. An
                        // unknown agent or an unencrypted one gets 403 with the BAD_REQUEST
                        // message.
                        if (machineAgent.IsEncrypted)
                        {
                            string cryptoResult = _agentManager.ChangeVolumePassword(machineAgent, (ChangeVolumePassword)changeVolumePasswordViewModel);
                            return new ObjectResult(cryptoResult);
                        }
                        else
                        {
                            return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.BAD_REQUEST);
                        }
                    }
                    else
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, APIErrors.BAD_REQUEST);
                    }
                }

                return Return400WithValidationMessages();
            }
        }

        private ActionResult FetchConfiguration(string agentKey)
        {
            using (new ScopeLog())
            {
                try
                {
                    ConfigurationManager manager = new ConfigurationManager(_authorizationManager);
                    // The ETag is computed from the same configuration object that is returned, so
                    // the header and the body describe the same state.
                    var result = manager.GetConfigurationFile(agentKey);
                    string eTag = manager.ComputeETag(result);

                    HttpContext.Response.Headers.Add("ETag", eTag);
                    return new ObjectResult(result);
                }
                catch (DorrevioException ex)
                {
                    // A DorrevioException whose code shows the agent's credentials were not found
                    // locally becomes 403. Any other DorrevioException becomes a 500 with no body,
                    // and other exception types are not caught here.
                    if (ex.ErrorCode == ERROR_CODE.AGENT_CREDENTIAL_LOCAL_NOT_FOUND)
                    {
                        return StatusCode((int)HttpStatusCode.Forbidden, "Forbidden");
                    }

                    return StatusCode((int)HttpStatusCode.InternalServerError);
                }
            }
        }

    }

}
