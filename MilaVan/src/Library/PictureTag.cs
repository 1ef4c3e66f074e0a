/*
 * Turns a picture reference and its size into a bar-separated tag string and reads it back,
 * returning null for anything that isn't such a tag.
 */
using System;
using MilaVan.Core;

namespace MilaVan.Library
{
    internal sealed record PictureTag(string Id, RichPicture Picture, int Width, int Height)
    {
        private const string Prefix = "belsarel-picture|";
        /// <summary>
        /// Id "a", type "png", file "x", 10 by 20 gives "belsarel-picture|a|png|x|10|20", six parts
        /// in all.
        /// </summary>
        public string Text => string.Join('|', Prefix.TrimEnd('|'), this.Id, this.Picture.Type, this.Picture.File, this.Width.ToString(System.Globalization.CultureInfo.InvariantCulture), this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
        /// <summary>
        /// Only a string with exactly six parts and numeric sizes parses, so a bar inside any field
        /// makes it return null.
        /// </summary>
        public static PictureTag Parse(object tag) => tag is string value && value.StartsWith(Prefix, StringComparison.Ordinal) &&
            value.Split('|') is { Length: 6 } parts && int.TryParse(parts[4], out int width) && int.TryParse(parts[5], out int height)
                ? new PictureTag(parts[1], new RichPicture(parts[2], parts[3], null), width, height)
                : null;
    }
}
