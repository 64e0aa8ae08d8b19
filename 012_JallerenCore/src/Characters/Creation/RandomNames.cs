using Jalleren.Core.Randomness;

namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// Random character names, made reproducibly from a party seed and a name seed.
/// </summary>
public static class RandomNames
{
    /// <summary>
    /// Re-seeds the generator with party + name seed and draws (and discards) one scaled
    /// number. It then picks a first name of the right gender from the male or female
    /// table, then the surname, and finally re-seeds with the clock seed.
    /// </summary>
    public static string Make(IRandomSource random, NameTables names, int partySeed, int seed, NameKind kind, uint clockSeed)
    {
        // The ushort cast wraps the sum modulo 65536, so only partySeed + seed counts, and
        // swapping the two seeds gives the same name.
        random.Seed((ushort)(partySeed + seed));
        random.Scaled(1000);   // drawn to stay in step; the result is discarded

        IReadOnlyList<string> maleNames = names.MaleNames;
        IReadOnlyList<string> femaleNames = names.FemaleNames;

        // Each pick draws one number, the first name before the surname, so the order fixes which
        // draw lands where.
        string result = kind switch
        {
            NameKind.Man => Pick(random, maleNames) + " " + Pick(random, names.Surnames),
            NameKind.Woman => Pick(random, femaleNames) + " " + Pick(random, names.Surnames),
            NameKind.PatricianMan => Pick(random, maleNames) + " " + Pick(random, names.PatricianSurnames),
            NameKind.PatricianWoman => Pick(random, femaleNames) + " " + Pick(random, names.PatricianSurnames),
            NameKind.ManFirstNameOnly => Pick(random, maleNames),
            _ => Pick(random, femaleNames),   // any name that is not a man is a woman
        };

        // Re-seeding with the clock stops later rolls from following the name seed. Only the low
        // 16 bits of the clock seed are used.
        random.Seed((ushort)clockSeed);
        return result;
    }

    // Picks an entry of the table at random.
    private static string Pick(IRandomSource random, IReadOnlyList<string> list) =>
        list[random.Scaled(list.Count)];

    /// <summary>The first word of a full name, cut to at most nine characters.</summary>
    public static string Nickname(string fullName)
    {
        int space = fullName.IndexOf(' ', StringComparison.Ordinal);
        // A first word longer than nine characters is cut to nine. A name without a space counts
        // as one word, and an empty name gives an empty string.
        int length = Math.Clamp(space < 0 ? fullName.Length : space, 0, 9);
        return fullName.Substring(0, length);
    }
}
