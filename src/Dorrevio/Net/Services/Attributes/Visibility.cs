using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Services.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class Visibility : Attribute, IAuthorizationFilter
    {
        /// <summary>
        /// With the parameterless constructor, scope keeps the enum's default value.
        /// </summary>
        public APIScope scope { set; get; }

        public Visibility(APIScope visibility)
        {
            scope = visibility;
        }

        public Visibility()
        {

        }

        /// <summary>
        /// This method is called by the framework to authorize the current HttpContext based on the scope 
        /// specified by the Visibility attribute
        /// </summary>
        /// <param name="filterContext">Information for the current Http request.</param>     
        public virtual void OnAuthorization(AuthorizationFilterContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }

            if (!AuthorizedEntity(filterContext.HttpContext))
            {
                HandleUnauthorizedEntityRequest(filterContext);
            }
        }

        protected virtual void HandleUnauthorizedEntityRequest(AuthorizationFilterContext filterContext)
        {
            // Answers 404, so a hidden endpoint responds as if it had no route.
            filterContext.Result = new NotFoundResult();
        }

        protected virtual bool AuthorizedEntity(HttpContext httpContext)
        {
            // Parse the APIVisibility config value into an enum.
            // Compare the value of the enum to the [Visibility] attribute and return true/false.

            bool success = false;
            // A null context, or a missing or unparseable config value, is caught here and hides
            // the endpoint.
            try
            {
                if (httpContext == null)
                {
                    throw new ArgumentNullException("httpContext");
                }
                // The config value is upper-cased and parsed ignoring case, so "public" and
                // "PUBLIC" match alike.
                APIScope allowedScope = (APIScope)Enum.Parse(typeof(APIScope), YamlConfManager.GetScalarValue("appSetting", "APIVisibility").ToUpperInvariant(), true);
                // Only an exact match passes. Any other configured scope hides the endpoint.
                success = scope.CompareTo(allowedScope) == 0;
            }
            catch (Exception ex)
            {
                DorrevioException.LogException("Visibility Attribute", "Invalid Web.Config Setting for APIVisibility", ERROR_CODE.DORREVIO_INVALIDARGS, ERROR_SEVERITY.INFO, ex);
                return false;
            }

            return success;
        }

    }
}
