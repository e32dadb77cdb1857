/*
 * Immutable group of candidate files sharing one key and size.
 */
using System.Collections.Generic;

namespace PCStorageGuard.Core.Models;

public sealed record DuplicateCandidateGroup(
    string Key,
    long SizeBytes,
    IReadOnlyList<DuplicateCandidateFile> Files,
    bool IsContentVerified = false)
{
    public int FileCount => Files.Count;

    /// <summary>
    /// All but one copy count: three 100-byte files give 200; one file gives 0.
    /// </summary>
    public long PossibleRecoverableBytes => FileCount > 1 ? SizeBytes * (FileCount - 1) : 0;
}
