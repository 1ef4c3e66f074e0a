/*
 * Formats a Version as text, leaving out build and revision unless above zero.
 */
namespace MilaVan.Core;

public static class VersionText
{
    public static string Format(Version version)
    {
        var core = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
        return version.Revision > 0 ? $"{core} ({version.Revision})" : core;
    }
}
