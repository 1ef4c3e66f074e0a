using System.Text;
using MilaVan.Core;

namespace MilaVan.Tests.ClipboardHistory;

/// <summary>A clipboard in memory: each Copy is a change with a new sequence number.</summary>
sealed class TestClipboard : IClipboard, IClipboardContents
{
    Dictionary<string, byte[]> _formats = [];

    public uint SequenceNumber { get; private set; }
    public bool Locked { get; set; }
    public int Reads { get; private set; }

    public TestClipboard Copy(params (string Name, byte[] Data)[] formats)
    {
        _formats = formats.ToDictionary(f => f.Name, f => f.Data);
        SequenceNumber++;
        return this;
    }

    public TestClipboard CopyText(string text) => Copy((ClipFormats.UnicodeText, Encoding.Unicode.GetBytes(text + "\0")));

    public bool TryRead(Action<IClipboardContents> read)
    {
        if (Locked) return false;
        Reads++;
        read(this);
        return true;
    }

    public IReadOnlyList<string> Formats => [.. _formats.Keys];
    public long SizeOf(string format) => _formats.TryGetValue(format, out var data) ? data.Length : -1;
    public byte[] Read(string format) => _formats.GetValueOrDefault(format)!;

    public IReadOnlyList<ClipFormat> Save() => throw new NotSupportedException();
    public uint? Put(IReadOnlyList<ClipFormat> formats) => throw new NotSupportedException();
    public void Restore(IReadOnlyList<ClipFormat> saved, uint sequence) => throw new NotSupportedException();
}

/// <summary>Seals by a marker and XOR, so a test can tell that nothing reaches the disk in plain text.
/// Unsealing what it did not seal gives nothing, as the Windows one does.</summary>
sealed class TestProtection : IHistoryProtection
{
    static readonly byte[] Marker = "SEALED:"u8.ToArray();

    public bool Fails { get; set; }
    public int Unsealed { get; private set; }

    public byte[] Protect(byte[] data) => Fails ? throw new IOException("cannot seal") : [.. Marker, .. data.Select(b => (byte)(b ^ 0x5A))];

    public byte[] Unprotect(byte[] data)
    {
        Unsealed++;
        return data.AsSpan().StartsWith(Marker) ? [.. data.Skip(Marker.Length).Select(b => (byte)(b ^ 0x5A))] : null!;
    }
}

/// <summary>A PNG stays as it is; a bitmap becomes a PNG four times its size; anything else cannot be read.</summary>
sealed class TestPictures : IClipPictures
{
    public ClipPicture ToPng(byte[] data, string format) => format switch
    {
        ClipFormats.Png => new(data, 3, 2),
        ClipFormats.Dib => new(new byte[data.Length * 4], 3, 2),
        _ => null!,
    };

    public byte[] ToDib(byte[] png) => throw new NotSupportedException();
}
