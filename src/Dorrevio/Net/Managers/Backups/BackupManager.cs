using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.Managers.Backups
{
    public class BackupManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public BackupManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// The backup with its source machine, where the active user owns that machine; else null.
        /// One database holds the backups of every datacenter, so the datacenter does not narrow it.
        /// </summary>
        public Backup GetBackup(int backupId, string datacenter)
        {
            Backup backup = BackupDataAccess.GetBackup(backupId);
            if (backup == null) return null;
            backup.SourceMachine = AgentDataAccess.GetMachineAgent(backup.MachineAgentId);
            return _authorizationManager.UserOwnsAgent(backup.SourceMachine) ? backup : null;
        }

        public string GetAgentKeyForBackup(int backupId)
        {
            Backup backup = BackupDataAccess.GetBackup(backupId);
            return backup == null ? null : AgentDataAccess.GetMachineAgent(backup.MachineAgentId)?.AgentKey;
        }
    }
}
