namespace MilaVan.Core;

/** The clipboard behind a seam, so the logic that uses it is testable */
public interface IClipboard
{
    /// <summary>
    /// Changes whenever the clipboard does, so a change can be noticed without reading it.
    /// </summary>
    uint SequenceNumber { get; }
    bool TryRead(Action<IClipboardContents> read);
    IReadOnlyList<ClipFormat> Save();
    uint? Put(IReadOnlyList<ClipFormat> formats);
    /// <summary>
    /// Takes the sequence number from Put so the earlier contents can be put back after pasting.
    /// </summary>
    void Restore(IReadOnlyList<ClipFormat> saved, uint sequence);
}

public interface IClipboardContents
{
    IReadOnlyList<string> Formats { get; }
    long SizeOf(string format);
    byte[] Read(string format);
}
