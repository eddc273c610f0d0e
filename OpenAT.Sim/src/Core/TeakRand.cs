using System;

namespace OpenAT.Sim.Core;

/// <summary>
/// The game's deterministic PRNG: the classic LCG (state * 214013 + 2531011), taking the
/// HIGH 16 bits. Do not use <c>System.Random</c> for game logic — sequences must be
/// reproducible from the seed.
/// </summary>
public sealed class TeakRand
{
    public const uint Multiplier = 214013;    // 0x341FD
    public const uint Increment = 2531011;    // 0x269EC3

    public uint Seed { get; private set; }
    public uint Value { get; private set; }

    public TeakRand() { }
    public TeakRand(uint seed) { SetSeed(seed); }
    public TeakRand(int seed) { SetSeed((uint)seed); }

    public void SetSeed(uint seed) { Seed = seed; Value = seed; }
    public void SetSeed(int seed) => SetSeed((uint)seed);

    /// <summary>Restore from a save, which persists seed + current value.</summary>
    public void Restore(uint seed, uint value) { Seed = seed; Value = value; }

    /// <summary>Rewind to the seed value (does not change the seed).</summary>
    public void Reset() => Value = Seed;

    /// <summary>Advance and return the next value in [0, 65535].</summary>
    public int Rand()
    {
        // Unchecked uint arithmetic wraps mod 2^32, and this wrap is part of the sequence.
        Value = Value * Multiplier + Increment;   // uint wraparound
        // The top 16 bits are returned because the low bits of this LCG have short periods.
        return (int)(Value >> 16);
    }

    /// <summary>[0, n); returns 0 when n &lt;= 0.</summary>
    public int Rand(int n) => n > 0 ? Rand() % n : 0;

    /// <summary>Inclusive range [min, max]; returns min when max &lt; min.</summary>
    public int Rand(int min, int max) => max >= min ? Rand() % (max - min + 1) + min : min;

    /// <summary>
    /// Percent 0 never passes, and 100 or more always passes.
    /// </summary>
    public bool Chance(int percent) => Rand(100) < percent;
}
