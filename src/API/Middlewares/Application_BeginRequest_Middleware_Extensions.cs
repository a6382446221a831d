/*
 * Registers Application_BeginRequest_Middleware in the pipeline and returns the builder so calls
 * can chain; where it is called decides when it runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace API.Middlewares
{
    public static class Application_BeginRequest_Middleware_Extensions { 
        public static IApplicationBuilder Use_Appli_Begin_middleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<Application_BeginRequest_Middleware>();
        }
    }
    
}
