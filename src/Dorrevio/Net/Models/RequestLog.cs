/*
 * One logged web request with its response status.
 */
using System;

namespace Dorrevio.Net.Models
{
    public class RequestLog
    {
        public string RequestGuid { get; set; }
        public string HttpMethod { get; set; }
        public string Url { get; set; }
        public string ClientIp { get; set; }
        public string RequestContent { get; set; }
        public int ResponseStatusCode { get; set; }
        public string ResponseStatusDescription { get; set; }
        /// <summary>Last updated by: what wrote the entry.</summary>
        public string LUB { get; set; }
        /// <summary>
        /// Defaults to the UTC time the object is built; LogWebRequestAttribute builds it after the
        /// result has run.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.UtcNow;
    }
}
