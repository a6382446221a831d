using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Dorrevio.Net.Managers;
using Dorrevio.Net.Models;
using Dorrevio.Net.ViewModels;

namespace Dorrevio.Net.Services.Attributes
{
    /// <summary>
    /// Writes each request to the request log. Where a controller and its action both carry the
    /// attribute, the one nearest the action decides.
    /// </summary>
    public class LogWebRequestAttribute : ActionFilterAttribute
    {
        private readonly bool _logRequest;

        public LogWebRequestAttribute() : this(true)
        {
        }

        public LogWebRequestAttribute(bool logRequest)
        {
            _logRequest = logRequest;
        }

        public override void OnResultExecuted(ResultExecutedContext context)
        {
            if (!_logRequest || context.Filters.OfType<LogWebRequestAttribute>().Last() != this)
                return;

            RequestLog requestLog = new RequestLogViewModel(context.HttpContext, string.Empty);
            requestLog.ResponseStatusCode = context.HttpContext.Response.StatusCode;
            requestLog.LUB = nameof(LogWebRequestAttribute);
            RequestLogManager.LogWebRequest(requestLog, new List<string>());
        }
    }
}
