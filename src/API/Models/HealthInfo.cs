using System.Collections.Generic;
namespace api.Models
{
    
    /// <summary>
    /// Top-level health report. SystemStatus holds one entry per subsystem.
    /// </summary>
    public class HealthInfo
    {
        
        public List<HealthStatus> SystemStatus {get;set;}
       
        // Serve running
        public string Status { get; set; }

        public string MachineName { get; set; }
        public string BuildVersion { get; set; }//Release Version.

        public string BuildCommit { get; set; }//Src code commit.

        public string BuildDate { get; set; }//Publish date.

    }
}
