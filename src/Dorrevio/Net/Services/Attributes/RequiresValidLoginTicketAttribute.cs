/*
 * Authorization filter that, when built with true, admits a request only if its login token
 * matches an active login ticket or authenticates a user. Otherwise it sets a 401 result and
 * records the rejected request. The token comes from the X-Auth-Token header or, failing that,
 * from the auth cookie. With the parameterless constructor or false, every request passes and no
 * token is looked up.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.ViewModels.Authentication;

namespace Dorrevio.Net.Services.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    // Similar to Microsoft's Authorize Attribute.
    public class RequiresValidLoginTicketAttribute : Attribute, IAuthorizationFilter
    {
        /// <summary>
        /// False disables the check entirely.
        /// </summary>
        readonly bool _requiresValidLoginTicket;

        public RequiresValidLoginTicketAttribute()
        {
            _requiresValidLoginTicket = false;
        }

        public RequiresValidLoginTicketAttribute(bool requiresValidLoginTicket)
        {
            _requiresValidLoginTicket = requiresValidLoginTicket;
        }

        public virtual void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }
            
            if (!AuthorizeCore(filterContext.HttpContext))
            {
                // Setting Result stops the request before the action runs; logging follows.
                HandleUnauthorizedRequest(filterContext);

                LogUnauthorizedWebRequest(filterContext.HttpContext);
            }
        }

        protected virtual void HandleUnauthorizedRequest(AuthorizationFilterContext filterContext)
        {
            filterContext.Result = new UnauthorizedResult();
        }

        protected virtual bool AuthorizeCore(HttpContext httpContext)
        {
            ArgumentNullException.ThrowIfNull(httpContext, "httpContext");

            // When no ticket is required the token is never read or looked up.
            return !_requiresValidLoginTicket || HasValidLoginTicket(httpContext);
        }

        private bool HasValidLoginTicket(HttpContext httpContext)
        {
            string loginToken = GetLoginToken(httpContext);
                        
            if (!string.IsNullOrEmpty(loginToken))
            {
                try
                {
                    // An active ticket is tried first; AuthenticateToken is only a fallback when
                    // none is found.
                    LoginTicketData loginTicket = LoginTicketManager.GetActiveLoginTicket(loginToken);
                    if (loginTicket != null)
                        return true;

                    User user = AuthenticationManager.AuthenticateToken(loginToken);

                    if (user != null)
                        return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from either lookup are logged and end in false, so the request
                    // gets a 401 rather than an error.
                    DorrevioException.LogException("Requires valid login ticket attribute cs, return false.",
                                              "HasValidLoginTicket - ", ERROR_CODE.DORREVIO_INTERNALERROR, ERROR_SEVERITY.ERROR, ex);
                }

            }

            return false;
        }
        
        public static string GetLoginToken(HttpContext httpContext)
        {
         // The header takes precedence; the cookie is read only when the header is missing or
         // empty.
         string loginToken = (string)httpContext.Request.Headers[CustomCookies.AuthTokenHeader];
         
            if (String.IsNullOrEmpty(loginToken))
            {
                if (httpContext.Request.Cookies[CustomCookies.AuthCookie] != null)
                    loginToken = UserCookie.FromString(httpContext.Request.Cookies[CustomCookies.AuthCookie]).RCBUAuthToken;
            }

            return loginToken;
        }

        private void LogUnauthorizedWebRequest(HttpContext httpContext)
        {
            RequestLog requestLog = new RequestLogViewModel(httpContext, string.Empty);

            // Set explicitly because the UnauthorizedResult assigned earlier has not yet executed
            // at this point.
            requestLog.ResponseStatusCode = StatusCodes.Status401Unauthorized;
            requestLog.ResponseStatusDescription = "Unauthorized";
            requestLog.LUB = nameof(RequiresValidLoginTicketAttribute);

            List<string> requestHeaders = new List<string>();

            // Only a header token is logged; a token taken from the cookie is not added.
            string loginToken = (string)httpContext.Request.Headers[CustomCookies.AuthTokenHeader];
            if (!string.IsNullOrEmpty(loginToken))
            {
                requestHeaders.Add(loginToken);
            }

            RequestLogManager.LogWebRequest(requestLog, requestHeaders);
        }
    }

    public static class CustomCookies
    {
        /// <summary>
        /// Shared with GetLoginToken and the unauthorized-request logging, so a rename changes both
        /// lookup and logging.
        /// </summary>
        public static readonly string AuthTokenHeader = "X-Auth-Token";
        public static readonly string AuthCookie = "CloudBackup";
    }
}
