/*
 * Immutable record for one duplicate candidate file; its SHA-256 content hash is optional and
 * defaults to null.
 */
using System;

namespace PCStorageGuard.Core.Models;

public sealed record DuplicateCandidateFile(
    string Name,
    string Path,
    long SizeBytes,
    DateTimeOffset LastModifiedAt,
    string FolderDisplayName,
    string? ContentHashSha256 = null);
