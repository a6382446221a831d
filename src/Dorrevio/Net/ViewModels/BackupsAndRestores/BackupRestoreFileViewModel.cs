using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.ViewModels.BackupsAndRestores
{
    /// <summary>A path to include in, or exclude from, a restore.</summary>
    public class BackupRestoreFileViewModel
    {
        [Required]
        public string FilePath { get; set; }

        public static explicit operator BackupRestoreFile(BackupRestoreFileViewModel viewModel) => new BackupRestoreFile { FilePath = viewModel.FilePath };
    }
}
