/*
 * Builds the review rows for a scan report: at most three, always in the order large files,
 * Downloads, duplicates. Each row is added only when its count is above zero, and each is marked
 * "Review First". When there is nothing to review, the report holds an empty list.
 */
using PCStorageGuard.Core.Models;

namespace PCStorageGuard.Core.Review;

public sealed class ReviewPreviewBuilder
{
    public ReviewPreviewReport Build(ReadOnlyScanReport scanReport)
    {
        ArgumentNullException.ThrowIfNull(scanReport);

        var items = new List<ReviewPreviewItem>();

        if (scanReport.LargeFiles.Count > 0)
        {
            items.Add(new ReviewPreviewItem(
                "Large files to review",
                "Review First",
                scanReport.LargeFiles.Sum(file => file.SizeBytes),
                scanReport.LargeFiles.Count,
                "Large files can explain storage pressure, but they may be important personal or work files."));
        }

        if (scanReport.ReviewFileCount > 0)
        {
            items.Add(new ReviewPreviewItem(
                "Downloads folder review",
                "Review First",
                scanReport.ReviewBytes,
                scanReport.ReviewFileCount,
                "Downloads often contain installers, archives, and older files that should be reviewed before any later action."));
        }

        // This row is added based on the group count, but it shows the candidate file count and
        // the recoverable-byte figure from the report.
        if (scanReport.DuplicateCandidateGroupCount > 0)
        {
            items.Add(new ReviewPreviewItem(
                "Possible duplicate candidates",
                "Review First",
                scanReport.PossibleDuplicateRecoverableBytes,
                scanReport.DuplicateCandidateFileCount,
                "Candidates are matched by name and size only. Exact verification must happen before any future action."));
        }

        return new ReviewPreviewReport(items);
    }
}
