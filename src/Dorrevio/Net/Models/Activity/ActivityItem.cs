namespace Dorrevio.Net.Models.Activity
{
    /// <summary>A backup or restore of an agent.</summary>
    public class ActivityItem
    {
        public int ID { get; set; }
        public string Type { get; set; }
        public string CurrentState { get; set; }
        public bool IsActivityParentDeleted { get; set; }
    }
}
