using System;

namespace MilaVan.Core;

/// <summary>
/// One image embedded in a <see cref="RichDocument"/>, drawn inline where its run sits.
/// <see cref="Data"/> holds the pixels where they are loaded; <see cref="File"/> names the
/// picture by its content hash.
/// </summary>
public sealed record RichPicture(string Type, string File, byte[]? Data = null)
{
    /// <summary>Equality deliberately ignores <see cref="Data"/>: a picture with pixels loaded
    /// and the same picture without them compare equal, and the hash identifies the contents.</summary>
    public bool Equals(RichPicture? other) =>
        other is not null && Type == other.Type && File == other.File;
    /// <summary>
    /// The hash leaves out Data so that it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, File);

    /// <summary>A picture for the pixels a document brought in, naming it by content hash.</summary>
    public static RichPicture Of(byte[] data, string type) =>
        new(type, Pictures.FileName(Pictures.Sha256(data), type), data);

    /// <summary>The first 16 characters of <see cref="File"/>, or all of it when shorter.</summary>
    public string NewId => File.Length >= 16 ? File[..16] : File;
}
