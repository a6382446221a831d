/*
 * Shared helpers: paths of config files, a YAML settings store, a property copier, log4net setup,
 * build metadata and a logging scope. YamlConfManager must be loaded with LoadYamlConfiguration
 * before GetScalarValue or GetWhereAmI return anything; until then they return null.
 * DorrevioLog.InitLog configures log4net from a file path, such as one that GetLogConfig names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Config;
using YamlDotNet.Serialization;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        /// <summary>The config folder: DORREVIO_CONFIG_DIR, else config/ beside the program.</summary>
        public static string ConfigFolder =>
            Environment.GetEnvironmentVariable("DORREVIO_CONFIG_DIR") ?? Path.Combine(AppContext.BaseDirectory, "config");

        /// <summary>
        /// For example, name "api" gives "api.log4net.config" in ConfigFolder.
        /// </summary>
        public static string GetLogConfig(string name) => Path.Combine(ConfigFolder, name + ".log4net.config");

        public static string GetAppConfig(string name) => Path.Combine(ConfigFolder, name + ".yaml");

        public static string GetWhereAmI() => YamlConfManager.GetScalarValue("appSetting", "WhereAmI");

        /// <summary>A new T with the properties of the same name and type copied from source; null stays null.</summary>
        public static T CopyTo<T>(this object source) where T : class, new()
        {
            if (source == null) return null;
            T target = new T();
            // Only writable public properties of T are filled; the rest keep their defaults from
            // new T().
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                PropertyInfo sourceProperty = source.GetType().GetProperty(property.Name);
                // Types must match exactly: an int source is not copied into an int? target.
                if (sourceProperty != null && sourceProperty.PropertyType == property.PropertyType)
                    property.SetValue(target, sourceProperty.GetValue(source));
            }
            return target;
        }
    }

    public static class DorrevioLog
    {
        public static void InitLog(string path)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(DorrevioLog).Assembly), new FileInfo(path));
        }
    }

    public static class YamlConfManager
    {
        /// <summary>
        /// Empty until loaded, so lookups return null rather than throwing.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _configuration = new Dictionary<string, Dictionary<string, string>>();

        public static void LoadYamlConfiguration(string path)
        {
            // Each load replaces the whole store, and the YAML must be a set of sections, each
            // mapping keys to scalars.
            _configuration = new DeserializerBuilder().Build()
                .Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        }

        /// <summary>The value of key in section, or null where either is missing.</summary>
        public static string GetScalarValue(string section, string key)
        {
            return _configuration.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>Version, date and commit of this build, read from the assembly's metadata.</summary>
    public static class Build
    {
        private static readonly Assembly _assembly = typeof(Build).Assembly;
        private static readonly string _informationalVersion =
            _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

        /// <summary>
        /// The text before the first '+', so "A+B" gives "A"; with no attribute the version is
        /// empty.
        /// </summary>
        public static string Version => _informationalVersion.Split('+')[0];
        /// <summary>
        /// The part after '+', else "unknown".
        /// </summary>
        public static string Hash => _informationalVersion.Contains('+') ? _informationalVersion.Split('+')[1] : "unknown";
        /// <summary>
        /// Null where no BuildDate metadata was set.
        /// </summary>
        public static string Date => _assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value;
    }

    /// <summary>Logs the entry to and the exit from a scope (the calling member by default).</summary>
    public sealed class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _scope;

        /// <summary>
        /// The compiler fills scope with the caller's member name, and a using block pairs the
        /// Enter and Exit lines.
        /// </summary>
        public ScopeLog([CallerMemberName] string scope = "")
        {
            _scope = scope;
            log.Debug("Enter " + _scope);
        }

        public void Dispose()
        {
            log.Debug("Exit " + _scope);
        }
    }
}
