/*
 * Assorted request shapes: a request-log entry filled from the current HTTP context, the parsed
 * CloudBackup cookie, agent registration, volume-password requests and file browsing. The password
 * requests convert to their models through CopyTo, and the change request reuses the create
 * request's fields and rules.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels
{
    /// <summary>A request-log entry for the current request.</summary>
    public class RequestLogViewModel : RequestLog
    {
        public RequestLogViewModel(HttpContext httpContext, string requestContent)
        {
            // The ?. operator leaves RequestGuid null when nothing was stored under "RequestGUID"
            // in Items.
            RequestGuid = httpContext.Items["RequestGUID"]?.ToString();
            HttpMethod = httpContext.Request.Method;
            // GetDisplayUrl gives the full URL with scheme, host, path and query, meant for
            // display and logs rather than for parsing back.
            Url = httpContext.Request.GetDisplayUrl();
            // RemoteIpAddress can be null, so ClientIp may be null.
            ClientIp = httpContext.Connection.RemoteIpAddress?.ToString();
            RequestContent = requestContent;
        }
    }

    /// <summary>The CloudBackup cookie: a query string such as "RCBUAuthToken=...&amp;Username=...".</summary>
    public class UserCookie
    {
        public string RCBUAuthToken { get; set; }
        public string Username { get; set; }

        public static UserCookie FromString(string cookie)
        {
            // ParseQueryString decodes escapes, and an absent key yields null. For example,
            // "RCBUAuthToken=abc&Username=al%40ce" gives the token "abc" and the Username "al@ce".
            var values = HttpUtility.ParseQueryString(cookie);
            return new UserCookie { RCBUAuthToken = values["RCBUAuthToken"], Username = values["Username"] };
        }
    }

    public class RegisterAgentViewModel
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public string Password { get; set; }
        /// <summary>Set from the X-Auth-Token header.</summary>
        public string AuthToken { get; set; }
        [Required]
        public string RSAPublicKey { get; set; }
        /// <summary>Comma-separated.</summary>
        public string IpAddresses { get; set; }
        [Required]
        public string Region { get; set; }
        public string Flavor { get; set; }
        public string ServiceNetEnabled { get; set; }
    }

    public class CreateVolumePasswordViewModel
    {
        [Range(1, int.MaxValue)]
        public int MachineAgentId { get; set; }
        /// <summary>
        /// The agent program in stubs/Agent turns this hex text into bytes and decrypts them with
        /// its RSA private key, using OAEP with SHA-1.
        /// </summary>
        [Required]
        public string EncryptedPasswordHex { get; set; }

        public static explicit operator CreateVolumePassword(CreateVolumePasswordViewModel viewModel) => viewModel.CopyTo<CreateVolumePassword>();
    }

    public class ChangeVolumePasswordViewModel : CreateVolumePasswordViewModel
    {
        public static explicit operator ChangeVolumePassword(ChangeVolumePasswordViewModel viewModel) => viewModel.CopyTo<ChangeVolumePassword>();
    }

    public class VerifyVolumePasswordViewModel
    {
        [Range(1, int.MaxValue)]
        public int MachineAgentId { get; set; }
        /// <summary>Where set, the password is of the vault of this backup's agent.</summary>
        public int BackupId { get; set; }
        [Required]
        public string EncryptedPasswordHex { get; set; }
    }

    public class BrowseFilesViewModel
    {
        [Range(1, int.MaxValue)]
        public int EntityId { get; set; }
        /// <summary>
        /// The stubs/Agent program lists an existing folder named by Pattern in full. Otherwise it
        /// lists the entries of the parent folder that match the last segment, used as a mask.
        /// </summary>
        public string Pattern { get; set; }
    }
}
