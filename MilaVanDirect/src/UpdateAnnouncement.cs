using System;

namespace MilaVan.Direct;

/// <summary>
/// When a found update is put in front of the user.
/// </summary>
public static class UpdateAnnouncement
{
    /// <summary>How long a critical notice that was shown rests before it comes back.</summary>
    static readonly TimeSpan CriticalRepeat = TimeSpan.FromDays(1);

    /// <summary>
    /// A normal update is announced once. A critical one is announced again at the first check of
    /// each launch and a day after its last alert, until it is installed.
    /// </summary>
    public static bool ShouldAnnounce(string version, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? alert, bool firstCheckSinceLaunch, DateTimeOffset now)
    {
        if (!critical)
            return announced != version;
        return alert is not { } last || last.Version != version || firstCheckSinceLaunch
               || now - last.Date >= CriticalRepeat;
    }
}
