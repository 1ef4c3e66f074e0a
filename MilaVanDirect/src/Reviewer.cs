using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MilaVan.Direct;

/// <summary>
/// What the review form runs on: the draft kept in the settings, the checks with each problem
/// under its field, and the sending.
/// </summary>
public sealed class Reviewer
{
    /// <summary>How long the text must be and may be, in characters.</summary>
    public const int MinText = 20, MaxText = 2000;

    ReviewSender _sender;
    IReviewSettings _settings;
    string _page;

    public Reviewer(ReviewSender sender, IReviewSettings settings, string page)
    {
        _sender = sender;
        _settings = settings;
        _page = page;
    }

    /// <summary>The unfinished review, kept between sessions.</summary>
    public ReviewDraft Draft
    {
        get => _settings.Draft ?? new ReviewDraft();
        set => _settings.Draft = value;
    }

    public bool Sent => _settings.ReviewSent;

    /// <summary>
    /// Keeps the review as the draft, checks it and sends it. Returns the fields with a problem:
    /// none once it is sent, Other when the site did not take it.
    /// </summary>
    public async Task<IReadOnlyList<ReviewField>> SendAsync(ReviewDraft review, CancellationToken cancel = default)
    {
        Draft = review;
        List<ReviewField> problems = new();
        if (review.Rating is < 1 or > 5)
            problems.Add(ReviewField.Rating);
        if (string.IsNullOrWhiteSpace(review.Name))
            problems.Add(ReviewField.Name);
        if (review.Text.Trim().Length is < MinText or > MaxText)
            problems.Add(ReviewField.Text);
        if (problems.Count > 0)
            return problems;
        if (!await _sender.SendAsync(_page, _settings.Install ?? "", review, cancel).ConfigureAwait(false))
            return new[] { ReviewField.Other };
        _settings.ReviewSent = true;
        Draft = new ReviewDraft();
        return problems;
    }
}
