/*
 * Declares six named constants numbered zero through five in declaration order.
 */
namespace MilaVan.Settings;

/// <summary>Left-nav settings sections.</summary>
public enum SettingsSection
{
    /// <summary>
    /// Reordering members renumbers them and changes any stored integer values.
    /// </summary>
    Library,
    General,
    Expansion,
    Animation,
    ClipboardHistory,
    About
}
