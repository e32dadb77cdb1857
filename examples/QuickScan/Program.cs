/*
 * Scans the folders named on the command line, prints the report as text, then prints each
 * review-plan item built from that same report with its title, category and next step.
 */
using PCStorageGuard.Core.Models;
using PCStorageGuard.Core.Reports;
using PCStorageGuard.Core.Review;
using PCStorageGuard.Core.Scanning;

if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project examples/QuickScan -- <folder> [<folder> ...]");
    // Exit code 1 means no folders were given. A finished run returns 0.
    return 1;
}

// Each folder is named after itself, so a folder named Downloads gets the downloads review.
var targets = args
    .Select(path => new ScanTarget(Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))), path))
    .ToList();
var report = await new ReadOnlyFolderScanner().ScanAsync(targets);

Console.Write(new TextScanReportBuilder().Build(report));
Console.WriteLine();
foreach (var item in new ReviewPlanBuilder().Build(report))
{
    Console.WriteLine($"{item.Title}: {item.Category}; next step: {item.NextStep}");
}

return 0;
