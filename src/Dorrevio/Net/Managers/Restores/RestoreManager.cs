/*
 * Carries a restore from setup to completion. SetupRestore fills a Restore in memory, and
 * CreateRestore stores it with its inclusion and exclusion files. StartRestore and StopRestore
 * send commands to the destination agent as events, and CompleteRestore stores the agent's report.
 * The state moves from Created to StartRequested on start, to Stopped on stop and to Completed on
 * completion; other states come in through UpdateRestoreState.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Services.Errors;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Restores
{
    public interface IRestore2Manager
    {
        Restore SetupRestore(Restore restore, int backupMachineId, int destinationMachineId, MachineAgent sourceMachine);
        Restore CreateRestore(Restore restore, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions, string backupDatacenter);
    }

    public class RestoreManager : IRestore2Manager
    {
        /// <summary>
        /// Nothing is stored here; CreateRestore must follow to give the restore an id.
        /// </summary>
        public Restore SetupRestore(Restore restore, int backupMachineId, int destinationMachineId, MachineAgent sourceMachine)
        {
            restore.BackupMachineId = backupMachineId;
            restore.DestinationMachineId = destinationMachineId;
            restore.SourceMachine = sourceMachine;
            // Null where no agent has that id; CreateRestore then refuses the restore.
            restore.DestinationMachine = AgentDataAccess.GetMachineAgent(destinationMachineId);
            restore.State = RestoreState.Created;
            return restore;
        }

        /// <summary>Stores the restore with its files; null where the destination is no live agent.</summary>
        public Restore CreateRestore(Restore restore, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions, string backupDatacenter)
        {
            if (restore.DestinationMachine == null || restore.DestinationMachine.IsDeleted)
                return null;

            restore.SourceDatacenter = backupDatacenter;
            // Inserted before its files because each file's ParentId is the new RestoreId.
            restore.RestoreId = RestoreDataAccess.InsertRestore(restore);
            // Each file is tagged by the list it came from; an empty list adds nothing.
            foreach (BackupRestoreFile file in inclusions)
                RestoreDataAccess.InsertRestoreFile(new RestoreFile { ParentId = restore.RestoreId, FilePath = file.FilePath, FileType = FileEnum.InclusionFile });
            foreach (BackupRestoreFile file in exclusions)
                RestoreDataAccess.InsertRestoreFile(new RestoreFile { ParentId = restore.RestoreId, FilePath = file.FilePath, FileType = FileEnum.ExclusionFile });
            return restore;
        }

        public int CreateRestoreFile(RestoreFile restoreFile) => RestoreDataAccess.InsertRestoreFile(restoreFile);

        public List<RestoreFile> GetRestoreFilesForRestore(int restoreId, FileEnum fileType) => RestoreDataAccess.GetRestoreFiles(restoreId, fileType);

        public int DeleteRestoreFile(int restoreFileId) => RestoreDataAccess.DeleteRestoreFile(restoreFileId);

        /// <summary>Stores the report and completes its restore; completedTime null means now.</summary>
        public void CompleteRestore(RestoreReport report, DateTime? completedTime)
        {
            // The completion time is set before the insert, and the state changes only after the
            // report is stored.
            report.CompletedTime = completedTime ?? DateTime.UtcNow;
            RestoreDataAccess.InsertRestoreReport(report);
            RestoreDataAccess.UpdateRestoreState(report.RestoreId, RestoreState.Completed);
        }

        public RestoreReport GetCompletedRestoreReport(int restoreId) => RestoreDataAccess.GetRestoreReport(restoreId);

        public string GetRestoreSourceDatacenter(int restoreId) => RestoreDataAccess.GetRestore(restoreId)?.SourceDatacenter;

        /// <summary>The restore; a remote one's source machine is in another datacenter and is not read here.</summary>
        public Restore GetRestore(int restoreId, bool isRemote)
        {
            Restore restore = RestoreDataAccess.GetRestore(restoreId);
            if (restore != null)
            {
                restore.DestinationMachine = AgentDataAccess.GetMachineAgent(restore.DestinationMachineId);
                if (!isRemote) restore.SourceMachine = AgentDataAccess.GetMachineAgent(restore.BackupMachineId);
            }
            return restore;
        }

        /// <summary>Asks the destination agent to start a new restore.</summary>
        public void StartRestore(int restoreId, string encryptedPassword)
        {
            // Read as remote, since only the destination machine is needed to send the command.
            Restore restore = GetRestore(restoreId, true);
            // Only a Created restore can start; a completed one gives, for example, "Restore 7
            // cannot be started while it is Completed".
            if (restore == null || restore.State != RestoreState.Created)
                throw new DorrevioException(ERROR_CODE.DORREVIO_INVALIDARGS, $"Restore {restoreId} cannot be started" + (restore == null ? "" : $" while it is {restore.State}"));
            // Status is a string compared with the enum name "Online"; any other value counts as
            // offline.
            if (restore.DestinationMachine.Status != AgentStatus.Online.ToString())
                throw new DorrevioException(ERROR_CODE.DORREVIO_INVALIDARGS, APIErrors.AGENT_OFFLINE);

            PostToDestination(restore, "StartRestore", new { restore.RestoreId, restore.BackupId, restore.DestinationPath, restore.OverwriteFiles, EncryptedPassword = encryptedPassword });
            // The state moves to StartRequested only after the event is posted, so a post that
            // throws leaves the restore Created and still startable.
            RestoreDataAccess.UpdateRestoreState(restoreId, RestoreState.StartRequested);
        }

        public void StopRestore(int restoreId)
        {
            // Unlike StartRestore, any state is accepted here; the restore must exist, and it is
            // marked Stopped after the post.
            PostToDestination(GetRestore(restoreId, true), "StopRestore", new { RestoreId = restoreId });
            RestoreDataAccess.UpdateRestoreState(restoreId, RestoreState.Stopped);
        }

        public void UpdateRestoreState(int restoreId, RestoreState state) => RestoreDataAccess.UpdateRestoreState(restoreId, state);

        private static void PostToDestination(Restore restore, string eventName, object data)
        {
            // The event goes to the destination agent's key with a fresh GUID string and the data
            // as JSON, for example {"RestoreId":7} for a stop.
            RSEDataAccess.PostEvent(restore.DestinationMachine.AgentKey, eventName, Guid.NewGuid().ToString(), JsonConvert.SerializeObject(data));
        }
    }
}
