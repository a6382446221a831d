namespace Dorrevio.Net.Models.Backups
{
    /// <summary>A backup; backups are made by other parts of the system.</summary>
    public class Backup
    {
        public int ID { get; set; }
        public int MachineAgentId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public string State { get; set; }
        public bool IsDeleted { get; set; }
        public MachineAgent SourceMachine { get; set; }
    }
}
