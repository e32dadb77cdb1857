/*
 * Contract for scanning a list of targets asynchronously into one report.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PCStorageGuard.Core.Models;

namespace PCStorageGuard.Core.Scanning;

public interface IReadOnlyFolderScanner
{
    /// <summary>
    /// The cancellation token is optional and defaults to none.
    /// </summary>
    Task<ReadOnlyScanReport> ScanAsync(IReadOnlyList<ScanTarget> targets, CancellationToken cancellationToken = default);
}
