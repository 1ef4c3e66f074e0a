namespace MilaVan.Core;

/// <summary>One run of a paragraph: stored emphasis over text, or a picture.</summary>
/// <remarks>A run of a shape this build does not know is dropped when read.</remarks>
public abstract record RichRun;

/// <summary>Text with its emphasis and an optional link.</summary>
public sealed record TextRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false, string? Link = null) : RichRun
{
    /// <summary>Whether the other run has the same formatting, so the two can be joined.</summary>
    public bool LooksLike(TextRun other) =>
        Bold == other.Bold && Italic == other.Italic && Underline == other.Underline && Link == other.Link;

    /// <summary>Whether the run has no formatting at all.</summary>
    public bool IsPlain => !Bold && !Italic && !Underline && Link is null;
}

/// <summary>A picture, named the same in every place it is referenced so a change reaches all of them.</summary>
/// <remarks>A side of 0 is not set.</remarks>
public sealed record PictureRun(string Picture, int Width, int Height) : RichRun;

/// <summary>One paragraph, with its list kind and level.</summary>
public sealed record RichParagraph(
    IReadOnlyList<RichRun> Runs, RichList List = RichList.None, int Level = 0)
{
    /// <summary>
    /// Record equality would compare the Runs lists by reference; this compares the runs in order
    /// instead.
    /// </summary>
    public bool Equals(RichParagraph? other) =>
        other is not null && List == other.List && Level == other.Level && Runs.SequenceEqual(other.Runs);

    /// <summary>
    /// Only the run count is hashed, which keeps paragraphs that are equal by content hashing
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(List, Level, Runs.Count);

    /// <summary>The length of the paragraph, counting a picture as one character.</summary>
    public int Units => Runs.Sum(r => r is TextRun text ? text.Text.Length : 1);

    /// <summary>Whether the paragraph has no text and no picture.</summary>
    public bool IsEmpty => Runs.Count == 0 || Runs.All(r => r is TextRun text && text.Text?.Length == 0);
}
