/*
 * Immutable record types carry the result of scanning one folder: its size and item counts, plus
 * lists of large files, review groupings, duplicate candidates and warnings.
 */
namespace PCStorageGuard.Core.Models;

public sealed record FolderScanResult(
    string DisplayName,
    string Path,
    long TotalBytes,
    int FileCount,
    int DirectoryCount,
    int SkippedItemCount,
    IReadOnlyList<LargeFileResult> LargeFiles,
    IReadOnlyList<DownloadReviewBucket> ReviewBuckets,
    IReadOnlyList<DownloadReviewFile> ReviewFiles,
    IReadOnlyList<DuplicateCandidateFile> DuplicateCandidates,
    IReadOnlyList<string> Warnings)
{
    public static FolderScanResult Empty(string displayName, string path)
    {
        // All totals and counts start at zero, and every list is an empty collection rather than
        // null.
        return new FolderScanResult(displayName, path, 0, 0, 0, 0, [], [], [], [], []);
    }
}

public sealed record LargeFileResult(
    string Name,
    string Path,
    long SizeBytes,
    DateTimeOffset LastModifiedAt,
    string FolderDisplayName);
