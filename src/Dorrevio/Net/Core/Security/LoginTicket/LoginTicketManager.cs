/*
 * Issues and reads login tickets. CreateLoginTicket stamps a token and an expiry and stores the
 * whole ticket as JSON. The lookups deserialize it back only while it is unexpired, and the
 * parameterless lookup takes the token from the current request.
 */
using System;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Services.Attributes;

namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public static class LoginTicketManager
    {
        private static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(24);
        private static readonly IHttpContextAccessor _httpContextAccessor = new HttpContextAccessor();

        /// <summary>Stores the ticket under a new token.</summary>
        public static LoginTicketData CreateLoginTicket(LoginTicketData ticket)
        {
            // The "N" format gives 32 hex digits without hyphens.
            ticket.Token = Guid.NewGuid().ToString("N");
            // UTC, matching the UtcNow comparison in LoginTicketDataAccess.GetActiveTicket.
            ticket.Expires = DateTime.UtcNow + TicketLifetime;
            LoginTicketDataAccess.InsertTicket(ticket.Token, JsonConvert.SerializeObject(ticket), ticket.Expires);
            return ticket;
        }

        /// <summary>The stored, unexpired ticket with that token, else null.</summary>
        public static LoginTicketData GetActiveLoginTicket(string token)
        {
            // A null or empty token returns null without a database query.
            string data = string.IsNullOrEmpty(token) ? null : LoginTicketDataAccess.GetActiveTicket(token);
            return data == null ? null : JsonConvert.DeserializeObject<LoginTicketData>(data);
        }

        /// <summary>The active ticket of the current request's token (header, else cookie), else null.</summary>
        public static LoginTicketData GetActiveLoginTicket()
        {
            // With no current HttpContext the result is null.
            HttpContext httpContext = _httpContextAccessor.HttpContext;
            return httpContext == null ? null : GetActiveLoginTicket(RequiresValidLoginTicketAttribute.GetLoginToken(httpContext));
        }
    }
}
