using System;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// An event between this API and an agent: a command to the agent, or the agent's answer to
    /// the command whose id CommandId names.
    /// </summary>
    public class RSEResponseEvent
    {
        public long id { get; set; }
        public string AgentKey { get; set; }
        public string Event { get; set; }
        public string CommandId { get; set; }
        public string Data { get; set; }
        public DateTime Created { get; set; }
    }
}
