/*
 * Immutable record holding one category's file count, total bytes, and counts past four age
 * thresholds.
 */
namespace PCStorageGuard.Core.Models;

public sealed record DownloadReviewBucket(
    string Category,
    int FileCount,
    long TotalBytes,
    int OlderThan30DaysCount,
    int OlderThan90DaysCount,
    int OlderThan180DaysCount,
    int OlderThan365DaysCount);
