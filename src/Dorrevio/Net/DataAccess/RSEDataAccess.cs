/*
 * Keeps the RSE events table as a feed. PostEvent adds a row and returns its id, and readers fetch
 * the rows after the last id they saw. A command's answer is the CommandResult row that carries
 * the command's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.RSE;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>The RSE channel: events between this API and the agents.</summary>
    public static class RSEDataAccess
    {
        public const string ConfigurationChangedEvent = "ConfigurationChanged";
        public const string CommandResultEvent = "CommandResult";

        public static long PostEvent(string agentKey, string eventName, string commandId, string data)
        {
            using (var connection = Database.Open())
            {
                // Returns the new row's id, which readers pass back as lastEventId.
                return connection.ExecuteScalar<long>(@"INSERT INTO RSEEvents (AgentKey, Event, CommandId, Data, Created)
                    VALUES (@agentKey, @eventName, @commandId, @data, @created); SELECT last_insert_rowid();",
                    new { agentKey, eventName, commandId, data, created = DateTime.UtcNow });
            }
        }

        public static void NotifyConfigurationChanged(string agentKey)
        {
            // Carries no command id and no data, only the event name.
            PostEvent(agentKey, ConfigurationChangedEvent, null, null);
        }

        public static List<RSEResponseEvent> GetEvents(string agentKey, long lastEventId)
        {
            using (var connection = Database.Open())
            {
                // Returns rows strictly after the marker, in id order: with lastEventId 41 the
                // result starts at 42, and 0 returns every event of the agent.
                return connection.Query<RSEResponseEvent>("SELECT * FROM RSEEvents WHERE AgentKey = @agentKey AND id > @lastEventId ORDER BY id",
                    new { agentKey, lastEventId }).ToList();
            }
        }

        public static List<RSEResponseEvent> GetEventsForUser(string userDomainId, long lastEventId)
        {
            using (var connection = Database.Open())
            {
                // Joins on AgentKey, so events of every agent row of that user come back, deleted
                // agents included.
                return connection.Query<RSEResponseEvent>(@"SELECT e.* FROM RSEEvents e JOIN MachineAgents a ON a.AgentKey = e.AgentKey
                    WHERE a.UserDomainID = @userDomainId AND e.id > @lastEventId ORDER BY e.id", new { userDomainId, lastEventId }).ToList();
            }
        }

        /// <summary>The agent's answer to the command with that id, or null while there is none.</summary>
        public static RSEResponseEvent GetCommandResult(string commandId)
        {
            using (var connection = Database.Open())
            {
                // The row that AgentManager.PostCommand posts has the same CommandId but the
                // command's own event name, so only the agent's answer matches.
                return connection.QueryFirstOrDefault<RSEResponseEvent>("SELECT * FROM RSEEvents WHERE CommandId = @commandId AND Event = @CommandResultEvent",
                    new { commandId, CommandResultEvent });
            }
        }
    }
}
