/*
 * Registers the controllers and the request-scoped managers, then at startup applies the database
 * schema and builds the pipeline. The begin-request middleware sits ahead of routing, so whatever
 * it sets is in place before any controller runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using API.Middlewares;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Kronos;
using Dorrevio.Net.Managers.Restores;

namespace API
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            // The controllers answer their own 400s from ModelState.
            services.Configure<ApiBehaviorOptions>(options => options.SuppressModelStateInvalidFilter = true);
            // Lets LoginTicketManager read the current request's token.
            services.AddHttpContextAccessor();
            // DI can't fill AgentManager's string constructor, so it uses the parameterless one,
            // and injected instances carry no agent key.
            services.AddScoped<IAgentManager, AgentManager>();
            services.AddScoped<IKronosManager, KronosManager>();
            services.AddScoped<IAuthorizationManager, AuthorizationManager>();
            services.AddScoped<IRestore2Manager, RestoreManager>();
        }

        public void Configure(IApplicationBuilder app)
        {
            Database.ApplySchema();
            app.Use_Appli_Begin_middleware();
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
