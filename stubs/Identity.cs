// Stand-in for the identity (sign-in) service: its users come from the data file that the
// setting appSetting/IdentityUsersFile names (stubs/identity-users.json).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Dorrevio.Net.Utility;

namespace Stubs
{
    public class IdentityUser
    {
        public string DomainID { get; set; }
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public string Password { get; set; }
        /// <summary>The token that identity issued to this user.</summary>
        public string Token { get; set; }
        public bool IsPrivileged { get; set; }
        /// <summary>The regions whose cloud files the user may use.</summary>
        public List<string> Regions { get; set; }
    }

    public static class Identity
    {
        private static List<IdentityUser> Users =>
            JsonConvert.DeserializeObject<List<IdentityUser>>(File.ReadAllText(YamlConfManager.GetScalarValue("appSetting", "IdentityUsersFile")));

        public static IdentityUser FindUser(string username) => Users.FirstOrDefault(u => u.Username == username);

        /// <summary>True where the API key or the password is the user's.</summary>
        public static bool CheckCredentials(IdentityUser user, string apiKey, string password) =>
            (!string.IsNullOrEmpty(apiKey) && apiKey == user.ApiKey) || (!string.IsNullOrEmpty(password) && password == user.Password);

        public static IdentityUser ValidateToken(string token) =>
            string.IsNullOrEmpty(token) ? null : Users.FirstOrDefault(u => u.Token == token);

        /// <summary>The cloud files endpoint of a region: its folder under the cloud files root.</summary>
        public static string GetStorageUrl(string region) => CloudFiles.GetRegionUrl(region);
    }
}
