/*
 * Enums for rich-text lists and the replace animation.
 */
namespace MilaVan.Core;

public enum RichList { None = 0, Bullet = 1, Number = 2 }
public enum ReplacePaint { Ink, Violet, White, OnViolet, Background, Caret }
public enum ReplacePart { Cover, Text, Box, Ellipse, Line, Caret }

/// <summary>
/// Off is 0, and the rest number upward from Glide at 1.
/// </summary>
public enum ReplaceAnimation { Off, Glide = 1, Typewriter, Pill, Sweep, Pop, Unfold, Decode, Focus, SlideIn, Bubble }
