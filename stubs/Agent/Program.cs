// Stand-in for the agent, the program on a customer's machine, and for the event server between
// it and the API: it reads the agent's commands from the RSE table of the API's database and
// writes its answers there. It answers BrowseFolder (the entries of a local folder that match the
// pattern) and VerifyVolumePassword (decrypted with the agent's private key and compared with the
// volume password it was last sent); everything else an agent does goes through the HTTP API.
//
// dotnet run --project stubs/Agent -- <database file> <agent key> <private key PEM file>
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Program
{
    static void Main(string[] args)
    {
        string agentKey = args[1];
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(args[2]));
        string Decrypt(string hex) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromHexString(hex), RSAEncryptionPadding.OaepSHA1));

        using var connection = new SqliteConnection("Data Source=" + args[0]);
        string volumePassword = null;
        long lastId = 0;
        Console.WriteLine($"Agent {agentKey} polls {args[0]}");
        while (true)
        {
            var events = connection.Query("SELECT id, Event, CommandId, Data FROM RSEEvents WHERE AgentKey = @agentKey AND id > @lastId AND Event <> 'CommandResult' ORDER BY id",
                new { agentKey, lastId }).ToList();
            foreach (var e in events)
            {
                lastId = e.id;
                JObject data = e.Data == null ? new JObject() : JObject.Parse((string)e.Data);
                string answer = null;
                switch ((string)e.Event)
                {
                    case "EnableVolumeEncryption":
                    case "ChangeVolumePassword":
                        volumePassword = Decrypt((string)data["EncryptedPasswordHex"]);
                        break;
                    case "BrowseFolder":
                        string pattern = (string)data["Pattern"];
                        bool isFolder = Directory.Exists(pattern);
                        string folder = isFolder ? pattern : Path.GetDirectoryName(pattern);
                        string mask = isFolder || string.IsNullOrEmpty(Path.GetFileName(pattern)) ? "*" : Path.GetFileName(pattern);
                        answer = JsonConvert.SerializeObject(Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder, mask).OrderBy(p => p) : Enumerable.Empty<string>());
                        break;
                    case "VerifyVolumePassword":
                        answer = volumePassword != null && Decrypt((string)data["EncryptedPasswordHex"]) == volumePassword ? "Verified" : "Invalid password";
                        break;
                }
                if (answer == null) continue;
                // A command answered before (an earlier run of this program) is not answered again.
                connection.Execute(@"INSERT INTO RSEEvents (AgentKey, Event, CommandId, Data, Created)
                    SELECT @agentKey, 'CommandResult', @CommandId, @answer, @now
                    WHERE NOT EXISTS (SELECT 1 FROM RSEEvents WHERE CommandId = @CommandId AND Event = 'CommandResult')",
                    new { agentKey, CommandId = (string)e.CommandId, answer, now = DateTime.UtcNow });
                Console.WriteLine($"{e.Event} {e.CommandId}: {answer}");
            }
            Thread.Sleep(300);
        }
    }
}
