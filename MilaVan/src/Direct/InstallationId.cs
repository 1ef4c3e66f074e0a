using Microsoft.Win32;

namespace MilaVan.Direct;

internal static class InstallationId
{
    /// <summary>
    /// Windows' own identifier of this PC (MachineGuid), which outlasts a reinstall of the app. It
    /// never leaves the PC as it is: InstallCounter.InstallFor keeps only a hash of it. Null where it
    /// cannot be read, and a random identifier is made instead.
    /// </summary>
    public static string? MachineId
    {
        get
        {
            try
            {
                // The 64-bit view, since a 32-bit process would otherwise read the redirected key,
                // which has no MachineGuid.
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
