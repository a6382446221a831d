/*
 * View models for restores. Restore2ViewModel works both ways. As input it is checked by its range
 * rules and by Validate, which looks the backup up. As output it is built from a Restore model,
 * with the source machine's name and the state added after CopyTo. RestoreViewModel does the same
 * for listings and also adds the destination machine's name. The report, file and action types are
 * plain request or answer shapes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models.BackupsAndRestores;
using Dorrevio.Net.Models.Restores;
using Dorrevio.Net.Utility;
using Dorrevio.Net.ViewModels.BackupsAndRestores;

namespace Dorrevio.Net.ViewModels.Restore
{
    public class Restore2ViewModel : IValidatableObject
    {
        public int RestoreId { get; set; }
        [Range(1, int.MaxValue)]
        public int BackupId { get; set; }
        /// <summary>Where the backup is; absent means this datacenter.</summary>
        public string BackupDatacenter { get; set; }
        [Range(1, int.MaxValue)]
        public int DestinationMachineId { get; set; }
        public string DestinationPath { get; set; }
        public bool OverwriteFiles { get; set; }
        /// <summary>
        /// Each entry of Inclusions and Exclusions needs a FilePath; the annotations allow a null
        /// list.
        /// </summary>
        public List<BackupRestoreFileViewModel> Inclusions { get; set; }
        public List<BackupRestoreFileViewModel> Exclusions { get; set; }
        public int BackupMachineId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public string SourceDatacenter { get; set; }
        public string SourceMachineName { get; set; }
        public string State { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Looks the backup up by id through BackupDataAccess each time the model is validated.
            // The error is keyed to BackupId so it is reported under that member; for example,
            // BackupId 42 with no backup gives "Backup 42 does not exist".
            if (BackupDataAccess.GetBackup(BackupId) == null)
                yield return new ValidationResult($"Backup {BackupId} does not exist", new[] { nameof(BackupId) });
        }

        public static explicit operator Models.Restores.Restore(Restore2ViewModel viewModel) => viewModel.CopyTo<Models.Restores.Restore>();

        public static explicit operator Restore2ViewModel(Models.Restores.Restore restore)
        {
            Restore2ViewModel viewModel = restore.CopyTo<Restore2ViewModel>();
            // The ?. operator leaves SourceMachineName null when the restore has no source
            // machine; State is sent as the enum's ToString text.
            viewModel.SourceMachineName = restore.SourceMachine?.MachineName;
            viewModel.State = restore.State.ToString();
            return viewModel;
        }
    }

    public class RestoreFileViewModel
    {
        public int ParentId { get; set; }
        [Required]
        public string FilePath { get; set; }
        public FileEnum FileType { get; set; }

        public static explicit operator RestoreFile(RestoreFileViewModel viewModel) => viewModel.CopyTo<RestoreFile>();
    }

    public class RestoreReportViewModel
    {
        /// <summary>
        /// Required here only rejects a missing report object.
        /// </summary>
        [Required]
        public RestoreReport RestoreReportDetails { get; set; }
    }

    public class ShowRestoreReportViewModel
    {
        public int RestoreId { get; set; }
        public long NumFilesRestored { get; set; }
        public long NumBytesRestored { get; set; }
        public int NumErrors { get; set; }
        public string ErrorReason { get; set; }
        public DateTime CompletedTime { get; set; }

        public static explicit operator ShowRestoreReportViewModel(RestoreReport report) => report.CopyTo<ShowRestoreReportViewModel>();
    }

    public class RestoreViewModel
    {
        public int RestoreId { get; set; }
        public int BackupId { get; set; }
        public int BackupMachineId { get; set; }
        public int DestinationMachineId { get; set; }
        public string BackupConfigurationName { get; set; }
        public string SourceDatacenter { get; set; }
        public string SourceMachineName { get; set; }
        public string DestinationMachineName { get; set; }
        public string DestinationPath { get; set; }
        public string State { get; set; }

        public static explicit operator RestoreViewModel(Models.Restores.Restore restore)
        {
            RestoreViewModel viewModel = restore.CopyTo<RestoreViewModel>();
            // Same steps as Restore2ViewModel's operator, plus the destination name. The null
            // check passes a null CopyTo result back without touching its members.
            if (viewModel != null)
            {
                viewModel.SourceMachineName = restore.SourceMachine?.MachineName;
                viewModel.DestinationMachineName = restore.DestinationMachine?.MachineName;
                viewModel.State = restore.State.ToString();
            }
            return viewModel;
        }
    }

    public class RestoreActionRequestViewModel
    {
        [Range(1, int.MaxValue)]
        public int Id { get; set; }
        /// <summary>
        /// Action is checked here only for presence, and Id must be at least 1; EncryptedPassword
        /// is optional.
        /// </summary>
        [Required]
        public string Action { get; set; }
        public string EncryptedPassword { get; set; }
    }
}
