using System.Collections.Generic;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models.Activity;

namespace Dorrevio.Net.Managers.Activity
{
    public class ActivityManager
    {
        /// <summary>The agent's restores and backups with their states.</summary>
        public List<ActivityItem> GetSystemActivity(int machineAgentId)
        {
            return BackupDataAccess.GetSystemActivity(machineAgentId);
        }
    }
}
