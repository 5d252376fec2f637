/*
 * Copies files from a folder on an SMB share into a bucket through the API client, optionally
 * announcing each one on a topic, then deletes or moves the source file. Execute lists the files
 * matching the semicolon-separated wildcards and removes duplicates. It can keep only the files
 * changed since the stored last run, then uploads each one. IsInRun decides that time window, and
 * MoveFile places the moved files. The state loaded in the constructor holds the start time of the
 * last run, and it is written back only when at least one file was found.
 */
using Misadex.IntegrationHub.Models;
using Serilog;
using System.Text.Json;

namespace Misadex.IntegrationHub.Arms.SmbGetter
{
    public class SmbGetter
    {
        private readonly SmbGetterConfig _config;
        private readonly OrkApiClient _apiClient;
        private readonly ArmHeartbeatTracker _heartbeatTracker;
        private readonly SmbGetterState _state;

        public SmbGetter(SmbGetterConfig config, OrkApiClient apiClient, ArmHeartbeatTracker heartbeatTracker)
        {
            _config = config;
            _apiClient = apiClient;
            _heartbeatTracker = heartbeatTracker;
            // State is read from the server once per instance, so each new instance sees the time
            // saved by the previous run.
            _state = apiClient.GetState<SmbGetterState>().Result;
        }

        public async Task Execute()
        {
            Log.Verbose("== Enter " + nameof(Execute) + "()");
            // Taken before listing, so files written while this run works fall after runStart and
            // are picked up by the next run, whose window starts at this time.
            var runStart = DateTimeOffset.UtcNow;

            List<FileInfo> files = new List<FileInfo>();

            var searchOption = new EnumerationOptions()
            {
                RecurseSubdirectories = _config.SearchRecursive,
                MatchCasing = _config.WildcardPatternsAreCaseSensitive ? MatchCasing.CaseSensitive : MatchCasing.CaseInsensitive,
                ReturnSpecialDirectories = false,
                MatchType = MatchType.Simple,
                IgnoreInaccessible = true,
            };

            var info = new DirectoryInfo(_config.SmbSharePath);

            Log.Verbose($"Searching path {_config.SmbSharePath} with options: {searchOption}");

            // An empty setting means every file; a setting like "*.csv; *.xml" is split on
            // semicolons, trimmed and searched pattern by pattern, with results appended; a
            // setting of only semicolons yields no patterns and so no files.
            if (_config.WildcardPatterns.Length > 0)
            {
                var patterns = _config.WildcardPatterns.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim());

                foreach (var pattern in patterns)
                {
                    files.AddRange(info.GetFiles(pattern, searchOption));
                    Log.Verbose($"Found {files.Count} files after filtering on wildcard '{pattern}'");
                }
            }
            else
            {
                files.AddRange(info.GetFiles("*", searchOption));
                Log.Verbose($"Found {files.Count} files (no wildcards) definded");
            }

            // Overlapping wildcards can return the same file more than once
            files = files.DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();

            if (_config.OnlyModifiedSinceLastRun)
            {
                // With no saved time the lower bound is DateTimeOffset.MinValue, so the first run
                // takes every file not changed after runStart.
                var limit = _state.LastExecution ?? DateTimeOffset.MinValue;
                Log.Verbose($"Limiting files written or created after {limit} and up to {runStart}");
                files = files.Where(p => IsInRun(p, limit, runStart)).ToList();
            }

            Log.Verbose($"Found {files.Count} files after filtering on modified date");

