using System.Text.Json;

namespace MilaVan.Core;

/// <summary>
/// One snippet of the library. Fields this build does not know are kept in <see cref="Extra"/>;
/// <see cref="Rich"/> is the formatted body when there is one, with <see cref="Text"/> its plain form.
/// </summary>
public sealed record Snippet(
    string Id,
    string Name,
    string Abbreviation,
    string Text,
    string? Group,
    DateTimeOffset Created,
    DateTimeOffset Modified,
    IReadOnlyDictionary<string, JsonElement>? Extra = null,
    RichDocument? Rich = null);

/// <summary>A named group of snippets.</summary>
public sealed record SnippetGroup(
    string Id,
    string Name,
    DateTimeOffset Modified,
    IReadOnlyDictionary<string, JsonElement>? Extra = null);

/// <summary>The record that a snippet or group with this id was deleted, and when.</summary>
public sealed record Tombstone(string Id, DateTimeOffset Modified);
