namespace api.Models
{
    //Health status of sub systems.
    public class HealthStatus{

        /// <summary>
        /// All fields are plain strings that this class never checks, and any may be null.
        /// </summary>
        public string Subsystem {get;set;}
        //Ok, Down
        public string Status{get;set;}
        public string Url {get;set;}
        public string Errors {get;set;}
        public string DBHealthInfo {get;set;}
    }
    
}
