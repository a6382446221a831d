/*
 * An audit event names the user, the agent and the web request it came from; SYSTEM_CHANGE is its
 * only type.
 */
using System;

namespace Dorrevio.Net.Models.Kronos
{
    public enum KronosEventType
    {
        SYSTEM_CHANGE
    }

    /// <summary>An audit event.</summary>
    public class KronosEvent
    {
        public string DomainUsernameId { get; set; }
        public KronosEventType EventType { get; set; }
        public int MachineAgentId { get; set; }
        public Guid WebRequestGuid { get; set; }
    }
}
