using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MilaVan.Core;

/// <summary>How rich content is stored in a snippet object.</summary>
public static class RichSnippetStorage
{
    /// <summary>The format a rich document is written in.</summary>
    public static IRichSnippetStorage Current { get; } = new RichFormatV1();
}

/// <summary>The "rich" field of a snippet object.</summary>
public sealed class RichFormatV1 : IRichSnippetStorage
{
    /// <summary>The revision written by this build.</summary>
    public const int Version = 1;

    /// <summary>The field this format is written to.</summary>
    public string Field => "rich";

    /// <summary>The hash of the plain text the rich content was written for, so an edit made elsewhere is noticed.</summary>
    public static string TextHash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Returns the document, or null, and whether the stored field was malformed; a missing field
    /// or a hash mismatch gives null without an error.
    /// </summary>
    public (RichDocument?, bool) Read(JsonElement snippet, string text)
    {
        // An absent field is the normal state of a plain snippet, and a file written by
        // an earlier build has none.
        if (!snippet.TryGetProperty(Field, out JsonElement rich)) return (null, false);
        // A field that exists but is not an object, or has another version, is reported as
        // malformed.
        if (rich.ValueKind != JsonValueKind.Object) return (null, true);
        if (!rich.TryGetProperty("version", out JsonElement version) ||
            version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int number) || number != Version)
        {
            return (null, true);
        }
        // A hash in either case matches; one that does not means the text was edited elsewhere,
        // which is no fault of the file.
        string? hash = String(rich, "text_sha256");
        if (hash is null || !string.Equals(hash, TextHash(text), StringComparison.OrdinalIgnoreCase)) return (null, false);
        if (!rich.TryGetProperty("paragraphs", out JsonElement paragraphs) ||
            paragraphs.ValueKind != JsonValueKind.Array)
        {
            return (null, true);
        }
        // A picture that cannot be read is left out.
        Dictionary<string, RichPicture> pictures = new(StringComparer.Ordinal);
        if (rich.TryGetProperty("pictures", out JsonElement stored) && stored.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty entry in stored.EnumerateObject())
            {
                RichPicture? picture = ReadPicture(entry.Value);
                if (picture is not null) pictures[entry.Name] = picture;
            }
        }

        List<RichParagraph> document = new();
        foreach (JsonElement element in paragraphs.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            // An unknown list name reads as no list.
            RichList list = String(element, "list") switch { "bullet" => RichList.Bullet, "number" => RichList.Number, _ => RichList.None };
            // The level is only read for list paragraphs and is held to 0..8, the same range Write
            // uses.
            int level = list != RichList.None && element.TryGetProperty("level", out JsonElement storedLevel) &&
                        storedLevel.ValueKind == JsonValueKind.Number && storedLevel.TryGetInt32(out int levelNumber)
                ? Math.Clamp(levelNumber, 0, RichText.MaxLevel) : 0;
            List<RichRun> runs = new();
            if (element.TryGetProperty("runs", out JsonElement storedRuns) && storedRuns.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement run in storedRuns.EnumerateArray())
                {
                    // Runs that are neither text nor a non-empty picture name are skipped rather
                    // than failing the paragraph.
                    if (ReadRun(run) is { } parsed) runs.Add(parsed);
                }
            }
            document.Add(new RichParagraph(runs, list, level));
        }
        // A document without paragraphs is the same as none.
        return document.Count == 0 ? (null, false) : (new RichDocument(document, pictures), false);
    }

    public void Write(Utf8JsonWriter writer, RichDocument rich, string text, PictureStorage storage)
    {
        writer.WriteStartObject(Field);
        writer.WriteNumber("version", Version);
        writer.WriteString("text_sha256", TextHash(text));
        writer.WriteStartArray("paragraphs");
        foreach (RichParagraph paragraph in rich.Paragraphs)
        {
            writer.WriteStartObject();
            // Fields at their default values are left out, and ReadRun and Read treat a missing
            // field as that default.
            if (paragraph.List != RichList.None)
            {
                writer.WriteString("list", paragraph.List == RichList.Bullet ? "bullet" : "number");
                // The level is kept within range.
                if (paragraph.Level > 0) writer.WriteNumber("level", Math.Clamp(paragraph.Level, 0, RichText.MaxLevel));
            }
            writer.WriteStartArray("runs");
            foreach (RichRun content in paragraph.Runs)
            {
                writer.WriteStartObject();
                switch (content)
                {
                    case TextRun run:
                        // Line breaks are stored as a bare line feed.
                        writer.WriteString("text", run.Text.Replace("\r\n", "\n"));
                        if (run.Bold) writer.WriteBoolean("bold", true);
                        if (run.Italic) writer.WriteBoolean("italic", true);
                        if (run.Underline) writer.WriteBoolean("underline", true);
                        if (run.Link is { } link) writer.WriteString("link", link);
                        break;
                    case PictureRun picture:
                        writer.WriteString("picture", picture.Picture);
                        if (picture.Width > 0) writer.WriteNumber("width", picture.Width);
                        if (picture.Height > 0) writer.WriteNumber("height", picture.Height);
                        break;
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        if (rich.Pictures.Count > 0)
        {
            writer.WriteStartObject("pictures");
            // Pictures are written in ordinal name order so the same document always gives the
            // same output.
            foreach ((string name, RichPicture picture) in rich.Pictures.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject(name);
                writer.WriteString("type", picture.Type);
                // Inline storage writes the bytes when they are held; otherwise only the file
                // reference is written.
                if (storage == PictureStorage.Inline && picture.Data is { } data)
                    writer.WriteBase64String("data", data);
                else
                    writer.WriteString("file", picture.File);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    static RichRun? ReadRun(JsonElement run)
    {
        if (run.ValueKind != JsonValueKind.Object) return null;
        if (String(run, "text") is { } text)
        {
            string? link = String(run, "link");
            // A link that RichText.IsLink rejects is dropped while the text keeps its other
            // formatting.
            return new TextRun(text.Replace("\r\n", "\n"),
                Flag(run, "bold"), Flag(run, "italic"), Flag(run, "underline"),
                RichText.IsLink(link) ? link.Trim() : null);
        }
        // A text field takes precedence; a run with neither text nor a non-empty picture name is
        // dropped.
        if (String(run, "picture") is { Length: > 0 } picture)
            return new PictureRun(picture, Whole(run, "width"), Whole(run, "height"));
        return null;
    }

    static RichPicture? ReadPicture(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object || String(element, "type") is not { } type || !Pictures.IsType(type)) return null;
        if (element.TryGetProperty("data", out JsonElement stored) && stored.ValueKind == JsonValueKind.String)
        {
            // Decoded data over 5 MiB (5,242,880 bytes) is rejected.
            if (!stored.TryGetBytesFromBase64(out byte[]? data) || data.Length > Pictures.MaxBytes) return null;
            // The type is taken from the bytes themselves rather than from the label
            // the file was written with.
            if (Pictures.TypeOf(data) is not { } actual) return null;
            return RichPicture.Of(data, actual);
        }
        // Without inline data, the stored type label is kept along with the file reference.
        if (String(element, "file") is { } file) return new RichPicture(type, file);
        return null;
    }

    static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>A flag, set only when stored as true.</summary>
    static bool Flag(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    /// <summary>The side of a picture as a whole number, from any spelling of the number.</summary>
    static int Whole(JsonElement element, string name) =>
        !element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number)
            ? 0 : (int)Math.Clamp(Math.Round(number), 0, 100_000);
}
