// SKELETON: replaced by issue 8
namespace MilaVan.Core;

public sealed class ClipboardRecorder
{
    public ClipboardRecorder(ClipboardHistoryStore store, IClipPictures pictures, Func<bool> active, ClipLimits? limits = null) => throw new NotImplementedException();

    public ClipRecordResult Record(IClipboard clipboard) => throw new NotImplementedException();
}
