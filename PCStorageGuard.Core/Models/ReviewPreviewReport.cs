/*
 * Immutable list of review preview items whose byte and item totals are summed from the items
 * again on each property read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCStorageGuard.Core.Models;

public sealed record ReviewPreviewReport(IReadOnlyList<ReviewPreviewItem> Items)
{
    public long TotalEstimatedBytes => Items.Sum(item => item.EstimatedBytes);

    public int TotalItemCount => Items.Sum(item => item.ItemCount);

    /// <summary>
    /// Shared instance over a zero-length array, so both totals are 0.
    /// </summary>
    public static ReviewPreviewReport Empty { get; } = new(Array.Empty<ReviewPreviewItem>());
}
