using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// The clipboard as a plain surface for the duration of one operation, and nothing else, which is
/// what a test can hand over in place of the real one: every format read and given back as the
/// bytes of one memory block. Owned by the one thread it was given to for as long as it is open.
/// </summary>
internal interface IClipboardSurface
{
    /// <summary>
    /// This can fail while another program holds the clipboard; every successful Open is paired
    /// with Close.
    /// </summary>
    bool Open();
    void Close();
    void Empty();
    IEnumerable<uint> Formats();
    /// <summary>
    /// The bytes of the format's one memory block.
    /// </summary>
    byte[] Get(uint format);
    bool Set(uint format, byte[] data);
    uint Register(string name);
    /// <summary>
    /// The sequence number, to tell whether anything else was copied in between.
    /// </summary>
    uint Sequence();
}
