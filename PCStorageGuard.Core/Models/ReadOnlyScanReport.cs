/*
 * Rolls the scan results of each folder up into totals and sorted lists for the whole report.
 * Every aggregate is a computed property, so each read reruns its LINQ query over Folders. Several
 * totals also rebuild ReviewBuckets or DuplicateCandidateGroups each time they are read. Duplicate
 * groups match files by content hash when one is present, and otherwise by name, extension and
 * size.
 */
namespace PCStorageGuard.Core.Models;

public sealed record ReadOnlyScanReport(
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<FolderScanResult> Folders)
{
    /// <summary>
    /// Both timestamps are MinValue and there are no folders, so every total is zero and every list
    /// is empty.
    /// </summary>
    public static ReadOnlyScanReport Empty { get; } = new(
        DateTimeOffset.MinValue,
        DateTimeOffset.MinValue,
        Array.Empty<FolderScanResult>());

    public long TotalBytes => Folders.Sum(folder => folder.TotalBytes);

    public int TotalFiles => Folders.Sum(folder => folder.FileCount);

    public int TotalDirectories => Folders.Sum(folder => folder.DirectoryCount);

    public int TotalSkippedItems => Folders.Sum(folder => folder.SkippedItemCount);

    public IReadOnlyList<LargeFileResult> LargeFiles =>
        Folders
            .SelectMany(folder => folder.LargeFiles)
            .OrderByDescending(file => file.SizeBytes)
            .ToList();

    /// <summary>
    /// Buckets with the same Category in different folders merge into one by summing every count
    /// and size. For example, Documents buckets of 3 files and 5 files become one bucket of 8
    /// files.
    /// </summary>
    public IReadOnlyList<DownloadReviewBucket> ReviewBuckets =>
        Folders
            .SelectMany(folder => folder.ReviewBuckets)
            .GroupBy(bucket => bucket.Category)
            .Select(group => new DownloadReviewBucket(
                group.Key,
                group.Sum(bucket => bucket.FileCount),
                group.Sum(bucket => bucket.TotalBytes),
                group.Sum(bucket => bucket.OlderThan30DaysCount),
                group.Sum(bucket => bucket.OlderThan90DaysCount),
                group.Sum(bucket => bucket.OlderThan180DaysCount),
                group.Sum(bucket => bucket.OlderThan365DaysCount)))
            .OrderByDescending(bucket => bucket.TotalBytes)
            .ToList();

    public IReadOnlyList<DownloadReviewFile> ReviewFiles =>
        Folders
            .SelectMany(folder => folder.ReviewFiles)
            .OrderByDescending(file => file.SizeBytes)
            .ToList();

    public int ReviewFileCount => ReviewBuckets.Sum(bucket => bucket.FileCount);

    public long ReviewBytes => ReviewBuckets.Sum(bucket => bucket.TotalBytes);

    /// <summary>
    /// Only the 90-day column counts as old here. The 30, 180 and 365-day counts are not used.
    /// </summary>
    public int OldReviewFileCount => ReviewBuckets.Sum(bucket => bucket.OlderThan90DaysCount);

    /// <summary>
    /// Groups with a single file are dropped. A group counts as verified only when every file in it
    /// has a hash. The group's size comes from its first file, which the key makes equal to the
    /// others.
    /// </summary>
    public IReadOnlyList<DuplicateCandidateGroup> DuplicateCandidateGroups =>
        Folders
            .SelectMany(folder => folder.DuplicateCandidates)
            .GroupBy(BuildDuplicateKey)
            .Where(group => group.Count() > 1)
            .Select(group => new DuplicateCandidateGroup(
                group.Key,
                group.First().SizeBytes,
                group.OrderBy(file => file.Path).ToList(),
                group.All(file => !string.IsNullOrWhiteSpace(file.ContentHashSha256))))
            .OrderByDescending(group => group.PossibleRecoverableBytes)
            .ToList();

    public int DuplicateCandidateGroupCount => DuplicateCandidateGroups.Count;

    public int DuplicateCandidateFileCount => DuplicateCandidateGroups.Sum(group => group.FileCount);

    public long PossibleDuplicateRecoverableBytes => DuplicateCandidateGroups.Sum(group => group.PossibleRecoverableBytes);

    /// <summary>
    /// The "verified" and "candidate" prefixes keep hashed and unhashed files from ever sharing a
    /// group. Names are trimmed and lowercased, so "Report.PDF" and "report.pdf" of 1000 bytes both
    /// give "candidate|report|.pdf|1000".
    /// </summary>
    private static string BuildDuplicateKey(DuplicateCandidateFile file)
    {
        if (!string.IsNullOrWhiteSpace(file.ContentHashSha256))
        {
            return $"verified|{Path.GetExtension(file.Name).Trim().ToLowerInvariant()}|{file.SizeBytes}|{file.ContentHashSha256}";
        }

        return $"candidate|{Path.GetFileNameWithoutExtension(file.Name).Trim().ToLowerInvariant()}|{Path.GetExtension(file.Name).Trim().ToLowerInvariant()}|{file.SizeBytes}";
    }

}
