/*
 * Tests sending a review: the checks on the draft's fields, what happens to the draft and the sent
 * flag after a good or failed answer, and the web addresses built for reviews and ideas.
 */
using System.Net;
using MilaVan.Direct;

namespace MilaVan.Tests.Direct;

public class ReviewerTests
{
    sealed class Settings : IReviewSettings
    {
        public string Install { get; set; } = "abc";
        public bool ReviewSent { get; set; }
        public ReviewDraft Draft { get; set; } = new();
    }

    /// <summary>
    /// A draft that passes every field check.
    /// </summary>
    static readonly ReviewDraft Good = new(5, "Ana", "Saves me an hour of typing every day.");

    /// <summary>
    /// Each case breaks one field: no rating, a blank name, or short text padded with spaces.
    /// </summary>
    [Theory]
    [InlineData(0, "Ana", "Saves me an hour of typing every day.", ReviewField.Rating)]
    [InlineData(4, " ", "Saves me an hour of typing every day.", ReviewField.Name)]
    [InlineData(4, "Ana", "Fine.                    ", ReviewField.Text)]
    public async Task ReviewWithAMissingFieldIsKeptNotSent(int rating, string name, string text, ReviewField field)
    {
        Site site = new(_ => Site.Answer(""));
        Settings settings = new();
        ReviewDraft review = new(rating, name, text);

        // The fields at fault come back, nothing is sent, and the draft is kept in the settings
        // for later.
        Assert.Equal(new[] { field }, await new Reviewer(new ReviewSender(site.Client()), settings, "snippets").SendAsync(review));
        Assert.Empty(site.Requests);
        Assert.Equal(review, settings.Draft);
        Assert.False(settings.ReviewSent);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task ReviewIsSent(HttpStatusCode answer, bool taken)
    {
        Site site = new(_ => Site.Answer("", answer));
        Settings settings = new();
        Reviewer reviewer = new(new ReviewSender(site.Client()), settings, "snippets");

        // A refused answer reports Other and keeps the draft. A taken answer returns no fields and
        // clears the draft.
        Assert.Equal(taken ? Array.Empty<ReviewField>() : new[] { ReviewField.Other }, await reviewer.SendAsync(Good));
        (Uri address, string? body) = Assert.Single(site.Requests);
        Assert.Equal("https://belsarel.com/snippets/review", address.AbsoluteUri);
        // The install id in the body comes from the settings.
        Assert.Equal("""{"install":"abc","rating":5,"name":"Ana","text":"Saves me an hour of typing every day."}""", body);
        Assert.Equal(taken, reviewer.Sent);
        Assert.Equal(taken ? new ReviewDraft() : Good, reviewer.Draft);
    }

    [Fact]
    public void WebPagesOpenInTheLanguageWithTheInstallation()
    {
        // The culture becomes a lower-case path segment, English gets none, and the install id
        // goes in the fragment.
        Assert.Equal("https://belsarel.com/pt-br/snippets/review#install=abc", WebReview.Address("snippets", "pt-BR", "abc").AbsoluteUri);
        Assert.Equal("https://belsarel.com/ideas/new?app=snippets#install=abc", WebIdea.Address("snippets", "en", "abc").AbsoluteUri);
    }
}
