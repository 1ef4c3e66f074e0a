/*
 * Produces a repeatable stream of pseudo-random numbers from a 32-bit Mersenne Twister, seeded by
 * mixing one seed word into a fixed starting table. Random, Uniform, GetRandBits and Choice all
 * draw from Next, so each call advances the one shared state, and the order of calls fixes every
 * later value.
 */
using System.Numerics;

namespace MilaVan.Core;

public sealed class PythonRandom
{
    public PythonRandom(uint seed)
    {
        Initialize(19650218);
        var key = new[] { seed };
        var i = 1;
        var j = 0;
        for (var repeat = Math.Max(N, key.Length); repeat > 0; repeat--)
        {
            _mt[i] = (_mt[i] ^ (_mt[i - 1] ^ (_mt[i - 1] >> 30)) * 1664525) + key[j] + (uint)j;
            i++;
            j++;
            if (i >= N) { _mt[0] = _mt[N - 1]; i = 1; }
            if (j >= key.Length) j = 0;
        }
        for (var repeat = N - 1; repeat > 0; repeat--)
        {
            _mt[i] = (_mt[i] ^ (_mt[i - 1] ^ (_mt[i - 1] >> 30)) * 1566083941) - (uint)i;
            i++;
            if (i >= N) { _mt[0] = _mt[N - 1]; i = 1; }
        }
        // Setting the top bit keeps the state from being all zero. With _index at N, the first
        // Next call regenerates the whole table before it returns anything.
        _mt[0] = 0x80000000;
        _index = N;
    }

    private const int N = 624, M = 397;
    private int _index;
    private readonly uint[] _mt = new uint[N];

    private void Initialize(uint seed)
    {
        _mt[0] = seed;
        for (var i = 1; i < N; i++)
            _mt[i] = 1812433253u * (_mt[i - 1] ^ (_mt[i - 1] >> 30)) + (uint)i;
    }

    private uint Next()
    {
        if (_index >= N)
        {
            for (var i = 0; i < N; i++)
            {
                var y = (_mt[i] & 0x80000000) | (_mt[(i + 1) % N] & 0x7fffffff);
                _mt[i] = _mt[(i + M) % N] ^ (y >> 1) ^ ((y & 1) != 0 ? 0x9908b0df : 0);
            }
            _index = 0;
        }
        var value = _mt[_index++];
        value ^= value >> 11;
        value ^= (value << 7) & 0x9d2c5680;
        value ^= (value << 15) & 0xefc60000;
        value ^= value >> 18;
        return value;
    }

    public double Random()
    {
        // The 27 and 26 bits joined as a * 2^26 + b make a 53-bit integer, and scaling by 2^-53
        // puts it in [0, 1).
        var a = Next() >> 5;
        var b = Next() >> 6;
        return ((a * 67108864.0) + b) * (1.0 / 9007199254740992.0);
    }

    public double Uniform(double a, double b) => a + (b - a) * Random();

    public uint GetRandBits(int k) => Next() >> 32 - k;

    public int Choice(int count)
    {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // Rejection sampling over the fewest bits that hold count: for 5, three bits give 0 to 7,
        // and 5, 6 or 7 is drawn again.
        var bits = 32 - BitOperations.LeadingZeroCount((uint)count);
        var value = GetRandBits(bits);
        while (value >= count)
            value = GetRandBits(bits);
        return (int)value;
    }
}
