/*
 * Immutable record of a scan's byte totals and counts.
 */
namespace PCStorageGuard.Core.Models;

public sealed record ScanSummary(
    long TotalBytesScanned,
    long SafeToCleanBytes,
    long ReviewFirstBytes,
    int LargeFileCount,
    int ExactDuplicateGroupCount,
    int StartupAppCount)
{
    /// <summary>
    /// One shared instance with all six values set to zero.
    /// </summary>
    public static ScanSummary Empty { get; } = new(0, 0, 0, 0, 0, 0);
}
