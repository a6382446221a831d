/*
 * Stores serialized login tickets and returns a ticket's data only while its expiry lies ahead.
 */
using System;
using Dapper;

namespace Dorrevio.Net.DataAccess
{
    public static class LoginTicketDataAccess
    {
        public static void InsertTicket(string token, string data, DateTime expires)
        {
            using (var connection = Database.Open())
            {
                connection.Execute("INSERT INTO LoginTickets (Token, Data, Expires) VALUES (@token, @data, @expires)", new { token, data, expires });
            }
        }

        /// <summary>The stored data of the unexpired ticket with that token, or null.</summary>
        public static string GetActiveTicket(string token)
        {
            using (var connection = Database.Open())
            {
                // Expiry is compared with the current UTC time, so a ticket stops being active at
                // its Expires instant; no matching row gives null.
                return connection.QueryFirstOrDefault<string>("SELECT Data FROM LoginTickets WHERE Token = @token AND Expires > @now",
                    new { token, now = DateTime.UtcNow });
            }
        }
    }
}
