using System.Runtime.InteropServices;

namespace MilaVan.Expansion;

/// <summary>
/// Windows keeps a program from sending input to one that runs at a higher integrity level, such
/// as one run as administrator.
/// </summary>
internal static class Integrity
{
    private const uint ProcessQueryLimitedInformation = 0x1000, TokenQuery = 0x0008;
    private const int TokenIntegrityLevel = 25;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int kind, nint information, int length, out int returned);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Whether this process may send input to that one: its level is not above ours. A level that
    /// cannot be read counts as out of reach.
    /// </summary>
    public static bool Reachable(uint processId) =>
        Level(processId) is { } theirs && Level((uint)Environment.ProcessId) is { } ours && theirs <= ours;

    /// <summary>The process's mandatory level, such as 0x2000 (medium) or 0x3000 (high).</summary>
    private static uint? Level(uint processId)
    {
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId), token = 0, label = 0;
        try
        {
            if (process == 0 || !OpenProcessToken(process, TokenQuery, out token))
                return null;

            // The first call asks for the size.
            GetTokenInformation(token, TokenIntegrityLevel, 0, 0, out var length);
            label = Marshal.AllocHGlobal(length);
            if (!GetTokenInformation(token, TokenIntegrityLevel, label, length, out _))
                return null;

            // The label starts with its SID, whose last sub-authority is the level.
            var sid = Marshal.ReadIntPtr(label);
            return (uint)Marshal.ReadInt32(GetSidSubAuthority(sid, Marshal.ReadByte(GetSidSubAuthorityCount(sid)) - 1u));
        }
        finally
        {
            if (label != 0)
                Marshal.FreeHGlobal(label);
            if (token != 0)
                CloseHandle(token);
            if (process != 0)
                CloseHandle(process);
        }
    }
}
