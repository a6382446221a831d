/*
 * Runs one in-memory copy of the API for a whole test collection. The constructor copies api.yaml
 * into a fresh temp folder with the database, cloud files and stub paths rewritten, points the
 * config directory variable at that folder and loads the configuration before
 * WebApplicationFactory starts the app. Helpers on top send requests with the ticket header,
 * register and log in agents, query the test database with Dapper, and play an agent's side of a
 * command by polling RSEEvents. Every class in the "api" collection shares this database, so tests
 * make their own agents instead of relying on an empty state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.RSE;
using Dorrevio.Net.Utility;

namespace API.Tests
{
    /// <summary>
    /// The API through its real pipeline, on a test copy of api.yaml (a database and cloud files
    /// folder of its own), loaded as Program.Main loads it.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format keeps each run's folder apart; it holds api.yaml, api.db and the
        /// cloud files root, and tests also write files into it directly.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "api-tests-" + Guid.NewGuid().ToString("N"));
        private readonly WebApplicationFactory<Program> _factory;
        public readonly HttpClient Client;

        public ApiFixture()
        {
            // Resolved five directories above the test output folder, so it depends on where the
            // build places the binaries.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            Directory.CreateDirectory(Folder);
            // Each Replace is a plain text match, so if the shipped api.yaml words a value
            // differently, nothing is replaced and the original value stays in force; the answer
            // wait drops from 10 to 2 seconds so an unanswered agent command times out quickly.
            File.WriteAllText(Path.Combine(Folder, "api.yaml"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config/api.yaml"))
                .Replace("data/api.db", Path.Combine(Folder, "api.db"))
                .Replace("AgentAnswerWaitSeconds: 10", "AgentAnswerWaitSeconds: 2")
                .Replace("../../stubs", stubs)
                .Replace("data/cloudfiles", Path.Combine(Folder, "cloudfiles")));
            // Set before the configuration is located and loaded; it is process-wide, not per
            // fixture.
            Environment.SetEnvironmentVariable("DORREVIO_CONFIG_DIR", Folder);
            YamlConfManager.LoadYamlConfiguration(DorrevioUtil.GetAppConfig("api"));
            _factory = new WebApplicationFactory<Program>();
            // Relative URLs such as "v1.0/agent/register" resolve against this client's base
            // address.
            Client = _factory.CreateClient();
        }

        public void Dispose()
        {
            _factory.Dispose();
        }

        public static async Task<string> Body(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

        /// <summary>
        /// The token travels in X-Auth-Token; if both json and form are given, the form content
        /// wins because it is assigned last, and HttpRequestHeaders.Add throws for content headers
        /// such as Content-Type.
        /// </summary>
        public Task<HttpResponseMessage> Send(HttpMethod method, string url, string token = null, object json = null,
            Dictionary<string, string> form = null, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (token != null) request.Headers.Add("X-Auth-Token", token);
            foreach (var header in headers ?? new Dictionary<string, string>()) request.Headers.Add(header.Key, header.Value);
            if (json != null) request.Content = JsonContent.Create(json);
            if (form != null) request.Content = new FormUrlEncodedContent(form);
            return Client.SendAsync(request);
        }

        /// <summary>
        /// Secrets derive from the user name: "alice" registers with "alice-api-key", and Auth
        /// below defaults to "alice-password"; an error response without these fields makes the
        /// casts throw.
        /// </summary>
        public async Task<(int Id, string Key)> Register(string ipAddresses = "10.0.0.5", string user = "alice", string region = "DFW")
        {
            var response = await Send(HttpMethod.Post, "v1.0/agent/register", json: new { Username = user, ApiKey = user + "-api-key",
                RSAPublicKey = "PEM", IpAddresses = ipAddresses, Region = region, Flavor = "Standard" },
                headers: new Dictionary<string, string> { ["X-MachineName"] = "test-machine" });
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());
            return ((int)body["MachineAgentId"], (string)body["AgentKey"]);
        }

        public Task<HttpResponseMessage> Auth(string agentKey, string user = "alice", string ipAddresses = "10.0.0.5", string password = null) =>
            Send(HttpMethod.Post, "v1.0/agent/auth", json: new { Username = user, Password = password ?? user + "-password", AgentKey = agentKey,
                AgentVersion = "2.0", IpAddresses = ipAddresses, Region = "DFW" },
                headers: new Dictionary<string, string> { ["X-MachineName"] = "test-machine" });

        /// <summary>A registered agent, logged in and started: its id, key and ticket token.</summary>
        public async Task<(int Id, string Key, string Token)> OnlineAgent(string ipAddresses = "10.0.0.5", string region = "DFW")
        {
            // Startup's response is not checked; the agent counts as online only if that call
            // succeeded.
            var (id, key) = await Register(ipAddresses, region: region);
            var response = await Auth(key, ipAddresses: ipAddresses);
            string token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Token"];
            await Send(HttpMethod.Post, "v1.0/agent/startup", token);
            return (id, key, token);
        }

        public T Sql<T>(string sql, object parameters = null)
        {
            // Opens a new connection per call; with no row, QueryFirstOrDefault gives default(T),
            // so null for string, 0 for int and false for bool.
            using (var connection = Database.Open()) return connection.QueryFirstOrDefault<T>(sql, parameters);
        }

        /// <summary>Plays the agent: answers the next command of that name with what answer makes of its data.</summary>
        public Task<JObject> AnswerCommand(string agentKey, string command, string answer) => Task.Factory.StartNew(() =>
        {
            // Thread.Sleep sits in the iterator, so it runs after each miss, including after
            // continue: 50 tries of 100 ms give up after about 5 seconds; LongRunning keeps the
            // blocking loop off a shared pool thread.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
            {
                // Matches only agent key and event name and takes the newest row, so an older
                // command of the same name for the same agent is never chosen over a newer one.
                var posted = Sql<RSEResponseEvent>("SELECT * FROM RSEEvents WHERE AgentKey = @agentKey AND Event = @command ORDER BY id DESC",
                    new { agentKey, command });
                if (posted == null) continue;
                // Posting the result under the command's id is what lets the API request waiting
                // on that command return the answer.
                RSEDataAccess.PostEvent(agentKey, RSEDataAccess.CommandResultEvent, posted.CommandId, answer);
                // The data the API sent to the agent is handed back so a test can check what
                // reached it.
                return JObject.Parse(posted.Data);
            }
            // After about 5 seconds with no command, the task yields null, and a test indexing the
            // result then throws.
            return null;
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// xUnit builds one ApiFixture for all classes marked [Collection("api")] and runs those
    /// classes one after another, which matters because the config environment variable is
    /// process-wide.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
