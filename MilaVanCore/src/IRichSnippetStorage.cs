using System.Text.Json;

namespace MilaVan.Core;

/** One place a snippet can keep its rich text, read and written beside its plain text */
public interface IRichSnippetStorage
{
    /// <summary>
    /// The JSON property this storage reads and writes.
    /// </summary>
    string Field { get; }
    (RichDocument? Rich, bool Dirty) Read(JsonElement snippet, string text);
    void Write(Utf8JsonWriter writer, RichDocument? rich, string text, PictureStorage pictures);
}
