using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// The history file sealed to the one account that wrote it through the Windows data protection
/// functions, so what was copied is not read by another account or from a copy of the file.
/// Windows keeps the key. The entropy is not a secret from anyone who can read this assembly; it
/// only keeps these bytes apart from anything else the account has sealed.
/// </summary>
internal sealed class UserProtection : IHistoryProtection
{
    /// <summary>Mixed into the account's key so this history's bytes do not unseal anything else the account has sealed.</summary>
    private static readonly byte[] Entropy = "MilaVan clipboard history"u8.ToArray();

    /// <summary>
    /// Sealing that fails throws, while unsealing that fails gives nothing. The error is the one
    /// left by the failed call, which was made with SetLastError.
    /// </summary>
    public byte[] Protect(byte[] data) => Run(data, protect: true)
        ?? throw new IOException($"Windows could not protect the data (error {Marshal.GetLastPInvokeError()}).");

    /// <summary>
    /// Nothing when the bytes cannot be unsealed, for instance when they were sealed by another
    /// account or are damaged.
    /// </summary>
    public byte[] Unprotect(byte[] data) => Run(data, protect: false);

    /// <summary>Seals, or unseals, through the account's key; nothing when Windows cannot.</summary>
    private static byte[] Run(byte[] data, bool protect)
    {
        // Pinned so the collector cannot move the arrays while Windows reads them through raw
        // pointers.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropy = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var blob = new Blob { Size = data.Length, Data = input.AddrOfPinnedObject() };
            var mix = new Blob { Size = Entropy.Length, Data = entropy.AddrOfPinnedObject() };
            // No prompt is ever shown, as there may be no one to answer it.
            var done = protect
                ? CryptProtectData(ref blob, null, ref mix, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output)
                : CryptUnprotectData(ref blob, IntPtr.Zero, ref mix, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            // On failure Windows hands back no block, so there is nothing to free.
            if (!done) return null;
            try
            {
                var bytes = new byte[output.Size];
                Marshal.Copy(output.Data, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                // Windows allocates the output block, and it has to be released with LocalFree
                // once it is copied.
                LocalFree(output.Data);
            }
        }
        finally
        {
            // Both handles are freed on every path, including failure and exceptions.
            input.Free();
            entropy.Free();
        }
    }

    /// <summary>Never ask: this may run with no one at the keyboard.</summary>
    private const int UiForbidden = 0x1;

    /// <summary>
    /// This has the DATA_BLOB layout: the byte count, then the pointer.
    /// </summary>
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob dataIn, string description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
