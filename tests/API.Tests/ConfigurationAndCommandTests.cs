/*
 * Checks agent endpoints end to end on the shared fixture: configuration and its ETag, logging
 * level, the event list after a marker, folder browsing, volume encryption, password checks and
 * log uploads. Where the API waits on the agent, AnswerCommand plays the agent by answering the
 * posted command from the database, and direct SQL verifies what the API stored. Each test begins
 * with its own online agent from OnlineAgent, so counts and states are not disturbed by other
 * tests sharing the database. Several tests end by shutting the agent down to show that commands
 * to an offline agent are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static API.Tests.ApiFixture;

namespace API.Tests
{
    [Collection("api")]
    public class ConfigurationAndCommandTests
    {
        private readonly ApiFixture _api;

        public ConfigurationAndCommandTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Arguments are read as alternating key and value: Form("A", "1", "B", "2") gives {A: 1,
        /// B: 2}; an odd count throws at pairs[i + 1], and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Form(params string[] pairs)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            return form;
        }

        [Fact]
        public async Task Configuration_WithETag_FollowsLoggingLevel_AndRefusesOthersAgents()
        {
            var (id, key, token) = await _api.OnlineAgent();
            var first = await _api.Send(HttpMethod.Get, "v1.0/agent/configuration", token);
            JObject configuration = JObject.Parse(await Body(first));
            // The volume URI ends with the region given at registration, DFW, then the vault name
            // stored for this agent.
            string vault = _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @id", new { id });
            Assert.EndsWith("/DFW/" + vault, (string)configuration["Volumes"][0]["Uri"]);
            // A newly registered agent starts at the Info logging level.
            Assert.Equal("Info", (string)configuration["LoggingLevel"]);

            // The level is sent as form fields; 204 means it was stored with no body.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Put, "v1.0/agent/logging", token, form: Form("MachineAgentId", id.ToString(), "LoggingLevel", "Debug"))).StatusCode);
            // The level comes back as a JSON string, hence the quotes around Debug.
            Assert.Equal("\"Debug\"", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/logging/{id}", token)));
            var second = await _api.Send(HttpMethod.Get, $"v1.0/agent/configuration/{id}", token);
            Assert.Equal("Debug", (string)JObject.Parse(await Body(second))["LoggingLevel"]);
            // The configuration changed between the two reads, so its ETag must change too.
            Assert.NotEqual(first.Headers.ETag, second.Headers.ETag);
            // 999999 is taken to be an id no agent in the test database has, giving 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Put, "v1.0/agent/logging", token, form: Form("MachineAgentId", "999999", "LoggingLevel", "Debug"))).StatusCode);

            // bob's agent belongs to another user, so alice's ticket gets "Forbidden"; the body
            // text is asserted, not the status code.
            var (bobsAgent, _) = await _api.Register("10.0.1.7", "bob");
            Assert.Equal("Forbidden", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/configuration/{bobsAgent}", token)));
            Assert.Equal("Invalid Agent Id", await Body(await _api.Send(HttpMethod.Get, "v1.0/agent/configuration/999999", token)));
        }

        [Fact]
        public async Task Events_AfterTheMarker()
        {
            var (id, key, token) = await _api.OnlineAgent();
            // Each logging change records one event for the agent; two changes give the two events
            // counted below.
            await _api.Send(HttpMethod.Put, "v1.0/agent/logging", token, form: Form("MachineAgentId", id.ToString(), "LoggingLevel", "Warn"));
            await _api.Send(HttpMethod.Put, "v1.0/agent/logging", token, form: Form("MachineAgentId", id.ToString(), "LoggingLevel", "Error"));

            JArray events = JArray.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/events/{id}", token)));
            Assert.Equal(2, events.Count);
            // Events come newest first, so the first id is larger than the second.
            Assert.True((long)events[0]["id"] > (long)events[1]["id"]);
            string marker = (string)events[1]["id"];
            // With the older event's id as LastEventId, only the newer one remains: one entry.
            Assert.Single(JArray.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/events/{id}", token, form: Form("LastEventId", marker)))));
            // Without an agent id, the list spans all agents after the marker; the body only has
            // to contain this agent's key.
            Assert.Contains(key, await Body(await _api.Send(HttpMethod.Get, "v1.0/agent/events", token, form: Form("LastEventId", marker))));
        }

        [Fact]
        public async Task Browse_AnswersWithTheAgentsEntries_RefusesOffline_AndTimesOut()
        {
            var (id, key, token) = await _api.OnlineAgent();
            // The answering task starts before the request, because browse blocks until the agent
            // answers or the wait runs out.
            var agent = _api.AnswerCommand(key, "BrowseFolder", "[\"/data/a.txt\"]");
            var response = await _api.Send(HttpMethod.Post, "v1.0/agent/browse", token, new { EntityId = id, Pattern = "%2Fdata%2F*.txt" });
            // The agent's answer string is encoded as JSON once more, so its quotes arrive
            // escaped.
            Assert.Equal("\"[\\\"/data/a.txt\\\"]\"", await Body(response));
            Assert.Equal("/data/*.txt", (string)(await agent)["Pattern"]);

            // No one answers this command, so after the 2-second wait set in the fixture the API
            // gives 500 with "did not answer".
            var silent = await _api.Send(HttpMethod.Post, "v1.0/agent/browse", token, new { EntityId = id, Pattern = "/" });
            Assert.Equal(HttpStatusCode.InternalServerError, silent.StatusCode);
            Assert.Contains("did not answer", await Body(silent));

            await _api.Send(HttpMethod.Post, "v1.0/agent/shutdown", token);
            // After shutdown the agent is offline, and browse is refused with a JSON message.
            Assert.Equal("{\"Message\":\"Agent is offline\"}", await Body(await _api.Send(HttpMethod.Post, "v1.0/agent/browse", token, new { EntityId = id })));
        }

        [Fact]
        public async Task Encryption_SendsPasswordToAgent_AndConfirmationMarksEncrypted()
        {
            var (id, key, token) = await _api.OnlineAgent();
            var password = Form("MachineAgentId", id.ToString(), "EncryptedPasswordHex", "ab01");
            // Changing the password is refused with 403 before encryption has been enabled.
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Send(HttpMethod.Post, "v1.0/agent/changeencryption", token, new { MachineAgentId = id, EncryptedPasswordHex = "ab01" })).StatusCode);

            // The encrypt response is the command id as a JSON string; JToken.ToString on a string
            // value gives it without quotes.
            string commandId = JToken.Parse(await Body(await _api.Send(HttpMethod.Post, "v1.0/agent/encrypt", token, form: password))).ToString();
            // The command carries the hex password as its JSON data.
            Assert.Equal("{\"EncryptedPasswordHex\":\"ab01\"}", _api.Sql<string>("SELECT Data FROM RSEEvents WHERE CommandId = @commandId AND Event = 'EnableVolumeEncryption'", new { commandId }));

            // Confirming with the command id as RequestId sets IsEncrypted on the agent.
            Assert.Equal(HttpStatusCode.OK, (await _api.Send(HttpMethod.Post, "v1.0/agent/encryption/volumeencryptionenabled", token, form: Form("RequestId", commandId))).StatusCode);
            Assert.True(_api.Sql<bool>("SELECT IsEncrypted FROM MachineAgents WHERE ID = @id", new { id }));
            // Once encrypted, a second encrypt is refused with 400, while a password change now
            // succeeds.
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Post, "v1.0/agent/encrypt", token, form: password)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _api.Send(HttpMethod.Post, "v1.0/agent/changeencryption", token, new { MachineAgentId = id, EncryptedPasswordHex = "cd02" })).StatusCode);
        }

        [Fact]
        public async Task VerifyVolumePassword_SendsTheBackupAgentsVault_AndRefusesOffline()
        {
            var (id, key, token) = await _api.OnlineAgent();
            var (backupAgent, _) = await _api.Register();
            // The backup row is inserted directly; last_insert_rowid is SQLite's id of that new
            // row.
            int backupId = _api.Sql<int>("INSERT INTO Backups (MachineAgentId, State) VALUES (@backupAgent, 'Completed'); SELECT last_insert_rowid()", new { backupAgent });

            var agent = _api.AnswerCommand(key, "VerifyVolumePassword", "Verified");
            var form = Form("MachineAgentId", id.ToString(), "BackupId", backupId.ToString(), "EncryptedPasswordHex", "ab01");
            Assert.Equal("\"Verified\"", await Body(await _api.Send(HttpMethod.Post, "v1.0/agent/verifyvolumepassword", token, form: form)));
            string vault = _api.Sql<string>("SELECT VaultName FROM MachineAgents WHERE ID = @backupAgent", new { backupAgent });
            // The command's Uri ends with the vault of the agent that owns the backup, not the
            // requesting agent's.
            Assert.EndsWith(vault, (string)(await agent)["Uri"]);
            // Unknown agent and no BackupId: refused with 400.
            var unknownAgent = Form("MachineAgentId", "999999", "EncryptedPasswordHex", "ab01");
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Post, "v1.0/agent/verifyvolumepassword", token, form: unknownAgent)).StatusCode);

            await _api.Send(HttpMethod.Post, "v1.0/agent/shutdown", token);
            Assert.Contains("Agent is offline", await Body(await _api.Send(HttpMethod.Post, "v1.0/agent/verifyvolumepassword", token, form: form)));
        }

        [Fact]
        public async Task Logs_RequestUploadAndList()
        {
            var (id, key, token) = await _api.OnlineAgent();
            // The request id comes back as a JSON string and is also the UploadLogs command id.
            string requestId = JToken.Parse(await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/requestlog/{id}", token))).ToString();
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM RSEEvents WHERE CommandId = @requestId AND Event = 'UploadLogs'", new { requestId }));
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Post, "v1.0/agent/requestlog/999999", token)).StatusCode);

            // Marking the upload started gives 204 and sets the LogUploads row to Started.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Post, "v1.0/agent/logupload/started", token, new { RequestId = requestId })).StatusCode);
            Assert.Equal("Started", _api.Sql<string>("SELECT State FROM LogUploads WHERE RequestId = @requestId", new { requestId }));
            // Paused is refused with 400 for this upload.
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Post, "v1.0/agent/logupload/paused", token, new { RequestId = requestId })).StatusCode);

            // The cloud files root set in the fixture acts as storage: one container per agent,
            // named logs- plus the agent key, under the region folder.
            string container = Path.Combine(_api.Folder, "cloudfiles", "DFW", "logs-" + key);
            Directory.CreateDirectory(container);
            // "log" is 3 bytes, which is the size asserted below.
            File.WriteAllText(Path.Combine(container, requestId + ".zip"), "log");
            // The trailing slash lists the container; with the request id, one file's details and
            // URL are returned instead.
            JArray files = JArray.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/logfiles/{id}/", token)));
            Assert.Equal(requestId + ".zip", (string)files[0]["Name"]);
            Assert.Equal(3, (int)files[0]["Size"]);
            JObject file = JObject.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/logfiles/{id}/{requestId}", token)));
            Assert.EndsWith($"/DFW/logs-{key}/{requestId}.zip", (string)file["Url"]);

            await _api.Send(HttpMethod.Post, "v1.0/agent/shutdown", token);
            Assert.Contains("Agent is offline", await Body(await _api.Send(HttpMethod.Post, $"v1.0/agent/requestlog/{id}", token)));
        }
    }
}
