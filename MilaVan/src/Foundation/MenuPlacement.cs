using System.Reflection;
using System.Windows;

namespace MilaVan.Foundation;

/// <summary>Menus open to the right of where they are opened from, as on a desktop, even where
/// Windows is set for a right-handed pen and would open them to the left.</summary>
public static class MenuPlacement
{
    public static void UseStandardAlignment()
    {
        // WPF reads the setting into this field and offers no way to change it.
        var field = typeof(SystemParameters).GetField("_menuDropAlignment",
            BindingFlags.NonPublic | BindingFlags.Static);
        void Apply()
        {
            if (SystemParameters.MenuDropAlignment) field?.SetValue(null, false);
        }
        Apply();
        // Windows sends the setting again when it changes.
        SystemParameters.StaticPropertyChanged += (_, _) => Apply();
    }
}
