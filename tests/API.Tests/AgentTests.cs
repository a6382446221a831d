/*
 * Integration tests of the agent endpoints through ApiFixture. They register agents, log them in,
 * drive them through their calls, and check both the HTTP answers and the database rows behind
 * them. The expected servers, owners and regions come from the identity and cloud-servers data
 * files, and vault contents come from the cloudfiles folder under the fixture's folder. Tests
 * share one fixture, so earlier rows remain; each test registers its own agents.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static API.Tests.ApiFixture;

namespace API.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, with a single shared ApiFixture
    /// passed in through the constructor below.
    /// </summary>
    [Collection("api")]
    public class AgentTests
    {
        private readonly ApiFixture _api;

        public AgentTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Sends a GET for the agent's details and parses the body as JSON without checking the
        /// status, so a failed call shows up as a parse error or a missing field.
        /// </summary>
        private async Task<JObject> Details(int id, string token) =>
            JObject.Parse(await (await _api.Send(HttpMethod.Get, $"v1.0/agent/{id}", token)).Content.ReadAsStringAsync());

        [Fact]
        public async Task Register_StoresAgentWithServerAndVault_ThenLoginStartupShutdown()
        {
            var (id, key) = await _api.Register("10.0.0.5");
            Assert.Equal("srv-alice-1", _api.Sql<string>("SELECT HostServerId FROM MachineAgents WHERE ID = @id", new { id }));

            string token = (string)JObject.Parse(await Body(await _api.Auth(key)))["Token"];
            JObject agent = await Details(id, token);
            // A freshly registered agent reports Offline, the host server's name, an empty vault
            // of "0 KB" and the version "2.0".
            Assert.Equal("Offline", (string)agent["Status"]);
            Assert.Equal("alice-web", (string)agent["HostServerName"]);
            Assert.Equal("0 KB", (string)agent["VaultSize"]);
            Assert.Equal("2.0", (string)agent["AgentVersion"]);

            // Startup makes the agent Online and shutdown makes it Offline again; the agent can
            // also be found by its host server id.
            await _api.Send(HttpMethod.Post, "v1.0/agent/startup", token);
            Assert.Equal("Online", (string)JObject.Parse(await Body(await _api.Send(HttpMethod.Get, "v1.0/agent", token)))["Status"]);
            Assert.Equal(id, (int)JObject.Parse(await Body(await _api.Send(HttpMethod.Get, "v1.0/agent/server/srv-alice-1", token)))["ID"]);

            Assert.Equal(HttpStatusCode.OK, (await _api.Send(HttpMethod.Post, "v1.0/agent/shutdown", token)).StatusCode);
            Assert.Equal("Offline", (string)(await Details(id, token))["Status"]);
            // Exactly one SYSTEM_CHANGE Kronos event is expected for this agent and the user
            // '100001' after the whole cycle.
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM KronosEvents WHERE MachineAgentId = @id AND DomainUsernameId = '100001' AND EventType = 'SYSTEM_CHANGE'", new { id }));
        }

        [Fact]
        public async Task Register_Refusals()
        {
            var machine = new Dictionary<string, string> { ["X-MachineName"] = "m" };
            // Flavor must be a known name; "Deluxe" is refused with the message in a JSON body.
            var badFlavor = await _api.Send(HttpMethod.Post, "v1.0/agent/register", json: new { Username = "alice", ApiKey = "alice-api-key", RSAPublicKey = "k", Region = "DFW", Flavor = "Deluxe" }, headers: machine);
            Assert.Equal("{\"Message\":\"Invalid Flavor\"}", await Body(badFlavor));

            // The token header together with a password in the body is answered with 400.
            machine["X-Auth-Token"] = "alice-identity-token";
            var both = await _api.Send(HttpMethod.Post, "v1.0/agent/register", json: new { Password = "alice-password", RSAPublicKey = "k", Region = "DFW", Flavor = "Standard" }, headers: machine);
            Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);

            var refused = await _api.Send(HttpMethod.Post, "v1.0/agent/register", json: new { Username = "alice", ApiKey = "wrong", RSAPublicKey = "k", Region = "DFW", Flavor = "Standard" }, headers: new Dictionary<string, string> { ["X-MachineName"] = "m" });
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }

        [Fact]
        public async Task Auth_Branches()
        {
            var (_, key) = await _api.Register("10.0.0.5");
            // A wrong password and an unknown agent key both give 403, while the user "dave" gives
            // 401.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Auth(key, password: "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Auth("no-such-key")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.Auth(key, user: "dave")).StatusCode);

            var notOwner = await _api.Auth(key, ipAddresses: "192.0.2.1");
            Assert.Equal(HttpStatusCode.Unauthorized, notOwner.StatusCode);
            Assert.Equal("Server ownership check failed", await Body(notOwner));

            // carol exists in the Users table but not in the identity data, so login is refused
            // with her name appended to the message. INSERT OR IGNORE keeps the statement harmless
            // when the row already exists.
            _api.Sql<int>("INSERT OR IGNORE INTO Users (DomainID, Username) VALUES ('900', 'carol')");
            var notInIdentity = await _api.Auth(key, user: "carol");
            Assert.Equal(HttpStatusCode.Unauthorized, notInIdentity.StatusCode);
            Assert.Equal("User not in identity-carol", await Body(notInIdentity));

            // The cloud servers stand-in reports this agent's server DELETED: the agent is disabled.
            var (deletedServerAgent, deletedServerKey) = await _api.Register("10.0.0.9");
            // Login still succeeds, but the agent is left disabled in the database.
            var response = await _api.Auth(deletedServerKey, ipAddresses: "10.0.0.9");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(_api.Sql<bool>("SELECT IsDisabled FROM MachineAgents WHERE ID = @deletedServerAgent", new { deletedServerAgent }));
        }

        [Fact]
        public async Task Update_Rules()
        {
            var (id, key, token) = await _api.OnlineAgent();
            // LON is not among alice's storage regions.
            Assert.Equal("{\"Message\":\"Cannot change backup data center\"}", await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/{id}", token, new { BackupDatacenter = "LON" })));

            // Moving to ORD while the vault is empty is allowed and adds one ConfigurationChanged
            // event for the agent. The requested UseServiceNet stays false for ORD but is taken
            // when the location is DFW.
            JObject agent = JObject.Parse(await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/{id}", token, new { BackupDatacenter = "ORD", UseServiceNet = true })));
            Assert.Equal("ORD", (string)agent["StorageLocation"]);
            Assert.False((bool)agent["UseServiceNet"]);
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM RSEEvents WHERE AgentKey = @key AND Event = 'ConfigurationChanged'", new { key }));

            agent = JObject.Parse(await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/{id}", token, new { BackupDatacenter = "DFW", UseServiceNet = true })));
            Assert.True((bool)agent["UseServiceNet"]);

            // The vault is a folder under cloudfiles/DFW in the fixture's folder, so writing 3000
            // bytes there gives it data; after that, a move to ORD is refused.
            string vault = _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @id", new { id });
            System.IO.File.WriteAllText(System.IO.Path.Combine(_api.Folder, "cloudfiles", "DFW", vault, "chunk"), new string('x', 3000));
            Assert.Equal("3 KB", (string)(await Details(id, token))["VaultSize"]);
            Assert.Contains("Changing backup center not allowed.", await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/{id}", token, new { BackupDatacenter = "ORD" })));
            // The same data center with data in the vault is no change: the other settings are saved.
            Assert.False((bool)JObject.Parse(await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/{id}", token, new { BackupDatacenter = "DFW", UseServiceNet = false })))["UseServiceNet"]);
        }

        [Fact]
        public async Task EnableDeleteAndBusy()
        {
            var (id, _, token) = await _api.OnlineAgent();
            // The enable endpoint takes form fields; Enable=false disables the agent and answers
            // 204.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Post, "v1.0/agent/enable", token, form: new Dictionary<string, string> { ["MachineAgentId"] = id.ToString(), ["Enable"] = "false" })).StatusCode);
            Assert.True((bool)(await Details(id, token))["IsDisabled"]);

            Assert.Equal("false", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/busy/{id}", token)));
            // busy becomes true once a backup of this agent is InProgress.
            _api.Sql<int>("INSERT INTO Backups (MachineAgentId, State) VALUES (@id, 'InProgress')", new { id });
            Assert.Equal("true", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/busy/{id}", token)));

            // Delete accepts MachineId in place of MachineAgentId. The agent's details are still
            // returned afterwards, marked IsDeleted and Offline.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Post, "v1.0/agent/delete", token, form: new Dictionary<string, string> { ["MachineId"] = id.ToString() })).StatusCode);
            JObject agent = await Details(id, token);
            Assert.True((bool)agent["IsDeleted"]);
            Assert.Equal("Offline", (string)agent["Status"]);
            // An id with no agent behind it gives 403 on delete but 404 on the details call.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Post, "v1.0/agent/delete", token, form: new Dictionary<string, string> { ["MachineAgentId"] = "999999" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _api.Send(HttpMethod.Get, "v1.0/agent/999999", token)).StatusCode);
        }

        [Fact]
        public async Task MigrateVault_PassesVault_RefusesEncryptedAndOtherUsers()
        {
            var (source, _, token) = await _api.OnlineAgent();
            var (destination, _) = await _api.Register();
            string vault = _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @source", new { source });

            // Migration gives the source's vault name to the destination and gives the source a
            // different vault.
            Assert.Equal(HttpStatusCode.OK, (await _api.Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = source, DestinationMachineAgentId = destination })).StatusCode);
            Assert.Equal(vault, _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @destination", new { destination }));
            Assert.NotEqual(vault, _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @source", new { source }));

            var (bobs, _) = await _api.Register("10.0.1.7", "bob");
            // A destination owned by bob, or one that does not exist, gives 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = source, DestinationMachineAgentId = bobs })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = source, DestinationMachineAgentId = 999999 })).StatusCode);

            // Once the destination is marked encrypted, the same migration fails with "Agent is
            // encrypted".
            _api.Sql<int>("UPDATE MachineAgents SET IsEncrypted = 1 WHERE ID = @destination", new { destination });
            var encrypted = await _api.Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = source, DestinationMachineAgentId = destination });
            Assert.Equal("{\"Message\":\"Agent is encrypted\"}", await Body(encrypted));
        }
    }
}
