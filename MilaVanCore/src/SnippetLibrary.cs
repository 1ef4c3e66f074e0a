namespace MilaVan.Core;

using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// The library file - one JSON file the two apps share. The top level and each snippet keep the
/// fields they do not know in <see cref="Extra"/> (written back untouched), so a newer
/// version's library survives a trip through this one.
/// </summary>
public sealed record SnippetLibrary(
	int Version,
	IReadOnlyList<SnippetGroup> Groups,
	IReadOnlyList<Snippet> Snippets,
	IReadOnlyList<Tombstone> Deleted,
	IReadOnlyDictionary<string, JsonElement>? Extra = null)
{
	/// <summary>Snippet ids compare ignoring letter case.</summary>
	public static readonly StringComparer Ids = StringComparer.OrdinalIgnoreCase;

	/// <summary>The library version this build reads and writes.</summary>
	public const int CurrentVersion = 1;

	/// <summary>An empty library, for a file that is missing or unreadable.</summary>
	public static SnippetLibrary Empty { get; } = new(CurrentVersion, [], [], [], null);

	/// <summary>
	/// Returns the first snippet whose id matches ignoring case, or null when there is none.
	/// </summary>
	public Snippet? Snippet(string id) => this.Snippets.FirstOrDefault(s => Ids.Equals(s.Id, id));

	/// <summary>The group with that id, or null when there is none.</summary>
	public SnippetGroup? Group(string id) => id is null
		? null
		: this.Groups.FirstOrDefault(g => Ids.Equals(g.Id, id));

	/// <summary>A fresh snippet id, as uppercase text as it is stored.</summary>
	public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

	/// <summary>
	/// Rounds a moment down to a whole second. Dates are written down to the second, so a
	/// moment that keeps finer detail could never equal the one read back.
	/// </summary>
	public static DateTimeOffset Stamp(DateTimeOffset moment)
	{
		var utc = moment.ToUniversalTime();
		// Drops the ticks below one second, for example 12:00:05.7 UTC becomes 12:00:05; the
		// offset is always zero after this.
		return new DateTimeOffset(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
	}
}

/// <summary>
/// Reading and writing the library file.
/// </summary>
public static class LibraryFile
{
	/// <summary>
	/// Reads a library. Anything that is not JSON with a snippet array is rejected; snippets,
	/// groups and deletions without an id are skipped.
	/// </summary>
	public static SnippetLibrary Parse(string json)
	{
		JsonDocument document;
		try
		{
			// Comments and trailing commas are allowed so a file edited by hand still reads.
			document = JsonDocument.Parse(json, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
		}
		catch (JsonException error)
		{
			// Bad JSON is reported as FormatException, the same error as a file of the wrong
			// shape, so callers handle one error type.
			throw new FormatException("This is not a snippets file.", error);
		}

		using (document)
		{
			var root = document.RootElement;
			// Only a missing snippet array rejects the file; missing groups or deleted arrays read
			// as empty.
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("snippets", out var snippets) || snippets.ValueKind != JsonValueKind.Array)
				throw new FormatException("This is not a snippets file.");

			// A version that is not a whole 32-bit number falls back to 1 instead of rejecting the
			// file.
			var version = root.TryGetProperty("version", out var raw) && raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var number) ? number : 1;
			var groups = Array(root, "groups").Select(ReadGroup).OfType<SnippetGroup>().ToList();
			var snippetList = snippets.EnumerateArray().Select(ReadSnippet).OfType<Snippet>().ToList();
			var deleted = Array(root, "deleted").Select(ReadTombstone).OfType<Tombstone>().ToList();
			// A newer version number read from the file is kept, so writing it back never lowers
			// it; a missing or non-integer version counts as 1.
			return new SnippetLibrary(Math.Max(version, SnippetLibrary.CurrentVersion), groups, snippetList, deleted,
				ExtraOf(root, LibraryFields));
		}
	}

	/// <summary>
	/// Fields written out by name; any other field is kept in Extra and written back after them, so
	/// a name added here must also be written in Write, or it will be lost on save.
	/// </summary>
	private static readonly string[] SnippetFields = ["id", "name", "abbreviation", "text", "group", "created", "modified"];
	private static readonly string[] GroupFields = ["id", "name", "modified"];
	private static readonly string[] LibraryFields = ["version", "groups", "snippets", "deleted"];

	private static IEnumerable<JsonElement> Array(JsonElement root, string name) =>
		root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
			? value.EnumerateArray()
			: Enumerable.Empty<JsonElement>();

	private static Snippet? ReadSnippet(JsonElement element)
	{
		if (element.ValueKind != JsonValueKind.Object || Text(element, "id") is not { Length: > 0 } id)
			return null;

		// A snippet without a readable modified date sorts as the oldest possible; created then
		// falls back to this same moment.
		var modified = ParseDate(Text(element, "modified")) ?? DateTimeOffset.UnixEpoch;
		// Line endings are made "\n" on read and on write, so the text compares equal whichever
		// system saved it.
		var text = (Text(element, "text") ?? "").Replace("\r\n", "\n", StringComparison.Ordinal);
		var storage = RichSnippetStorage.Current;
		var (rich, attached) = storage.Read(element, text);

		// When the rich storage did not claim its field, that field is still known, so it is left
		// out of Extra rather than copied there.
		var known = attached ? SnippetFields : SnippetFields.Concat([storage.Field]).ToArray();

		return new Snippet(
			Id: id,
			Name: Text(element, "name") ?? "",
			Abbreviation: Text(element, "abbreviation") ?? "",
			Text: text,
			Group: Text(element, "group") is { Length: > 0 } group ? group : null,
			Created: ParseDate(Text(element, "created")) ?? modified,
			Modified: modified,
			Extra: ExtraOf(element, known),
			Rich: rich);
	}

	private static SnippetGroup? ReadGroup(JsonElement element)
	{
		if (element.ValueKind != JsonValueKind.Object || Text(element, "id") is not { Length: > 0 } id)
			return null;

		return new SnippetGroup(id, Text(element, "name") ?? "",
			ParseDate(Text(element, "modified")) ?? DateTimeOffset.UnixEpoch,
			ExtraOf(element, GroupFields));
	}

	private static Tombstone? ReadTombstone(JsonElement element)
	{
		if (element.ValueKind != JsonValueKind.Object || Text(element, "id") is not { Length: > 0 } id)
			return null;

		// A deletion record is only useful with its moment, so one without a readable date is
		// dropped rather than given a default.
		return ParseDate(Text(element, "modified")) is { } modified ? new Tombstone(id, modified) : null;
	}

	private static string? Text(JsonElement element, string name) =>
		element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	private static Dictionary<string, JsonElement>? ExtraOf(JsonElement element, string[] known)
	{
		Dictionary<string, JsonElement>? extra = null;
		foreach (var property in element.EnumerateObject())
			if (!known.Contains(property.Name))
				(extra ??= [])[property.Name] = property.Value.Clone();
		return extra;
	}

	/// <summary>Writes a library in the file's own shape.</summary>
	/// <param name="pictures">Where the library's pictures go.</param>
	public static string Write(SnippetLibrary library, bool withDeleted = true, PictureStorage pictures = PictureStorage.Files)
	{
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream, new() { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
		{
			writer.WriteStartObject();
			writer.WriteNumber("version", Math.Max(library.Version, SnippetLibrary.CurrentVersion));

			writer.WriteStartArray("groups");
			foreach (var group in library.Groups)
			{
				writer.WriteStartObject();
				writer.WriteString("id", group.Id);
				writer.WriteString("name", group.Name);
				writer.WriteString("modified", Date(group.Modified));
				WriteExtra(writer, group.Extra);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();

			writer.WriteStartArray("snippets");
			foreach (var snippet in library.Snippets)
			{
				writer.WriteStartObject();
				writer.WriteString("id", snippet.Id);
				writer.WriteString("name", snippet.Name);
				writer.WriteString("abbreviation", snippet.Abbreviation);
				writer.WriteString("text", snippet.Text.Replace("\r\n", "\n", StringComparison.Ordinal));
				if (snippet.Group is { } grouped)
					writer.WriteString("group", grouped);
				else
					writer.WriteNull("group");
				writer.WriteString("created", Date(snippet.Created));
				writer.WriteString("modified", Date(snippet.Modified));
				if (snippet.Rich is { } rich)
					RichSnippetStorage.Current.Write(writer, rich, snippet.Text.Replace("\r\n", "\n", StringComparison.Ordinal), pictures);
				// The storage writes its own field; the copy kept in Extra is left out so it is not written twice.
				WriteExtra(writer, snippet.Extra, snippet.Rich is null ? null : RichSnippetStorage.Current.Field);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();

			// With withDeleted false, the deleted array is left out entirely, not written empty.
			if (withDeleted)
			{
				writer.WriteStartArray("deleted");
				foreach (var tombstone in library.Deleted)
				{
					writer.WriteStartObject();
					writer.WriteString("id", tombstone.Id);
					writer.WriteString("modified", Date(tombstone.Modified));
					writer.WriteEndObject();
				}
				writer.WriteEndArray();
			}

			// Unknown top-level fields come after the known ones; a name equal to a known field
			// would write that property twice.
			WriteExtra(writer, library.Extra);
			writer.WriteEndObject();
		}
		// The writer may use the system's line ending; this makes the file "\n" throughout and
		// ends it with one newline.
		return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
	}

	/// <summary>A moment, whole to the second, as the library writes it: UTC, Z, whole seconds.</summary>
	public static string Date(DateTimeOffset moment) =>
		SnippetLibrary.Stamp(moment).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

	/// <summary>
	/// Text without an offset is taken as UTC; the result is rounded to a whole second, so it
	/// equals what Date writes.
	/// </summary>
	public static DateTimeOffset? ParseDate(string? text) =>
		DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
			? SnippetLibrary.Stamp(date)
			: null;

	private static void WriteExtra(Utf8JsonWriter writer, IReadOnlyDictionary<string, JsonElement>? extra, string? written = null)
	{
		if (extra is null)
			return;
		// A value parsed but never yet written. One under the storage's own field is skipped,
		// as that storage writes it on its own; doing both would write the field twice.
		foreach (var (name, value) in extra)
			if (name != written)
			{
				writer.WritePropertyName(name);
				value.WriteTo(writer);
			}
	}
}

/// <summary>The outcome of merging a library someone handed over.</summary>
public sealed record ImportResult(SnippetLibrary Library, int Added, int Skipped);

/// <summary>
/// The starter texts the two apps create before they know anything.
/// </summary>
public sealed record StarterTexts(
	string Group,
	string DateName,
	string EmailName,
	string EmailText,
	string SignatureName,
	string SignatureText,
	string ThanksName,
	string ThanksText);
