/*
 * Eight categories, numbered 0 through 7 in declaration order.
 */
namespace PCStorageGuard.Core.Models;

public enum ScanCategory
{
    Dashboard,
    QuickScan,
    SafeCleanupPreview,
    LargeFiles,
    Duplicates,
    DownloadsReview,
    StartupApps,
    CleanupHistory
}
