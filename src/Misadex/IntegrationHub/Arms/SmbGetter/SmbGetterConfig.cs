/*
 * Holds the SMB getter settings and checks them before the arm runs. ConfigurationError returns
 * the first problem it finds as a message, or null when the settings work together. The share must
 * be set, and something must keep files from being sent again on every run. A move target must be
 * a full path, must differ from the share, and must lie outside it when subfolders are searched.
 */
using Misadex.IntegrationHub.Models.ArmImplementation;

namespace Misadex.IntegrationHub.Arms.SmbGetter
{
    [WritesToDataHub(MutatesData: false)]
    public class SmbGetterConfig : PeriodicArmBaseConfig
    {
        public required string SmbSharePath { get; set; }
        public required string DestinationBucketName { get; set; }
        public string WildcardPatterns { get; set; } = string.Empty;
        public bool WildcardPatternsAreCaseSensitive { get; set; } = false;
        public bool SearchRecursive { get; set; } = false;
        public bool OnlyModifiedSinceLastRun { get; set; } = false;
        public bool DeleteSourceFilesAfterTransfer { get; set; } = false;
        public string MoveSourceFilesAfterTransferTo { get; set; } = string.Empty;
        public bool CompressDataForUpload { get; set; } = true;

        /// <summary>
        /// What is wrong in the configuration, if anything.
        /// </summary>
        public string? ConfigurationError()
        {
            if (string.IsNullOrWhiteSpace(SmbSharePath)) return "SmbSharePath is empty.";

            var target = MoveSourceFilesAfterTransferTo.Trim();

            // With the default values this check fails, so at least one of the three settings must
            // be given.
            if (!DeleteSourceFilesAfterTransfer && !OnlyModifiedSinceLastRun && target.Length == 0)
            {
                // Nothing else stops a file from being transferred over and over.
                return "Nothing stops a file from being transferred again on every run. " +
                    "Set DeleteSourceFilesAfterTransfer, MoveSourceFilesAfterTransferTo or OnlyModifiedSinceLastRun.";
            }

            // Past this point a move target is set.
            if (target.Length == 0) return null;

            if (DeleteSourceFilesAfterTransfer)
            {
                return "DeleteSourceFilesAfterTransfer and MoveSourceFilesAfterTransferTo are both set. Choose one.";
            }
            if (!Path.IsPathFullyQualified(target))
            {
                // Relative to where the arm happens to be running from.
                return "MoveSourceFilesAfterTransferTo '" + target + "' is not a full path.";
            }

            var source = withSeparator(SmbSharePath);
            var move = withSeparator(target);

            if (string.Equals(source, move, StringComparison.OrdinalIgnoreCase))
            {
                return "MoveSourceFilesAfterTransferTo is the folder the files are read from.";
            }
            // withSeparator turns C:\in into C:\in\, so C:\inbox is not treated as lying inside
            // C:\in.
            if (SearchRecursive && move.StartsWith(source, StringComparison.OrdinalIgnoreCase))
            {
                // Read again on the next run, moved again, and eventually at a path longer than the share can hold.
                return "MoveSourceFilesAfterTransferTo is inside SmbSharePath and SearchRecursive is set, " +
                    "so moved files would be read again.";
            }

            return null;
        }

        /// <summary>
        /// GetFullPath resolves relative paths against the current directory, and trailing
        /// separators are reduced to exactly one.
        /// </summary>
        private static string withSeparator(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())) + Path.DirectorySeparatorChar;
    }
}
