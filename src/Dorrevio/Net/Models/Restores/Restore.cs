/*
 * The restore record, its files and its completion report, as RestoreManager stores and reads
 * them.
 */
using System;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Models.Restores
{
    /// <summary>
    /// RestoreManager sets Created, StartRequested, Stopped and Completed itself; Queued, Preparing
    /// and InProgress arrive only through UpdateRestoreState.
    /// </summary>
    public enum RestoreState
    {
        Created,
        StartRequested,
        Queued,
        Preparing,
        InProgress,
        Completed,
        Stopped
    }

    public enum RestoreAction
    {
        Start,
        Cancel
    }

    public class Restore
    {
        public int RestoreId { get; set; }
        public int BackupId { get; set; }
        public int BackupMachineId { get; set; }
        public int DestinationMachineId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public string SourceDatacenter { get; set; }
        public string DestinationPath { get; set; }
        public bool OverwriteFiles { get; set; }
        public RestoreState State { get; set; }
        /// <summary>
        /// Left null when the restore is read as remote.
        /// </summary>
        public MachineAgent SourceMachine { get; set; }
        public MachineAgent DestinationMachine { get; set; }
    }

    public class RestoreFile : BackupRestoreFile
    {
        public int ID { get; set; }
        /// <summary>
        /// The RestoreId of the restore the file belongs to.
        /// </summary>
        public int ParentId { get; set; }
    }

    public class RestoreReport
    {
        public int RestoreId { get; set; }
        public long NumFilesRestored { get; set; }
        public long NumBytesRestored { get; set; }
        public int NumErrors { get; set; }
        public string ErrorReason { get; set; }
        /// <summary>
        /// CompleteRestore fills this with the current UTC time where the caller gives none.
        /// </summary>
        public DateTime CompletedTime { get; set; }
    }
}
