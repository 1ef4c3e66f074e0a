using System;
using System.Security.Cryptography;

namespace MilaVan.Direct;

/// <summary>
/// Checks a downloaded installer against what the update file promised: its length, its SHA-256
/// and an ECDSA signature (SHA-256 over the bytes) made with the maker's update key.
/// </summary>
public static class UpdateSignature
{
    /// <param name="publicKey">The update key as SubjectPublicKeyInfo (DER). Without one
    /// nothing is accepted.</param>
    public static bool Verify(byte[] data, UpdateInstaller installer, byte[]? publicKey)
    {
        if (publicKey is not { Length: > 0 } || data.LongLength != installer.Length
            || !string.Equals(Convert.ToHexString(SHA256.HashData(data)), installer.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(data, installer.Signature, HashAlgorithmName.SHA256);
        }
        // A key that is not an EC key is refused like a wrong signature.
        catch (CryptographicException)
        {
            return false;
        }
    }
}
