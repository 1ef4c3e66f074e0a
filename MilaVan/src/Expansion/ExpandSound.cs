/*
 * Synthesizes a two-note chime as an in-memory 16-bit mono PCM WAV and plays it through one lazily
 * created SoundPlayer, which is built on the first Play; playback failures are swallowed.
 */
using System.IO;
using System.Media;

namespace MilaVan.Expansion;

/// <summary>What you hear when a snippet goes in.</summary>
internal static class ExpandSound
{
    /// <summary>
    /// Created inside Play's try, so a failure building or loading the sound is caught there too.
    /// </summary>
    private static readonly Lazy<SoundPlayer> Player = new(() =>
    {
        var player = new SoundPlayer(new MemoryStream(Wave()));
        player.Load();
        return player;
    });

    public static void Play()
    {
        try
        {
            Player.Value.Play();
        }
        catch
        {
            // A missing audio device is no reason to lose a snippet.
        }
    }

    /// <summary>Two short notes, mellow rather than startling, peaking before anything clips.</summary>
    internal static byte[] Wave()
    {
        var samples = new List<short>();
        foreach (var (frequency, seconds) in new[] { (1320d, 0.035), (1760d, 0.055) })
        {
            var count = (int)(44100 * seconds);
            for (int i = 0; i < count; i++)
            {
                var t = i / 44100d;
                // Rises linearly over 3 ms, then decays with a time constant of a third of the
                // note.
                var envelope = Math.Min(1d, i / (44100d * 0.003)) * Math.Exp(-t / (seconds / 3));
                samples.Add((short)(Math.Sin(2 * Math.PI * frequency * t) * envelope * 0.18 * short.MaxValue));
            }
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // 1543 plus 2425 samples give 7936 data bytes, so this RIFF size is 7972.
        writer.Write(36 + samples.Count * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(44100);
        // Byte rate: 44100 mono samples of 2 bytes each.
        writer.Write(88200);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Count * 2);
        foreach (var sample in samples)
            writer.Write(sample);

        writer.Flush();
        return stream.ToArray();
    }
}
