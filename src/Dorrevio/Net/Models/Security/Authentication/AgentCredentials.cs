/*
 * What an agent presents to log in: a username with an API key or password, and its agent key.
 */
namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AgentCredentials
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public string Password { get; set; }
        public string AgentKey { get; set; }
    }
}
