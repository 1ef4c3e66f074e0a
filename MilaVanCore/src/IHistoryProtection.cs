namespace MilaVan.Core;

/** Encrypts history text with the Windows user key - what the file holds is not readable without this account */
public interface IHistoryProtection
{
    /// <summary>
    /// Only the same Windows account can undo this.
    /// </summary>
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
