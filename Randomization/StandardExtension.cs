/*
 * Shuffles sequences and strings. Each index comes from a shared generator that seeds a new
 * System.Random from four cryptographic bytes on every call. The shuffle copies the input to an
 * array and yields lazily, so enumerating the result again gives a new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Randomization
{
    internal static class ShuffleExtensions
    {
        static readonly Lazy<RandomSource.SecureRandom> SharedRandom = new Lazy<RandomSource.SecureRandom>(() => new RandomSource.SecureRandom());

        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
        {
            T[] items = source.ToArray();
            for (int i = 0; i < items.Length; i++)
            {
                // Picks only from the not-yet-yielded tail i..end. Copying items[i] into slot c
                // keeps every unyielded item in that tail, so each item is yielded exactly once.
                int c = SharedRandom.Value.NextInRange(i, items.Length);
                yield return items[c];
                items[c] = items[i];
            }
        }
        public static string ShuffleString(this string text)
        {
            char[] chars = text.Shuffle().ToArray();
            return new string(chars);
        }
    }
}

namespace RandomSource
{
    class SecureRandom
    {
        readonly System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();

        public int NextSeed()
        {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            int seed = BitConverter.ToInt32(bytes, 0);
            return seed;
        }

        public int NextBelow(int max)
        {
            return NextInRange(0, max);
        }

        public int NextInRange(int min, int max)
        {
            int seed = NextSeed();
            var Randomizer = new Random(seed);
            // The upper bound is exclusive: NextInRange(2, 5) returns 2, 3 or 4.
            return Randomizer.Next(min, max);
        }
    }
}
