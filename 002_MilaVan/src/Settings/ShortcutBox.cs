// SKELETON: replaced by issue 9
using System.Windows.Controls;

namespace MilaVan.Settings;

internal sealed class ShortcutBox : TextBox
{
    public ShortcutBox(bool optional = false) => throw new NotImplementedException();
}
