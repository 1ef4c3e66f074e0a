namespace MilaVan.Direct;

/// <summary>
/// A review as the form holds it: stars from 1 to 5 (0 while none is chosen), the name it is
/// shown under, and its text. Kept in the settings while it is unfinished.
/// </summary>
public sealed record ReviewDraft(int Rating = 0, string Name = "", string Text = "");
