// SKELETON: replaced by issue 6
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Expansion;

internal sealed class DesktopOutput : IOutput
{
    public DesktopOutput(ClipboardKeeper clipboard, Dispatcher ui) => throw new NotImplementedException();

    public static TimeSpan PasteTime => throw new NotImplementedException();

    public static IReadOnlyList<Native.INPUT> PasteKeys(int erase) => throw new NotImplementedException();

    public nint Foreground() => throw new NotImplementedException();

    public Target Describe(nint window) => throw new NotImplementedException();

    public bool ModifiersDown() => throw new NotImplementedException();

    public string ClipboardText() => throw new NotImplementedException();

    public void Replace(int erase, MilaVan.Core.Expansion text, Action? sent = null) => throw new NotImplementedException();

    public void Type(int erase, MilaVan.Core.Expansion text, nint window, TypedLineBreak lineBreak, Func<bool> interrupted) => throw new NotImplementedException();

    public CaretSpot Caret(nint window) => throw new NotImplementedException();

    public bool Prepare(EffectRequest request) => throw new NotImplementedException();

    public void Animate(EffectRequest request) => throw new NotImplementedException();

    public void PlaySound() => throw new NotImplementedException();
}
