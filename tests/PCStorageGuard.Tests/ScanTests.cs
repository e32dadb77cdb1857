/*
 * Checks the read-only scanner against small trees of real files built in a temp folder, which is
 * deleted after each test. The tests cover totals and a missing folder, the inclusive large-file
 * threshold, download buckets, duplicate grouping with content checks, and the review plan and
 * text report built from one report. Scans run through a blocking helper, so each test reads a
 * finished report.
 */
using PCStorageGuard.Core.Models;
using PCStorageGuard.Core.Reports;
using PCStorageGuard.Core.Review;
using PCStorageGuard.Core.Scanning;

namespace PCStorageGuard.Tests;

public sealed class ScanTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Blocks on the task's Result so the facts can stay synchronous. The scanner's own work is
    /// synchronous anyway.
    /// </summary>
    private static ReadOnlyScanReport Scan(params ScanTarget[] targets)
        => new ReadOnlyFolderScanner().ScanAsync(targets).Result;

    /// <summary>
    /// SetLength gives the file its full length without writing any content, so a file at the 100
    /// MiB threshold costs little to create.
    /// </summary>
    private string LargeFile(string relativePath, long length)
    {
        var path = _temp.File(relativePath);
        using var stream = File.OpenWrite(path);
        stream.SetLength(length);
        return path;
    }

    [Fact]
    public void Scan_counts_files_folders_and_bytes_and_skips_a_missing_folder()
    {
        // The byte total is 5 + 3 + 2 = 10. The directory count is 1 because only "sub" is
        // counted, not the target roots. The missing target adds one skipped item with zero bytes
        // and files.
        _temp.File("one/a.txt", "12345");
        _temp.File("one/sub/b.txt", "123");
        _temp.File("two/c.txt", "12");

        var report = Scan(
            new ScanTarget("One", Path.Combine(_temp.Path, "one")),
            new ScanTarget("Two", Path.Combine(_temp.Path, "two")),
            new ScanTarget("Missing", Path.Combine(_temp.Path, "missing")));

        Assert.Equal(3, report.TotalFiles);
        Assert.Equal(1, report.TotalDirectories);
        Assert.Equal(10, report.TotalBytes);
        Assert.Equal(1, report.TotalSkippedItems);
        var missing = report.Folders[2];
        Assert.Equal((0L, 0, 1), (missing.TotalBytes, missing.FileCount, missing.SkippedItemCount));
        Assert.Equal("Folder was not found or is not available.", Assert.Single(missing.Warnings));
    }

    [Fact]
    public void Large_files_start_at_100_MiB()
    {
        // One file exactly at the threshold and one a byte under it: only the first counts, so the
        // threshold is inclusive.
        LargeFile("big.iso", ReadOnlyFolderScanner.DefaultLargeFileThresholdBytes);
        LargeFile("almost.iso", ReadOnlyFolderScanner.DefaultLargeFileThresholdBytes - 1);

        var report = Scan(new ScanTarget("Videos", _temp.Path));

        Assert.Equal("big.iso", Assert.Single(report.LargeFiles).Name);
    }

    [Fact]
    public void Only_a_target_named_Downloads_gets_buckets_by_type_and_age()
    {
        // The last four numbers of each bucket count files past successive age limits. The
        // 100-day-old installer appears in the first two, the 400-day-old pdf in all four, and the
        // new files in none. The Documents bucket holds 2 + 1 = 3 bytes.
        File.SetLastWriteTime(_temp.File("setup.exe", "1234"), DateTime.Now.AddDays(-100));
        File.SetLastWriteTime(_temp.File("old.pdf", "12"), DateTime.Now.AddDays(-400));
        _temp.File("new.pdf", "1");
        _temp.File("notes.unknown", "1");

        var report = Scan(new ScanTarget("Downloads", _temp.Path), new ScanTarget("Documents", _temp.Path));

        // The same folder scanned under the name Documents gets no buckets or review files.
        Assert.Empty(report.Folders[1].ReviewBuckets);
        Assert.Empty(report.Folders[1].ReviewFiles);
        Assert.Equal(
            [
                new DownloadReviewBucket("Installers", 1, 4, 1, 1, 0, 0),
                new DownloadReviewBucket("Documents", 2, 3, 1, 1, 1, 1),
                new DownloadReviewBucket("Other files", 1, 1, 0, 0, 0, 0)
            ],
            report.ReviewBuckets);
        Assert.Equal(4, report.ReviewFiles.Count);
        Assert.Equal("setup.exe", report.ReviewFiles[0].Name);
    }

    [Fact]
    public void Same_name_and_size_with_equal_content_forms_one_verified_group()
    {
        // In "same" the two files match in name, size and content. In "other" they match in name
        // and size (5 bytes) but not in content, so no group is formed. Recoverable bytes are one
        // extra 5-byte copy.
        _temp.File("same/a/report.txt", "hello");
        _temp.File("same/b/report.txt", "hello");
        _temp.File("other/a/report.txt", "hello");
        _temp.File("other/b/report.txt", "world");

        var same = Scan(new ScanTarget("Documents", Path.Combine(_temp.Path, "same")));
        var other = Scan(new ScanTarget("Documents", Path.Combine(_temp.Path, "other")));

        var group = Assert.Single(same.DuplicateCandidateGroups);
        Assert.True(group.IsContentVerified);
        Assert.Equal(2, group.FileCount);
        Assert.Equal(5, same.PossibleDuplicateRecoverableBytes);
        Assert.Empty(other.DuplicateCandidateGroups);
    }

    [Fact]
    public void Names_that_differ_only_in_case_scan_and_form_one_verified_group()
    {
        // Both files can exist only on a case-sensitive file system. The grouping still treats the
        // two names as one.
        _temp.File("Photo.jpg", "same bytes");
        _temp.File("photo.jpg", "same bytes");

        var report = Scan(new ScanTarget("Pictures", _temp.Path));

        Assert.Equal(2, report.TotalFiles);
        var group = Assert.Single(report.DuplicateCandidateGroups);
        Assert.True(group.IsContentVerified);
        Assert.Equal(2, group.FileCount);
    }

    [Fact]
    public void Review_plan_and_text_report_list_the_same_rows()
    {
        // Downloads holds 3 + 4 + 4 = 11 bytes in 3 items, and the movie brings the file count to
        // 4. The duplicate row shows 4.0 B, one spare copy. The movie's 104857600 bytes display as
        // 100.0 MB, so the report divides by 1024 per unit.
        LargeFile("Videos/movie.mkv", ReadOnlyFolderScanner.DefaultLargeFileThresholdBytes);
        _temp.File("Downloads/tool.zip", "zip");
        _temp.File("Downloads/a/copy.txt", "copy");
        _temp.File("Downloads/b/copy.txt", "copy");
        var report = Scan(
            new ScanTarget("Videos", Path.Combine(_temp.Path, "Videos")),
            new ScanTarget("Downloads", Path.Combine(_temp.Path, "Downloads")));

        var plan = new ReviewPlanBuilder().Build(report);
        var text = new TextScanReportBuilder().Build(report);

        Assert.Equal(
            [
                ("Large files", "Open large-file review"),
                ("Downloads", "Review downloads by type"),
                ("Duplicates", "Verify exact duplicates")
            ],
            plan.Select(item => (item.Category, item.NextStep)));
        Assert.Contains("Files counted: 4", text);
        Assert.Contains("Review plan rows: 3", text);
        Assert.Contains("- Large files to review: 1 items, 100.0 MB, Review First, Needs review", text);
        Assert.Contains("- Downloads folder review: 3 items, 11.0 B, Review First, Needs review", text);
        Assert.Contains("- Possible duplicate candidates: 2 items, 4.0 B, Review First, Needs review", text);
        // An empty report still builds text, with a line saying the plan has no rows.
        Assert.Contains("No review-plan rows were found.", new TextScanReportBuilder().Build(ReadOnlyScanReport.Empty));
    }
}
