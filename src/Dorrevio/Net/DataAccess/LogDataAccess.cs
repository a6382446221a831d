/*
 * Writes request logs and Kronos events as single inserts. It keeps one LogUploads row per request
 * id, and only that request's agent can move its state on.
 */
using System;
using Dapper;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Kronos;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>Request logs, Kronos audit events and agents' log uploads.</summary>
    public static class LogDataAccess
    {
        public static void InsertRequestLog(RequestLog requestLog, string headers)
        {
            using (var connection = Database.Open())
            {
                // Headers come as a separate string rather than from the RequestLog.
                connection.Execute(@"INSERT INTO RequestLogs (RequestGuid, HttpMethod, Url, ClientIp, RequestContent, ResponseStatusCode,
                    ResponseStatusDescription, LUB, Headers, Created) VALUES (@RequestGuid, @HttpMethod, @Url, @ClientIp, @RequestContent,
                    @ResponseStatusCode, @ResponseStatusDescription, @LUB, @headers, @Created)",
                    new { requestLog.RequestGuid, requestLog.HttpMethod, requestLog.Url, requestLog.ClientIp, requestLog.RequestContent,
                        requestLog.ResponseStatusCode, requestLog.ResponseStatusDescription, requestLog.LUB, headers, requestLog.Created });
            }
        }

        public static void InsertKronosEvent(KronosEvent kronosEvent)
        {
            using (var connection = Database.Open())
            {
                // EventType and WebRequestGuid are stored as text, and Created is the UTC insert
                // time, not a value from the event.
                connection.Execute(@"INSERT INTO KronosEvents (DomainUsernameId, EventType, MachineAgentId, WebRequestGuid, Created)
                    VALUES (@DomainUsernameId, @EventType, @MachineAgentId, @WebRequestGuid, @created)",
                    new { kronosEvent.DomainUsernameId, EventType = kronosEvent.EventType.ToString(), kronosEvent.MachineAgentId,
                        WebRequestGuid = kronosEvent.WebRequestGuid.ToString(), created = DateTime.UtcNow });
            }
        }

        /// <summary>Records or moves on the state of a log upload of that agent.</summary>
        public static int SetLogUploadState(string requestId, string agentKey, AgentLogUploadState state)
        {
            using (var connection = Database.Open())
            {
                // Upsert on RequestId: a new id inserts, and an existing one updates only if
                // AgentKey matches. If request r1 was made for agent A and agent B reports on r1,
                // the WHERE fails, nothing changes and 0 is returned; otherwise 1 is returned.
                return connection.Execute(@"INSERT INTO LogUploads (RequestId, AgentKey, State, Updated) VALUES (@requestId, @agentKey, @State, @now)
                    ON CONFLICT (RequestId) DO UPDATE SET State = excluded.State, Updated = excluded.Updated WHERE AgentKey = excluded.AgentKey",
                    new { requestId, agentKey, State = state.ToString(), now = DateTime.UtcNow });
            }
        }
    }
}
