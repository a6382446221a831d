/*
 * Reads and writes MachineAgents and Users rows with Dapper. Each method opens its own connection
 * from Database.Open and disposes it on return.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess
{
    public static class AgentDataAccess
    {
        /// <summary>
        /// Appends the condition text that callers pass to one fixed SELECT. Values travel as
        /// parameters, and the first matching row or null comes back.
        /// </summary>
        private static MachineAgent GetOne(string where, object parameters)
        {
            using (var connection = Database.Open())
            {
                return connection.QueryFirstOrDefault<MachineAgent>("SELECT * FROM MachineAgents WHERE " + where, parameters);
            }
        }

        public static MachineAgent GetMachineAgent(int id) => GetOne("ID = @id", new { id });

        public static MachineAgent GetMachineAgent(string agentKey) => GetOne("AgentKey = @agentKey", new { agentKey });

        /// <summary>
        /// Deleted agents are skipped, and where several rows share the server id, the highest ID
        /// wins.
        /// </summary>
        public static MachineAgent GetMachineAgentByServerId(string hostServerId) =>
            GetOne("HostServerId = @hostServerId AND IsDeleted = 0 ORDER BY ID DESC", new { hostServerId });

        public static int InsertMachineAgent(MachineAgent agent)
        {
            using (var connection = Database.Open())
            {
                // The INSERT and last_insert_rowid run in one batch on one connection, so the new
                // row's ID is returned.
                return connection.ExecuteScalar<int>(@"INSERT INTO MachineAgents (AgentKey, UserDomainID, MachineName, Architecture, OS, OSVersion,
                    FlavorId, RSAPublicKey, IpAddresses, Datacenter, StorageLocation, VaultName, HostServerId, UseServiceNet)
                    VALUES (@AgentKey, @UserDomainID, @MachineName, @Architecture, @OS, @OSVersion,
                    @FlavorId, @RSAPublicKey, @IpAddresses, @Datacenter, @StorageLocation, @VaultName, @HostServerId, @UseServiceNet);
                    SELECT last_insert_rowid();", agent);
            }
        }

        /// <summary>Stores every changeable column of the agent.</summary>
        public static void UpdateMachineAgent(MachineAgent agent)
        {
            using (var connection = Database.Open())
            {
                // Overwrites every listed column from the object, so pass a fully loaded agent;
                // AgentKey, UserDomainID, FlavorId, RSAPublicKey and IpAddresses are written only
                // at insert.
                connection.Execute(@"UPDATE MachineAgents SET MachineName = @MachineName, Architecture = @Architecture, OS = @OS,
                    OSVersion = @OSVersion, AgentVersion = @AgentVersion, Datacenter = @Datacenter, StorageLocation = @StorageLocation,
                    VaultName = @VaultName, HostServerId = @HostServerId, HostServerName = @HostServerName, HostServerStatus = @HostServerStatus,
                    Status = @Status, IsDisabled = @IsDisabled, IsDeleted = @IsDeleted, IsEncrypted = @IsEncrypted,
                    UseServiceNet = @UseServiceNet, UseFailoverUri = @UseFailoverUri, LoggingLevel = @LoggingLevel, LastSeen = @LastSeen
                    WHERE ID = @ID", agent);
            }
        }

        public static User GetUser(string domainId, string username)
        {
            using (var connection = Database.Open())
            {
                // Matches on either the domain id or the username and returns the first row, or
                // null.
                return connection.QueryFirstOrDefault<User>("SELECT * FROM Users WHERE DomainID = @domainId OR Username = @username", new { domainId, username });
            }
        }

        public static void InsertUser(User user)
        {
            using (var connection = Database.Open())
            {
                // Only DomainID and Username are written.
                connection.Execute("INSERT INTO Users (DomainID, Username) VALUES (@DomainID, @Username)", user);
            }
        }
    }
}
