// SKELETON: replaced by issue 9
using System.Windows.Controls;
using System.Windows.Media;
using MilaVan.Foundation;

namespace MilaVan.Settings;

internal sealed class SettingsPanel : Grid
{
    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, CoffeeLink coffee, ImageSource logo, string appName, string version) => throw new NotImplementedException();

    public event Action? CloseRequested;

    public event Action<string>? SectionChanged;

    public string? SelectedId => throw new NotImplementedException();

    public void Select(string id) => throw new NotImplementedException();
}
