/*
 * Process entry point. It sets up logging, loads the YAML application configuration, then builds
 * and runs the host with Startup. Logging comes first so the startup messages are recorded.
 * Configuration is loaded before the host is built, so code reading YamlConfManager during startup
 * sees the loaded values.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Dorrevio.Net.Utility;

namespace API
{
    public class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        public static void Main(string[] args) {

            DorrevioLog.InitLog(DorrevioUtil.GetLogConfig("api"));

            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            log.Info($"ditto api {Build.Version} ({Build.Date}, {Build.Hash}) starting up");
            log.Debug("executing in: " + Path.GetDirectoryName(currentAssembly.Location));

            string currentAppConfigFilePath = DorrevioUtil.GetAppConfig("api");
            log.Info($"Configuration path: {currentAppConfigFilePath}");
            // Must run before the GetScalarValue call below, which reads from this loaded
            // configuration.
            YamlConfManager.LoadYamlConfiguration(currentAppConfigFilePath);

            string whereAmI = YamlConfManager.GetScalarValue("appSetting", "WhereAmI");
            log.Info($"Value from config file: {whereAmI}");

            // Run blocks until the host shuts down.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
