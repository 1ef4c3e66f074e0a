namespace MilaVan.Core;

/// <summary>
/// A snippet's text with its placeholders resolved, and where the cursor goes in it (null: at the end).
/// A rich snippet also carries its formatted body and how many grapheme clusters follow the cursor.
/// </summary>
public sealed record Expansion(string Text, int? Cursor)
{
    public RichDocument? Rich { get; init; }

    public int RichCharactersAfterCursor { get; init; }
}
