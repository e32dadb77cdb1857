/*
 * Walks each target's directory tree without changing anything, builds one FolderScanResult per
 * target, and wraps them all in a ReadOnlyScanReport. Every readable file adds to the totals and
 * becomes a duplicate candidate. Files of at least 100 MiB feed a capped largest-files list. Only
 * a target named "Downloads" also gets category rows and age buckets. After the walk, candidates
 * that share a name-and-size key are hashed with SHA-256.
 */
using PCStorageGuard.Core.Models;

namespace PCStorageGuard.Core.Scanning;

public sealed class ReadOnlyFolderScanner : IReadOnlyFolderScanner
{
    /// <summary>
    /// This is 104,857,600 bytes, and a file of exactly this size already counts as large.
    /// </summary>
    public const long DefaultLargeFileThresholdBytes = 100L * 1024L * 1024L;

    private const int MaxLargeFilesPerFolder = 25;

    /// <summary>
    /// All work runs synchronously on the caller's thread, and the report is wrapped in a completed
    /// task. Because of this, cancellation or an unexpected exception is thrown by the call itself
    /// rather than through the returned task. Targets are scanned in list order.
    /// </summary>
    public Task<ReadOnlyScanReport> ScanAsync(
        IReadOnlyList<ScanTarget> targets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var startedAt = DateTimeOffset.Now;
        var folders = new List<FolderScanResult>();

        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            folders.Add(ScanFolder(target, cancellationToken));
        }

        var report = new ReadOnlyScanReport(
            startedAt,
            DateTimeOffset.Now,
            folders);

