using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MilaVan.Core;

/// <summary>
/// BelsaRel's settings as one UTF-8 file in the open layout: the settings it shares first, then the
/// ones that belong to this system alone — and the rest of the file, whatever another system or a
/// newer version wrote, exactly as it was left.
/// </summary>
public sealed record SettingsFile(JsonObject Root, DateTimeOffset Modified)
{
    public const int Format = 1;
    public const string Folder = "BelsaRel Settings";
    public const string ThisSystem = "windows";

    /// <summary>The file's path under the given roaming folder, named for the app it is for.</summary>
    public static string PathFor(string folder, string appId) =>
        Path.Combine(folder, Folder, appId + ".json");

    /// <summary>Reads a settings file; null when it is not a file this version understands for this app.</summary>
    public static SettingsFile? Parse(string json, string appId)
    {
        JsonNode? node;
        try
        {
            // Trailing commas and comments are accepted, so a hand-edited file still loads.
            node = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException)
        {
            return null;
        }

        // The format must be 1 to Format, so a file from a newer format is refused. It must name
        // this app and carry a readable "modified" string. "settings" and "system_settings" may be
        // missing but not be anything other than an object.
        if (node is not JsonObject root
            || root["format"] is not JsonValue formatValue
            || !formatValue.TryGetValue(out int format) || format is < 1 or > Format
            || root["app"]?.GetValueKind() != JsonValueKind.String || root["app"]!.GetValue<string>() != appId
            || root["modified"]?.GetValueKind() != JsonValueKind.String
            || !DateTimeOffset.TryParse(root["modified"]!.GetValue<string>(),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset modified)
            || root["settings"] is { } shared && shared is not JsonObject
            || root["system_settings"] is { } system && system is not JsonObject)
        {
            return null;
        }

        // The time is truncated here so it compares equal to what Date writes back.
        return new SettingsFile(root, Whole(modified));
    }

    /// <summary>The settings every system shares, exactly as written.</summary>
    public IReadOnlyDictionary<string, JsonElement> Shared => Values(Root["settings"] as JsonObject);

    /// <summary>The settings this system keeps for itself alone, exactly as written.</summary>
    public IReadOnlyDictionary<string, JsonElement> OwnSystem =>
        Values((Root["system_settings"] as JsonObject)?[ThisSystem] as JsonObject);

    /// <summary>
    /// The file as it should be written: <paramref name="existing"/>, the file already there (null
    /// when there is none), with its format, app, writer and <paramref name="modified"/> set here,
    /// the settings this system gathered added to what was already there (a setting this system
    /// never touched stays exactly as another system last saved it), and the system settings filed
    /// under this system added to the other systems' as they were. Everything else a newer version
    /// wrote is left as it was.
    /// </summary>
    public static string Write(
        JsonObject? existing,
        string appId,
        string version,
        string syncId,
        DateTimeOffset modified,
        IDictionary<string, JsonNode?> shared,
        IDictionary<string, JsonNode?> system)
    {
        // The existing file is cloned so the caller's tree is never changed.
        var root = (existing?.DeepClone() as JsonObject) ?? new JsonObject();
        root["format"] = Format;
        root["app"] = appId;
        root["modified"] = Date(modified);
        root["writer"] = new JsonObject { ["system"] = ThisSystem, ["version"] = version, ["sync_id"] = syncId };

        var settings = root["settings"] as JsonObject ?? new JsonObject();
        root["settings"] = settings;
        foreach (var (key, value) in shared)
        {
            // A node can only belong to one parent, hence the clone. A null value is written as
            // JSON null; it does not remove the key.
            settings[key] = value?.DeepClone();
        }

        var systems = root["system_settings"] as JsonObject ?? new JsonObject();
        root["system_settings"] = systems;
        // Every system's section is made to exist as an object, and one of another kind is
        // replaced. This also makes the cast below always succeed.
        foreach (var other in new[] { "mac", ThisSystem, "linux" })
        {
            if (systems[other] is not JsonObject)
            {
                systems[other] = new JsonObject();
            }
        }

        var own = (JsonObject)systems[ThisSystem]!;
        foreach (var (key, value) in system)
        {
            own[key] = value?.DeepClone();
        }

        // Relaxed escaping keeps non-ASCII text readable. Forcing "\n" line endings and a final
        // newline makes the same settings give the same bytes on every system.
        return root.ToJsonString(new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            .ReplaceLineEndings("\n")
            + "\n";
    }

    /// <summary>A modification time as the format writes it — UTC, to the second, with a Z.</summary>
    public static string Date(DateTimeOffset moment) =>
        Whole(moment).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The moment with its fraction of a second cut off — what the format keeps.</summary>
    public static DateTimeOffset Whole(DateTimeOffset moment)
    {
        var utc = moment.ToUniversalTime();
        // The fraction is cut off, not rounded, so 12:00:00.9 becomes 12:00:00.
        return new DateTimeOffset(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
    }

    private static Dictionary<string, JsonElement> Values(JsonObject? section)
    {
        // Keys are compared case-sensitively, as JSON keys are.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (section is null)
        {
            return values;
        }

        foreach (var (key, value) in section)
        {
            // A member holding null becomes a JSON null element. Cloning makes each element stand
            // on its own, apart from the document it was parsed from.
            values[key] = value is null
                ? JsonDocument.Parse("null").RootElement.Clone()
                : JsonDocument.Parse(value.ToJsonString()).RootElement.Clone();
        }

        return values;
    }
}
