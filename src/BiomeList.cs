/*
 * Turns a comma-separated list of biome names into a bit mask, matching each trimmed name without
 * regard to case, so " meadows, Swamp" gives 1 | 2 = 3.
 */
using System;
using System.Collections.Generic;

namespace WeatherOverhaul;

internal static class BiomeList
{
    /// <summary>
    /// Every value is a distinct power of two, so OR-ing them keeps each biome's bit apart.
    /// </summary>
    private static readonly Dictionary<string, int> Values = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Meadows", 1 }, { "Swamp", 2 }, { "Mountain", 4 }, { "BlackForest", 8 },
        { "Plains", 16 }, { "AshLands", 32 }, { "DeepNorth", 64 }, { "Ocean", 256 },
        { "Mistlands", 512 },
    };

    /// <summary>
    /// A null or empty list returns 0 and leaves unknown untouched. Blank tokens are skipped, and
    /// unrecognised names are appended to the caller's list without changing the mask. A repeated
    /// name sets the same bit again, which is harmless.
    /// </summary>
    public static int Parse(string list, List<string> unknown)
    {
        if (string.IsNullOrEmpty(list))
        {
            return 0;
        }

        var mask = 0;
        foreach (var token in list.Split(','))
        {
            var name = token.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            if (Values.TryGetValue(name, out var bit))
            {
                mask |= bit;
            }
            else
            {
                unknown.Add(name);
            }
        }

        return mask;
    }
}
