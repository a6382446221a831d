using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace API.Middlewares
{
    /// <summary>Gives each request the GUID that request logging and Kronos events carry.</summary>
    public class Application_BeginRequest_Middleware
    {
        private readonly RequestDelegate _next;

        public Application_BeginRequest_Middleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext httpContext)
        {
            httpContext.Items["RequestGUID"] = Guid.NewGuid().ToString();
            return _next(httpContext);
        }
    }
}
