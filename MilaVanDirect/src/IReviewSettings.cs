namespace MilaVan.Direct;

/// <summary>
/// The review the engine needs, and nothing else.
/// </summary>
public interface IReviewSettings
{
    string Install { get; set; }

    /// <summary>
    /// Marks the review as submitted.
    /// </summary>
    bool ReviewSent { get; set; }

    /// <summary>
    /// Holds the unfinished review between sessions.
    /// </summary>
    ReviewDraft Draft { get; set; }
}
