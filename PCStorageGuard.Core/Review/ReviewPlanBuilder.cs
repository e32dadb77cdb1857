/*
 * Converts the preview rows from ReviewPreviewBuilder into ReviewPlanItem records in the same
 * order. Each keeps its title, safety level, size, count and explanation, and gains a category and
 * a next step, both derived from the title. Every item starts with the status "Ready".
 */
using PCStorageGuard.Core.Models;

namespace PCStorageGuard.Core.Review;

public sealed class ReviewPlanBuilder
{
    private readonly ReviewPreviewBuilder _reviewPreviewBuilder = new();

    public IReadOnlyList<ReviewPlanItem> Build(ReadOnlyScanReport scanReport)
    {
        ArgumentNullException.ThrowIfNull(scanReport);

        var preview = _reviewPreviewBuilder.Build(scanReport);

        return preview.Items
            .Select(item => new ReviewPlanItem(
                item.Title,
                GetCategory(item.Title),
                item.SafetyLevel,
                item.EstimatedBytes,
                item.ItemCount,
                "Ready",
                GetNextStep(item.Title),
                item.Explanation))
            .ToList();
    }

    /// <summary>
    /// Checks substrings in a fixed order and returns on the first match, so "Large files to
    /// review" maps to "Large files" and "Possible duplicate candidates" to "Duplicates"; a title
    /// matching none gets "Storage review". GetNextStep uses the same checks in the same order,
    /// which keeps category and next step paired.
    /// </summary>
    private static string GetCategory(string title)
    {
        if (title.Contains("Large files", StringComparison.OrdinalIgnoreCase))
        {
            return "Large files";
        }

        if (title.Contains("Downloads", StringComparison.OrdinalIgnoreCase))
        {
            return "Downloads";
        }

        if (title.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            return "Duplicates";
        }

        return "Storage review";
    }

    private static string GetNextStep(string title)
    {
        if (title.Contains("Large files", StringComparison.OrdinalIgnoreCase))
        {
            return "Open large-file review";
        }

        if (title.Contains("Downloads", StringComparison.OrdinalIgnoreCase))
        {
            return "Review downloads by type";
        }

        if (title.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            return "Verify exact duplicates";
        }

        return "Review grouped files";
    }
}
