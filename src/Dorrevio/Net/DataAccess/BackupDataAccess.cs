using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.Models.Activity;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.DataAccess
{
    public static class BackupDataAccess
    {
        public static Backup GetBackup(int backupId)
        {
            using (var connection = Database.Open())
            {
                return connection.QueryFirstOrDefault<Backup>("SELECT * FROM Backups WHERE ID = @backupId", new { backupId });
            }
        }

        /// <summary>
        /// The agent's restores (to it) and backups (of it); the parent of a restore is its
        /// backup, the parent of a backup is the agent.
        /// </summary>
        public static List<ActivityItem> GetSystemActivity(int machineAgentId)
        {
            using (var connection = Database.Open())
            {
                return connection.Query<ActivityItem>(@"
                    SELECT r.RestoreId AS ID, 'Restore' AS Type, r.State AS CurrentState, b.IsDeleted AS IsActivityParentDeleted
                    FROM Restores r JOIN Backups b ON b.ID = r.BackupId WHERE r.DestinationMachineId = @machineAgentId
                    UNION ALL
                    SELECT b.ID, 'Backup', b.State, a.IsDeleted
                    FROM Backups b JOIN MachineAgents a ON a.ID = b.MachineAgentId WHERE b.MachineAgentId = @machineAgentId",
                    new { machineAgentId }).ToList();
            }
        }
    }
}
