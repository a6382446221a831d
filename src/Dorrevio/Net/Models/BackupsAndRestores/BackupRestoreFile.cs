/*
 * A file path named in a backup or restore, tagged as one to include or one to exclude.
 */
namespace Dorrevio.Net.Models.BackupsAndRestores
{
    public enum FileEnum
    {
        InclusionFile,
        ExclusionFile
    }

    public class BackupRestoreFile
    {
        public string FilePath { get; set; }
        public FileEnum FileType { get; set; }
    }
}
