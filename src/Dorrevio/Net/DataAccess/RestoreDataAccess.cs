/*
 * Persists restores, their file lists and their reports, each call a single statement on its own
 * connection. Inserts return the new id through last_insert_rowid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;

namespace Dorrevio.Net.DataAccess
{
    public static class RestoreDataAccess
    {
        public static int InsertRestore(Restore restore)
        {
            using (var connection = Database.Open())
            {
                // State goes in as the enum name, and the new RestoreId comes back from
                // last_insert_rowid.
                return connection.ExecuteScalar<int>(@"INSERT INTO Restores (BackupId, BackupMachineId, DestinationMachineId, BackupConfigurationId,
                    BackupConfigurationName, SourceDatacenter, DestinationPath, OverwriteFiles, State) VALUES (@BackupId, @BackupMachineId,
                    @DestinationMachineId, @BackupConfigurationId, @BackupConfigurationName, @SourceDatacenter, @DestinationPath, @OverwriteFiles, @State);
                    SELECT last_insert_rowid();",
                    new { restore.BackupId, restore.BackupMachineId, restore.DestinationMachineId, restore.BackupConfigurationId,
                        restore.BackupConfigurationName, restore.SourceDatacenter, restore.DestinationPath, restore.OverwriteFiles,
                        State = restore.State.ToString() });
            }
        }

        public static Restore GetRestore(int restoreId)
        {
            using (var connection = Database.Open())
            {
                // Keyed on RestoreId, not ID; null when there is no such restore.
                return connection.QueryFirstOrDefault<Restore>("SELECT * FROM Restores WHERE RestoreId = @restoreId", new { restoreId });
            }
        }

        public static void UpdateRestoreState(int restoreId, RestoreState state)
        {
            using (var connection = Database.Open())
            {
                // Stored as the enum name, matching InsertRestore; an unknown id updates nothing.
                connection.Execute("UPDATE Restores SET State = @State WHERE RestoreId = @restoreId", new { restoreId, State = state.ToString() });
            }
        }

        public static int InsertRestoreFile(RestoreFile file)
        {
            using (var connection = Database.Open())
            {
                // ParentId is the restore's id, which GetRestoreFiles filters on.
                return connection.ExecuteScalar<int>(@"INSERT INTO RestoreFiles (ParentId, FilePath, FileType) VALUES (@ParentId, @FilePath, @FileType);
                    SELECT last_insert_rowid();", file);
            }
        }

        public static List<RestoreFile> GetRestoreFiles(int restoreId, FileEnum fileType)
        {
            using (var connection = Database.Open())
            {
                // Dapper sends the FileEnum as its underlying number, and ordering by ID returns
                // files in insertion order.
                return connection.Query<RestoreFile>("SELECT * FROM RestoreFiles WHERE ParentId = @restoreId AND FileType = @fileType ORDER BY ID",
                    new { restoreId, fileType }).ToList();
            }
        }

        public static int DeleteRestoreFile(int restoreFileId)
        {
            using (var connection = Database.Open())
            {
                // Returns the number of rows removed, 0 when the id is unknown.
                return connection.Execute("DELETE FROM RestoreFiles WHERE ID = @restoreFileId", new { restoreFileId });
            }
        }

        public static void InsertRestoreReport(RestoreReport report)
        {
            using (var connection = Database.Open())
            {
                // INSERT OR REPLACE replaces a row that clashes on a unique key instead of
                // failing, so where RestoreId is unique a second report overwrites the first.
                connection.Execute(@"INSERT OR REPLACE INTO RestoreReports (RestoreId, NumFilesRestored, NumBytesRestored, NumErrors, ErrorReason, CompletedTime)
                    VALUES (@RestoreId, @NumFilesRestored, @NumBytesRestored, @NumErrors, @ErrorReason, @CompletedTime)", report);
            }
        }

        public static RestoreReport GetRestoreReport(int restoreId)
        {
            using (var connection = Database.Open())
            {
                // Null until a report has been stored.
                return connection.QueryFirstOrDefault<RestoreReport>("SELECT * FROM RestoreReports WHERE RestoreId = @restoreId", new { restoreId });
            }
        }
    }
}
