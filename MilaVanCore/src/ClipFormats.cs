namespace MilaVan.Core;

/// <summary>
/// The Windows clipboard formats in one place — by name, since their numeric ids are assigned when an
/// application starts. The marker formats are the basis of the privacy design.
/// </summary>
public static class ClipFormats
{
    /// <summary>Unicode text, a UTF-16LE string with a null terminator.</summary>
    public const string UnicodeText = "CF_UNICODETEXT";

    /// <summary>A device-independent bitmap without its file header (BITMAPINFOHEADER, colour table, pixels).</summary>
    public const string Dib = "CF_DIB";

    /// <summary>As <see cref="Dib"/>, with the colour-management fields a bitmap view else loses.</summary>
    public const string DibV5 = "CF_DIBV5";

    /// <summary>One or more file paths (DROPFILES followed by double-null-terminated wide strings).</summary>
    public const string Files = "CF_HDROP";

    /// <summary>
    /// These are registered format names rather than standard ones. "PNG" and "image/png" are two
    /// names under which programs offer PNG data.
    /// </summary>
    public const string Rtf = "Rich Text Format";
    public const string Html = "HTML Format";
    public const string Png = "PNG";
    public const string MimePng = "image/png";

    /// <summary>Optional modifier format whose data names a drag effect (copy, move, or link); not a marker.</summary>
    public const string PreferredDropEffect = "Preferred DropEffect";

    // History privacy markers: their presence — not their content — decides.
    public const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";
    /// <summary>Legacy viewer-by-viewer exclusion from clipboard-observing tools.</summary>
    public const string ViewerIgnore = "Clipboard Viewer Ignore";
    public const string CanIncludeInHistory = "CanIncludeInClipboardHistory";
    public const string CanUploadToCloud = "CanUploadToCloudClipboard";

    /// <summary>
    /// Case-insensitive, as Windows matches registered format names without regard to case.
    /// </summary>
    public static bool IsMarker(string name) =>
        string.Equals(name, ExcludeFromMonitoring, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, CanIncludeInHistory, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, CanUploadToCloud, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The marker formats, each with four zero bytes, set on clipboard content this process writes
    /// itself.
    /// </summary>
    public static IReadOnlyList<ClipFormat> OwnMarkers { get; } = Marks([ExcludeFromMonitoring,
        CanIncludeInHistory, CanUploadToCloud]);

    /// <summary>
    /// Each marker gets its own four-byte array, so changing one ClipFormat's data never alters
    /// another's.
    /// </summary>
    private static IReadOnlyList<ClipFormat> Marks(IEnumerable<string> names) =>
        names.Select(name => new ClipFormat(name, [0, 0, 0, 0])).ToArray();
}

/// <summary>One clipboard representation: a Windows format and its raw bytes.</summary>
/// <param name="Name">The Windows format name (or a registered format name).</param>
/// <param name="Data">The raw format bytes, exactly as delivered.</param>
public sealed record ClipFormat(string Name, byte[] Data);

/// <summary>
/// A decoded picture: PNG bytes of straight (non-premultiplied) RGBA. PNG is the format every consumer
/// copes with and the history's picture rows store, so a source format that lacks alpha — a DIB
/// slide copy — is widened here rather than by every consumer.
/// </summary>
public sealed record ClipPicture(byte[] Png, int Width, int Height);

/// <summary>Per-entry caps. Sized for text and screenshots, not bulk data.</summary>
public sealed record ClipLimits(long ItemBytes = 20 * 1024 * 1024, long SourceBytes = 160 * 1024 * 1024)
{
    /// <summary>
    /// One shared instance with 20 MiB (20,971,520 bytes) per item and 160 MiB (167,772,160 bytes)
    /// per source.
    /// </summary>
    public static ClipLimits Default { get; } = new();
}
