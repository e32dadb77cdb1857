/*
 * Turns a finished scan into a plain-text report. It first asks ReviewPreviewBuilder for the
 * review rows. It then writes a header with the timestamps and duration, a summary of the scan
 * totals, a fixed safety notice, and one two-line entry per review row. Every size goes through
 * the same 1024-based formatter.
 */
using PCStorageGuard.Core.Models;
using System.Text;
using PCStorageGuard.Core.Review;

namespace PCStorageGuard.Core.Reports;

public sealed class TextScanReportBuilder
{
    private readonly ReviewPreviewBuilder _reviewPreviewBuilder = new();

    public string Build(ReadOnlyScanReport scanReport)
    {
        ArgumentNullException.ThrowIfNull(scanReport);

        var preview = _reviewPreviewBuilder.Build(scanReport);
        // Duration is the span between the report's own two timestamps; anything under one second
        // is shown in milliseconds, so 0.4 s becomes "400 ms" and 2.5 s becomes "2.5 seconds".
        var scanDuration = scanReport.FinishedAt - scanReport.StartedAt;

        var builder = new StringBuilder();
        builder.AppendLine("PC Storage Guard");
        builder.AppendLine("Read-Only Storage Review Report");
        // The round-trip "O" format keeps the UTC offset, so start and finish stay comparable
        // across time zones.
        builder.AppendLine($"Started: {scanReport.StartedAt:O}");
        builder.AppendLine($"Finished: {scanReport.FinishedAt:O}");
        builder.AppendLine($"Scan duration: {FormatDuration(scanDuration)}");
        builder.AppendLine();
        builder.AppendLine("Summary");
        builder.AppendLine($"Folders scanned: {scanReport.Folders.Count:N0}");
        builder.AppendLine($"Files counted: {scanReport.TotalFiles:N0}");
        builder.AppendLine($"Total scanned: {FormatBytes(scanReport.TotalBytes)}");
        builder.AppendLine($"Skipped items: {scanReport.TotalSkippedItems:N0}");
        builder.AppendLine($"Review plan rows: {preview.Items.Count:N0}");
        builder.AppendLine();
        builder.AppendLine("Safety");
        builder.AppendLine("The scan itself was read-only.");
        builder.AppendLine("No cleanup, delete, move, or file-changing action runs automatically.");
        builder.AppendLine("Any approved Recycle Bin cleanup actions appear in Cleanup History.");
        builder.AppendLine();
        builder.AppendLine("Review Plan");

        if (preview.Items.Count == 0)
        {
            builder.AppendLine("No review-plan rows were found.");
        }
        else
        {
            foreach (var item in preview.Items)
            {
                // Every row ends with the fixed status "Needs review", and its explanation follows
                // on its own indented line.
                builder.AppendLine($"- {item.Title}: {item.ItemCount:N0} items, {FormatBytes(item.EstimatedBytes)}, {item.SafetyLevel}, Needs review");
                builder.AppendLine($"  {item.Explanation}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB, so 1536 gives "1.5 KB" and
    /// anything past 1024 TB stays in TB; zero or negative input never loops and stays in B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;

        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:N1} {units[unitIndex]}";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalSeconds < 1)
        {
            return $"{duration.TotalMilliseconds:N0} ms";
        }

        return $"{duration.TotalSeconds:N1} seconds";
    }
}