        return Task.FromResult(report);
    }

    private static FolderScanResult ScanFolder(
        ScanTarget target,
        CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var largeFiles = new List<LargeFileResult>();
        var downloadReviewFiles = new List<DownloadReviewFile>();
        var duplicateCandidateFiles = new List<DuplicateCandidateFile>();
        var reviewItems = new List<(string Category, long SizeBytes, DateTimeOffset LastModified)>();

        // A blank or missing path gives an all-zero result with one skipped item and one warning,
        // and no walk takes place.
        if (string.IsNullOrWhiteSpace(target.Path) || !Directory.Exists(target.Path))
        {
            warnings.Add("Folder was not found or is not available.");
            return new FolderScanResult(
                target.DisplayName,
                target.Path,
                0,
                0,
                0,
                1,
                Array.Empty<LargeFileResult>(),
                Array.Empty<DownloadReviewBucket>(),
                Array.Empty<DownloadReviewFile>(),
                Array.Empty<DuplicateCandidateFile>(),
                warnings);
        }

        long totalBytes = 0;
        var fileCount = 0;
        var folderCount = 0;
        var skippedItems = 0;
        var shouldCollectDownloadReviewBuckets = string.Equals(
            target.DisplayName,
            "Downloads",
            StringComparison.OrdinalIgnoreCase);

        // An explicit stack gives a depth-first walk without recursion, so very deep trees cannot
        // overflow the call stack.
        var pendingDirectories = new Stack<string>();
        pendingDirectories.Push(target.Path);

        while (pendingDirectories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var currentDirectory = pendingDirectories.Pop();
            try
            {
                foreach (var filePath in Directory.EnumerateFiles(currentDirectory))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        // Length is read before anything is counted, so a file that vanishes or
                        // can't be read adds nothing to the totals and only counts as skipped.
                        totalBytes += fileInfo.Length;
                        fileCount++;
                        // Every counted file starts with a null hash; hashing waits until after
                        // the walk, when the matching keys are known.
                        duplicateCandidateFiles.Add(new DuplicateCandidateFile(
                            fileInfo.Name,
                            fileInfo.FullName,
                            fileInfo.Length,
                            fileInfo.LastWriteTime,
                            target.DisplayName,
                            null));

                        if (fileInfo.Length >= DefaultLargeFileThresholdBytes)
                        {
                            AddLargeFile(largeFiles, new LargeFileResult(
                                fileInfo.Name,
                                fileInfo.FullName,
                                fileInfo.Length,
                                fileInfo.LastWriteTime,
                                target.DisplayName));
                        }

                        if (shouldCollectDownloadReviewBuckets)
                        {
                            var category = ClassifyReviewCategory(fileInfo.Extension);
                            reviewItems.Add((category, fileInfo.Length, fileInfo.LastWriteTime));
                            downloadReviewFiles.Add(new DownloadReviewFile(
                                fileInfo.Name,
                                fileInfo.FullName,
                                category,
                                fileInfo.Length,
                                fileInfo.LastWriteTime,
                                target.DisplayName));
                        }
                    }
                    catch (Exception exception) when (IsExpectedScanException(exception))
                    {
                        skippedItems++;
                    }
                }

                // Subdirectories are pushed only after this directory's files have been listed.
                // folderCount counts discovered subdirectories, so the target root itself is not
                // included.
                foreach (var subdirectory in Directory.EnumerateDirectories(currentDirectory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    pendingDirectories.Push(subdirectory);
                    folderCount++;
                }
            }
            catch (Exception exception) when (IsExpectedScanException(exception))
            {
                // A listing failure counts as one skipped item. Files already counted from this
                // directory stay counted, and a failure before the subdirectory listing leaves
                // that subtree unscanned. The warning list is capped at five entries, and the
                // hashing step shares that cap.
                skippedItems++;

                if (warnings.Count < 5)
                {
                    warnings.Add($"Skipped protected or unavailable folder: {currentDirectory}");
                }
            }
        }

        // Grouping covers only this one target, so identical files in two different targets are
        // never compared.
        var duplicateGroups = VerifyDuplicateCandidates(
            duplicateCandidateFiles,
            cancellationToken,
            warnings);

        // The large files are sorted here, largest first, because AddLargeFile keeps them in no
        // particular order.
        return new FolderScanResult(
            target.DisplayName,
            target.Path,
            totalBytes,
            fileCount,
            folderCount,
            skippedItems,
            largeFiles.OrderByDescending(file => file.SizeBytes).ToList(),
            BuildReviewBuckets(reviewItems),
            downloadReviewFiles.OrderByDescending(file => file.SizeBytes).ToList(),
            duplicateGroups,
            warnings);
    }

    /// <summary>
    /// If no key occurs twice, the input list is returned as is. Otherwise a new list is built in
    /// the same order, and only files in a shared-key group get a hash. A file that cannot be read
    /// keeps a null hash and may add a warning.
    /// </summary>
    private static IReadOnlyList<DuplicateCandidateFile> VerifyDuplicateCandidates(
        IReadOnlyList<DuplicateCandidateFile> candidates,
        CancellationToken cancellationToken,
        List<string> warnings)
    {
        // Key example: "Photo.JPG" and "photo.jpg" both of 2048 bytes share "photo|.jpg|2048".
        var verifyPaths = candidates
            .GroupBy(file =>
                $"{Path.GetFileNameWithoutExtension(file.Name).Trim().ToLowerInvariant()}|" +
                $"{Path.GetExtension(file.Name).Trim().ToLowerInvariant()}|" +
                $"{file.SizeBytes}")
            .Where(group => group.Count() > 1)
            .SelectMany(group => group)
            .Select(file => file.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (verifyPaths.Count == 0)
        {
            return candidates;
        }

        var result = new List<DuplicateCandidateFile>(candidates.Count);
        foreach (var file in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!verifyPaths.Contains(file.Path))
            {
                result.Add(file);
                continue;
            }

            try
            {
                result.Add(file with
                {
                    ContentHashSha256 = ComputeSha256(file.Path, cancellationToken)
                });
            }
            catch (Exception exception) when (IsExpectedScanException(exception))
            {
                result.Add(file);
                if (warnings.Count < 5)
                {
                    warnings.Add($"Could not verify duplicate candidate: {file.Path}");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The whole file is read before cancellation is checked, so a large file is hashed to the end
    /// even if cancellation was requested. The result is 64 uppercase hex characters.
    /// </summary>
    private static string ComputeSha256(string path, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(stream);
        cancellationToken.ThrowIfCancellationRequested();
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Appends the candidate, then, once the list exceeds 25, drops the smallest entry, which may
    /// be the one just added. The list therefore holds the 25 largest files seen so far.
    /// </summary>
    private static void AddLargeFile(List<LargeFileResult> largeFiles, LargeFileResult candidate)
    {
        largeFiles.Add(candidate);

        if (largeFiles.Count <= MaxLargeFilesPerFolder)
        {
            return;
        }

        var smallest = largeFiles.MinBy(file => file.SizeBytes);
        if (smallest is not null)
        {
            largeFiles.Remove(smallest);
        }
    }

    /// <summary>
    /// All ages are measured against one timestamp, so every bucket uses the same reference point.
    /// The age columns are cumulative: a file 200 days old counts toward 30, 90 and 180 days but
    /// not 365, and a future-dated file counts in none.
    /// </summary>
    private static IReadOnlyList<DownloadReviewBucket> BuildReviewBuckets(
        IReadOnlyList<(string Category, long SizeBytes, DateTimeOffset LastModified)> items)
    {
        var now = DateTimeOffset.Now;

        return items
            .GroupBy(item => item.Category)
            .Select(group => new DownloadReviewBucket(
                group.Key,
                group.Count(),
                group.Sum(item => item.SizeBytes),
                group.Count(item => now - item.LastModified >= TimeSpan.FromDays(30)),
                group.Count(item => now - item.LastModified >= TimeSpan.FromDays(90)),
                group.Count(item => now - item.LastModified >= TimeSpan.FromDays(180)),
                group.Count(item => now - item.LastModified >= TimeSpan.FromDays(365))))
            .OrderByDescending(bucket => bucket.TotalBytes)
            .ToList();
    }

    /// <summary>
    /// Only the last extension counts, so "backup.tar.gz" is an archive because of "gz". Leading
    /// dots and letter case are ignored, so ".JPG" is an image, and an empty extension gives "Other
    /// files".
    /// </summary>
    private static string ClassifyReviewCategory(string extension)
    {
        var normalized = extension.TrimStart('.').ToLowerInvariant();

        return normalized switch
        {
            "exe" or "msi" or "dmg" or "pkg" or "msix" or "appx" => "Installers",
            "zip" or "rar" or "tar" or "7z" or "gz" => "Archives",
            "wmv" or "mkv" or "mp4" or "mov" or "avi" or "webm" => "Videos",
            "txt" or "ppt" or "doc" or "pdf" or "rtf" or "xls" or "docx" or "xlsx" or "pptx" => "Documents",
            "bmp" or "gif" or "tif" or "jpg" or "png" or "webp" or "jpeg" or "tiff" => "Images",
            "wav" or "aac" or "mp3" or "m4a" or "ogg" or "flac" => "Audio",
            _ => "Other files"
        };
    }

    /// <summary>
    /// This also covers IOException subclasses such as FileNotFoundException; anything else,
    /// including OperationCanceledException, propagates and ends the scan.
    /// </summary>
    private static bool IsExpectedScanException(Exception exception)
    {
        return exception is UnauthorizedAccessException or IOException or System.Security.SecurityException;
    }
}
