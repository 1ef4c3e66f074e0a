using System.Text.Json;
using System.Text.Json.Nodes;

namespace MilaVan.Core;

/** Where Settings sync keeps its own bits - stored in the app's own settings, one per PC, so they never travel with the file */
public interface ISettingsSyncState
{
    bool Enabled { get; set; }
    string? Folder { get; set; }            /** The shared folder */
    string? SyncId { get; set; }            /** This PC's identity, made once when sync is first turned on */
    /// <summary>
    /// Every Write steps past this, so it only ever moves forward while this PC is writing.
    /// </summary>
    DateTimeOffset? LastModified { get; set; }  /** The Modified time of what we last read or wrote - the point conflicts are decided from */
    DateTimeOffset? LastSynced { get; set; }    /** When this PC last read or wrote the file - for "Synced at" */
}

/** Exports and imports the whole Settings type as JSON, so the engine stays in Core without naming Settings, its defaults or its validation */
public interface ISyncedSettings
{
    /** Everything as it stands - Shared goes to every PC, Own belongs to this system */
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> Own) Export();

    /** Takes in the settings a file names - the shared ones, and the ones for this system */
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}
