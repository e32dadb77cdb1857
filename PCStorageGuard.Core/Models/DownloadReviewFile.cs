/*
 * Immutable record describing one reviewed file: name, path, category, size, modification time and
 * folder label.
 */
using System;

namespace PCStorageGuard.Core.Models;

public sealed record DownloadReviewFile(
    string Name,
    string Path,
    string Category,
    long SizeBytes,
    DateTimeOffset LastModifiedAt,
    string FolderDisplayName);