            foreach (var file in files)
            {
                Log.Information($"Saving file {file} to Minio bucket {_config.DestinationBucketName}");

                var mimeType = MimeTypes.GetMimeType(file.Name);

                // The using block closes the stream before the file is deleted or moved below; if
                // the upload or message send throws, Execute stops before this file is deleted or
                // moved and the state is not saved.
                await using (var stream = file.OpenRead())
                {
                    await _apiClient.UploadFile(_config.DestinationBucketName, file.FullName, mimeType, stream, _config.CompressDataForUpload);

                    var payloadMeta = new PayloadFileMetadata(_config.DestinationBucketName, file.Name);

                    // A message is sent only when a topic is set, and its payload names the bucket
                    // and the file's short name.
                    if (!string.IsNullOrWhiteSpace(_config.MessageToOrkTopic))
                    {
                        await _apiClient.SendMessage(Guid.NewGuid(), _config.MessageToOrkTopic,
                            TopicType.Robot, JsonSerializer.SerializeToNode(payloadMeta)!.AsObject(), PayloadFileMetadata.PayloadType);

                        _heartbeatTracker.TrackMessageSent();
                    }
                }

                if (_config.DeleteSourceFilesAfterTransfer)
                {
                    Log.Information($"Deleting file {file} from share");
                    file.Delete();
                }
                else if (!string.IsNullOrWhiteSpace(_config.MoveSourceFilesAfterTransferTo))
                {
                    moveTransferred(file);
                }
            }

            // When no file is found the saved time stays as it was, so the next run's window still
            // starts at the older time.
            if (files.Count > 0)
            {
                await updateState(runStart);
            }
        }

        // The last write has to be inside the run - files edited afterwards, or files still
        // being written when the run starts, are left for the next run instead of race-ing it.
        public static bool IsInRun(FileInfo file, DateTimeOffset previousRunStart, DateTimeOffset runStart)
        {
            // Whichever of creation and last write is later counts as the file's change time.
            var lastChange = file.LastWriteTimeUtc > file.CreationTimeUtc ? file.LastWriteTimeUtc : file.CreationTimeUtc;

            // The lower bound is exclusive and the upper inclusive: with a previous start of 10:00
            // and runStart 10:05, a file changed at 10:05 is taken now and one changed at 10:00,
            // already taken last run, is not.
            return lastChange > previousRunStart.UtcDateTime && lastChange <= runStart.UtcDateTime;
        }

        // Mirror the file's folder structure under the target folder, keeping it unique if it already exists there.
        public static string MoveFile(FileInfo file, string sourceFolder, string targetFolder, DateTime now)
        {
            // For source S, a file in S\a and target T, the relative folder is "a" and the file
            // goes to T\a; a file directly in S gives ".", which GetFullPath folds away.
            var relativeFolder = Path.GetRelativePath(sourceFolder, file.DirectoryName!);
            var targetFolderForFile = Path.GetFullPath(Path.Combine(targetFolder, relativeFolder));

            Directory.CreateDirectory(targetFolderForFile);

            var target = Path.Combine(targetFolderForFile, file.Name);
            var suffix = now.ToString("yyyyMMdd-HHmmssfff");
            var counter = 1;

            // report.txt becomes report_<stamp>.txt, then report_<stamp>-2.txt, -3 and so on until
            // a free name is found; the stamp is the caller's time to the millisecond.
            while(File.Exists(target))
            { 
                var attemptSuffix = counter == 1 ? suffix : $"{suffix}-{counter}";
                target = Path.Combine(targetFolderForFile, $"{Path.GetFileNameWithoutExtension(file.Name)}_{attemptSuffix}{file.Extension}");
                counter++;
            }

            file.MoveTo(target);

            return target;
        }

        private void moveTransferred(FileInfo file)
        {
            try
            {
                // MoveTo points the FileInfo at its new place, so the source is taken first.
                var source = file.FullName;
                var moved = MoveFile(file, _config.SmbSharePath, _config.MoveSourceFilesAfterTransferTo.Trim(), DateTime.Now);
                Log.Information($"Moved file {source} to {moved}");
            }
            catch (Exception e)
            {
                Log.Error(e, $"File {file} was transferred but could not be moved to {_config.MoveSourceFilesAfterTransferTo}. It will be transferred again on the next run");
            }
        }

        private async Task updateState(DateTimeOffset runStart)
        {
            _state.LastExecution = runStart;

            Log.Information("Sending updated state to server");
            await _apiClient.SetState(_state);
        }
    }
}
