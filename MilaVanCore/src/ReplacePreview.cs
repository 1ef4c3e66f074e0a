/*
 * Maps a time in seconds to one frame of a looping replacement preview. Loop sums the phase
 * lengths, and At wraps the time into that loop and then subtracts each phase in turn, so both
 * must list the same phases in the same order.
 */
namespace MilaVan.Core;

/// <summary>The timeline of a looping preview of a replacement: the abbreviation typed, a pause,
/// the effect, then the result held before the loop begins again.</summary>
public static class ReplacePreview
{
    public const double Before = 0.4;
    public const double PerCharacter = 0.13333333333333333;
    public const double Typed = 0.3;
    public const double After = 1.2;

    public static double Loop(ReplaceAnimation animation, int abbreviationLength) =>
        Before + abbreviationLength * PerCharacter + Typed +
        ReplaceMotion.Duration(animation) + After;

    public static Moment At(double seconds, ReplaceAnimation animation, int abbreviationLength)
    {
        var loop = Loop(animation, abbreviationLength);
        // A NaN or negative time shows the first frame.
        var t = double.IsNaN(seconds) || seconds < 0 ? 0 : seconds % loop;
        if (t < Before)
            return new Moment(0, false, null, false, 0);
        t -= Before;
        var type = abbreviationLength * PerCharacter;
        if (t < type)
            return new Moment(Math.Min(abbreviationLength, 1 + (int)(t / PerCharacter)), true, null, false, 0);
        t -= type;
        if (t < Typed)
            return new Moment(abbreviationLength, true, null, false, 0);
        t -= Typed;
        var effect = ReplaceMotion.Duration(animation);
        if (t < effect)
            return new Moment(abbreviationLength, false, t / effect, false, 0);
        t -= effect;
        // Fade rises from 0 to 1 over the first 0.15 seconds of the final hold.
        return new Moment(abbreviationLength, true, null, true, Math.Clamp(t / 0.15, 0, 1));
    }

    public readonly record struct Moment(int Characters, bool Caret, double? Effect, bool Done, double Fade);
}
