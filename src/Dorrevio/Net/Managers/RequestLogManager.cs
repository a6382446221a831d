/*
 * Stores a request log entry with its header list joined by commas into one string; an empty list
 * gives an empty string.
 */
using System.Collections.Generic;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers
{
    public static class RequestLogManager
    {
        public static void LogWebRequest(RequestLog requestLog, List<string> requestHeaders)
        {
            LogDataAccess.InsertRequestLog(requestLog, string.Join(",", requestHeaders));
        }
    }
}
