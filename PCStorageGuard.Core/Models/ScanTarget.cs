/*
 * Pairs a display name with a path to scan.
 */
namespace PCStorageGuard.Core.Models;

public sealed record ScanTarget(string DisplayName, string Path);
