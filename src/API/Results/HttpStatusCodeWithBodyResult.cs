/*
 * Action result that sets a given status code and reason phrase. When an error message is present,
 * it logs that message as a warning tagged with the route's controller and action, then writes it
 * as a JSON body with a single Message property. When the message is null, only the status and
 * reason phrase are set and no body is written.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;

namespace API.Results
{
    public class HttpStatusCodeWithBodyResult : ActionResult
    {
        private int _statusCode;
        private string _description;
        private string _errorMessage;

        /// <summary>
        /// description is optional; when omitted the reason phrase is set to null.
        /// </summary>
        public HttpStatusCodeWithBodyResult(int statusCode, string errorMessage, string description = null)
        {
            _statusCode = statusCode;
            _description = description;
            _errorMessage = errorMessage;
        }        
        // override this to do the actual work
        public override void ExecuteResult(ActionContext context)
        {
            var httpContext = context.HttpContext;
            var response = httpContext.Response;
            response.StatusCode = _statusCode;
            

            response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = _description;

            if (_errorMessage != null)
            {
                var routeValueCollection = context.RouteData.Values;
                string action = string.Empty, controller = string.Empty;
                // Missing route keys leave empty strings, so the log source can read " | ".
                if(routeValueCollection.ContainsKey("action")) action = (string)routeValueCollection["action"];
                if(routeValueCollection.ContainsKey("controller")) controller= (string)routeValueCollection["controller"];
                DorrevioException.LogException(controller +" | "+ action, _errorMessage, ERROR_CODE.DORREVIO_INVALIDARGS, ERROR_SEVERITY.WARN, new Exception(_errorMessage));
                context.HttpContext.Response.ContentType = "application/json; charset=utf-8";
                var responseContent = JsonConvert.SerializeObject(new
                {
                    Message = _errorMessage,
                });
                // ExecuteResult is synchronous, so the asynchronous write is waited on here.
                context.HttpContext.Response.WriteAsync(responseContent).GetAwaiter().GetResult();
            }
        }
    }
}
