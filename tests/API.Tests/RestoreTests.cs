/*
 * Tests restores from creation to report, plus the requests the API refuses. CreateRestore
 * registers an online destination agent and a source agent in another region, inserts a completed
 * backup for the source straight into the database, and posts a restore of it to the destination.
 * The tests then edit the file list, drive the restore by actions and agent reports, and read
 * state, the agent's busy flag and the report back through the API.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static API.Tests.ApiFixture;

namespace API.Tests
{
    [Collection("api")]
    public class RestoreTests
    {
        private readonly ApiFixture _api;

        public RestoreTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Actions are sent as form fields Id and Action; the values used here are Start and
        /// Cancel.
        /// </summary>
        private Task<HttpResponseMessage> Action(string token, int restoreId, string action) =>
            _api.Send(HttpMethod.Post, "v1.0/restore/action-requested", token, form: new Dictionary<string, string> { ["Id"] = restoreId.ToString(), ["Action"] = action });

        /// <summary>A backup of a new agent of alice's (made with SQL, as other parts of the system make them) restored to an online agent.</summary>
        private async Task<(int RestoreId, int Destination, string DestinationKey, string Token)> CreateRestore()
        {
            var (destination, destinationKey, token) = await _api.OnlineAgent();
            var (source, _) = await _api.Register(region: "ORD");
            // Configuration id 7 and name 'nightly' are written into the backup row so the restore
            // response can be checked against them.
            int backupId = _api.Sql<int>("INSERT INTO Backups (MachineAgentId, BackupConfigurationId, BackupConfigurationName, State) VALUES (@source, 7, 'nightly', 'Completed'); SELECT last_insert_rowid()", new { source });
            var response = await _api.Send(HttpMethod.Post, "v1.0/restore2", token, new
            {
                BackupId = backupId, DestinationMachineId = destination, DestinationPath = "/restored",
                Inclusions = new[] { new { FilePath = "/etc" } }, Exclusions = new[] { new { FilePath = "/etc/ssl" } }
            });
            JObject restore = JObject.Parse(await Body(response));
            // The name comes from the backup row, the datacenter from the source's region ORD, and
            // the machine name from the X-MachineName header Register sends.
            Assert.Equal("nightly", (string)restore["BackupConfigurationName"]);
            Assert.Equal("ORD", (string)restore["SourceDatacenter"]);
            Assert.Equal("test-machine", (string)restore["SourceMachineName"]);
            return ((int)restore["RestoreId"], destination, destinationKey, token);
        }

        [Fact]
        public async Task Restore_CreateFilesStartProgressAndReport()
        {
            var (restoreId, destination, destinationKey, token) = await CreateRestore();
            // The returned list holds the inclusion, the added path and the exclusion, in that
            // order.
            JArray files = JArray.Parse(await Body(await _api.Send(HttpMethod.Put, "v1.0/restore/files", token, new { ParentId = restoreId, FilePath = "/var/log" })));
            Assert.Equal(new[] { "/etc", "/var/log", "/etc/ssl" }, files.Select(f => (string)f["FilePath"]));
            // files[1] is the added /var/log entry; deleting it by ID leaves two files.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Delete, $"v1.0/restore/files/{files[1]["ID"]}", token)).StatusCode);
            Assert.Equal(2, JArray.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/restore/files/{restoreId}", token))).Count);

            // Start gives 204 and posts one StartRestore command to the destination agent, and the
            // restore moves to StartRequested.
            Assert.Equal(HttpStatusCode.NoContent, (await Action(token, restoreId, "Start")).StatusCode);
            Assert.Equal(1, _api.Sql<int>("SELECT COUNT(*) FROM RSEEvents WHERE AgentKey = @destinationKey AND Event = 'StartRestore'", new { destinationKey }));
            Assert.Equal("StartRequested", (string)JObject.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/restore/{restoreId}", token)))["State"]);

            // Marking the restore in progress makes the destination agent report busy.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Post, "v1.0/restore/inprogress", token, new { RestoreId = restoreId })).StatusCode);
            Assert.Equal("true", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/busy/{destination}", token)));

            // Storing the report with 12 files clears the busy flag again.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Send(HttpMethod.Put, "v1.0/restore/report", token, new { RestoreReportDetails = new { RestoreId = restoreId, NumFilesRestored = 12 } })).StatusCode);
            Assert.Equal(12, (int)JObject.Parse(await Body(await _api.Send(HttpMethod.Get, $"v1.0/restore/report/{restoreId}", token)))["NumFilesRestored"]);
            Assert.Equal("false", await Body(await _api.Send(HttpMethod.Get, $"v1.0/agent/busy/{destination}", token)));
        }

        [Fact]
        public async Task Restore_Refusals()
        {
            var (restoreId, _, _, token) = await CreateRestore();
            // No backup 999999 is expected to exist, so the message names the id.
            var unknownBackup = await _api.Send(HttpMethod.Post, "v1.0/restore2", token, new { BackupId = 999999, DestinationMachineId = 1 });
            Assert.Equal("{\"Message\":\"Backup 999999 does not exist\"}", await Body(unknownBackup));

            // After Cancel the restore is Stopped, and Start is refused with a message naming that
            // state.
            Assert.Equal(HttpStatusCode.NoContent, (await Action(token, restoreId, "Cancel")).StatusCode);
            var cannotStart = await Action(token, restoreId, "Start");
            Assert.Equal("{\"Message\":\"Restore " + restoreId + " cannot be started while it is Stopped\"}", await Body(cannotStart));
            // A request with no Action field is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _api.Send(HttpMethod.Post, "v1.0/restore/action-requested", token, form: new Dictionary<string, string> { ["Id"] = "1" })).StatusCode);
        }
    }
}
