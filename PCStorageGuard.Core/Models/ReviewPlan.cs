/*
 * Immutable records for review-plan entries with estimated bytes and item counts. Preview items
 * leave out category, status and next step.
 */
namespace PCStorageGuard.Core.Models;

public sealed record ReviewPlanItem(
    string Title,
    string Category,
    string SafetyLevel,
    long EstimatedBytes,
    int ItemCount,
    string Status,
    string NextStep,
    string Explanation);

public sealed record ReviewPreviewItem(
    string Title,
    string SafetyLevel,
    long EstimatedBytes,
    int ItemCount,
    string Explanation);
