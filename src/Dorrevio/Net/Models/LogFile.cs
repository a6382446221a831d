using System;

namespace Dorrevio.Net.Models
{
    public enum AgentLogUploadState
    {
        Requested,
        Started,
        Finished
    }

    /// <summary>A log file that an agent uploaded to cloud files.</summary>
    public class LogFile
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string Url { get; set; }
    }
}
