namespace MilaVan.Core;

/// <summary>
/// Why a picture cannot be added; None means it can.
/// </summary>
public enum PictureProblem { None, TooLarge, SnippetFull }

/** Where new pictures are written */
public enum PictureStorage { Files, Inline }
