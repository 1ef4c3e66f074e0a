namespace MilaVan.Core;

/// <summary>Brings copied content into the rich snippet format.</summary>
public static class RichImport
{
    /// <summary>
    /// A clip as a rich document: its HTML read with the formatting a snippet keeps, else its text
    /// form as plain paragraphs; null when it has neither.
    /// </summary>
    public static RichDocument? FromClipItem(ClipItem item) =>
        item.Html is { } html ? RichHtmlReader.Read(html).Document
        : ClipHistoryRules.SnippetText(item) is { } text ? RichText.FromPlain(text)
        : null;
}
