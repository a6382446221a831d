/*
 * Fixed message texts used in API error replies, such as the 401 from registration or the offline
 * check in StartRestore.
 */
namespace Dorrevio.Net.Services.Errors
{
    public static class APIErrors
    {
        public const string AGENT_OFFLINE = "Agent is offline";
        public const string AUTHENTICATION_FAILED = "Authentication failed";
        public const string BAD_REQUEST = "Bad request";
        public const string ENCRYPTED_AGENT = "Agent is encrypted";
        public const string FORBIDDEN = "Forbidden";
        public const string NOT_FOUND = "Not found";
        public const string SERVER_OWNERSHIP_FAILED = "Server ownership check failed";
        public const string USER_NOT_IN_IDENTITY = "User not in identity";
    }
}
