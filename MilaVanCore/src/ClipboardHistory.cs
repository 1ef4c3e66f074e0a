namespace MilaVan.Core;

/// <summary>What a copied clipboard item is.</summary>
public enum ClipKind { Text, RichText, Picture, Files }

/// <summary>One copied item.</summary>
public sealed record ClipItem(
    string Id,
    ClipKind Kind,
    DateTimeOffset Copied,
    bool Pinned,
    // SHA-256 of the captured clipboard content.
    string Hash,
    string Text,
    string? Rtf = null,
    string? Html = null,
    IReadOnlyList<string>? Files = null,
    string? Picture = null,
    int Width = 0, int Height = 0);
