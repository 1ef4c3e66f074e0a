namespace MilaVan.Core;

/// <summary>
/// Makes each clipboard change into at most one history item: reads the clipboard through
/// <see cref="ClipboardCapture.Read"/>, leaves out what is concealed, unsupported or too large,
/// moves a repeated copy to the top, and adds anything new to the store with its picture as PNG.
/// </summary>
public sealed class ClipboardRecorder
{
    private readonly ClipboardHistoryStore _store;
    private readonly IClipPictures _pictures;
    private readonly Func<bool> _active;
    private readonly ClipLimits _limits;
    /// <summary>The sequence number of the last clipboard read to the end, so one change is recorded once.</summary>
    private uint? _read;

    public ClipboardRecorder(ClipboardHistoryStore store, IClipPictures pictures, Func<bool> active, ClipLimits? limits = null)
    {
        _store = store;
        _pictures = pictures;
        _active = active;
        _limits = limits ?? ClipLimits.Default;
    }

    /// <summary>Records what the clipboard holds now; Locked when another program holds it, so the caller may try again.</summary>
    public ClipRecordResult Record(IClipboard clipboard)
    {
        if (!_active()) return new(ClipRecorded.Inactive);
        var sequence = clipboard.SequenceNumber;
        if (sequence == _read) return new(ClipRecorded.Unchanged);
        ClipRead? read = null;
        if (!clipboard.TryRead(contents => read = ClipboardCapture.Read(contents, _limits)) || read is null)
            return new(ClipRecorded.Locked);
        _read = sequence;
        if (read.Capture is not { } capture)
        {
            return new(read.Skip switch
            {
                ClipSkip.Concealed => ClipRecorded.Concealed,
                ClipSkip.TooLarge => ClipRecorded.TooLarge,
                _ => ClipRecorded.Unsupported,
            }, Note: read.Note);
        }
        var now = DateTimeOffset.UtcNow;
        var hash = capture.Hash();
        if (_store.Repeat(hash, now) is { } repeated) return new(ClipRecorded.Repeated, repeated);
        ClipPicture? picture = capture.PictureData is { } data ? _pictures.ToPng(data, capture.PictureFormat ?? "") : null;
        // A bitmap was weighed against the source budget before it was converted; the PNG that is
        // kept is weighed against the item budget. Text keeps going without its picture.
        if (picture is not null && picture.Png.Length > _limits.ItemBytes)
        {
            if (capture.Kind == ClipKind.Picture)
                return new(ClipRecorded.TooLarge, Note: $"a picture of {picture.Png.Length} bytes as PNG, more than {_limits.ItemBytes}");
            picture = null;
        }
        if (capture.Kind == ClipKind.Picture && picture is null)
            return new(ClipRecorded.Unsupported, Note: "a picture that could not be read");
        var item = _store.Add(new ClipItem(Guid.NewGuid().ToString("N"), capture.Kind, now, false, hash,
            capture.Text, capture.Rtf, capture.Html, capture.Files), picture);
        return new(ClipRecorded.Added, item);
    }
}
