/*
 * Holds what a login establishes about a user and agent; LoginTicketManager serializes the whole
 * object as JSON and stores it under its token.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    /// <summary>What a login tells of the user and the agent; kept under Token until Expires.</summary>
    public class LoginTicketData
    {
        /// <summary>
        /// 32 hex digits, set by CreateLoginTicket.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// UTC; CreateLoginTicket sets it 24 hours ahead.
        /// </summary>
        public DateTime Expires { get; set; }
        public string Username { get; set; }
        public string UserDomainID { get; set; }
        public string AgentKey { get; set; }
        public bool UserIsInCloud { get; set; }
        public bool UserIsInDatabase { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool IsPrivilegedUser { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, on a new ticket.
        /// </summary>
        public List<CloudFilesStorageUrl> CloudFilesStorageUrls { get; set; } = new List<CloudFilesStorageUrl>();
    }

    public class CloudFilesStorageUrl
    {
        public string Region { get; set; }
        public string Url { get; set; }
    }
}
