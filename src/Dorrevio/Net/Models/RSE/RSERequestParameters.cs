namespace Dorrevio.Net.Models.RSE
{
    public class RSERequestParameters
    {
        /// <summary>The marker: only events with a greater id are returned.</summary>
        public long LastEventId { get; set; }
    }
}
