namespace MilaVan.Core;

/// <param name="Outcome">What the record call did.</param>
/// <param name="Item">The item concerned, if any.</param>
/// <param name="Note">An optional note about the outcome.</param>
public sealed record ClipRecordResult(
    ClipRecorded Outcome, ClipItem? Item = null, string? Note = null);
