// Stand-in for cloud files (object storage): a folder tree region/container/object under the
// folder that the setting appSetting/CloudFilesRoot names.
using System;
using System.IO;
using System.Linq;
using Dorrevio.Net.Utility;

namespace Stubs
{
    public static class CloudFiles
    {
        private static string RegionFolder(string region) =>
            Path.Combine(Path.GetFullPath(YamlConfManager.GetScalarValue("appSetting", "CloudFilesRoot")), region);

        public static string GetRegionUrl(string region) => new Uri(RegionFolder(region)).AbsoluteUri;

        public static void CreateContainer(string region, string container) =>
            Directory.CreateDirectory(Path.Combine(RegionFolder(region), container));

        /// <summary>The container's objects, none where it does not exist.</summary>
        public static FileInfo[] ListObjects(string region, string container)
        {
            var folder = new DirectoryInfo(Path.Combine(RegionFolder(region), container));
            return folder.Exists ? folder.GetFiles() : new FileInfo[0];
        }

        public static long GetContainerSize(string region, string container) => ListObjects(region, container).Sum(f => f.Length);

        public static string GetObjectUrl(string region, string container, string name) => $"{GetRegionUrl(region)}/{container}/{Uri.EscapeDataString(name)}";
    }
}
