namespace Jalleren.Audio.Packs;

/// <summary>
/// One catalogued piece of the game's audio.
/// </summary>
/// <param name="Name">The key it is found under.</param>
/// <param name="Kind">Music or a sound effect.</param>
/// <param name="Number">The music or sound number the game plays it by.</param>
/// <param name="Loops">Whether it plays again on reaching its end.</param>
/// <param name="Where">Where the game plays it, as far as known.</param>
public sealed record AudioCue(string Name, AudioKind Kind, int Number, bool Loops, string Where);

/// <summary>
/// The game's known music and sound-effect cues. Each has the number the
/// game plays it by and the place it is played, as far as known.
/// </summary>
public static class AudioCatalogue
{
    /// <summary>
    /// Both lookups below are built from this list when the type loads. A name repeated in any
    /// case, or a repeated kind and number, throws at that point. Music and effects may share a
    /// number, as 10 does.
    /// </summary>
    public static IReadOnlyList<AudioCue> All { get; } =
    [
        Music("church-district", 8, true, "the church district (cards R048+0x2504)"),
        Music("inn-1", 9, true, "an inn at night, by day one of two at random; camp in a town, one of two"),
        Music("inn-2", 10, true, "an inn by day, the other of two; camp in a town, the other of two"),
        Music("marketplace", 11, true, "the marketplace by day (R049+0x05B2)"),
        Music("crafts-quarter", 12, true, "the business district, the crafts quarter and the military crafts quarter"),
        Music("saint-prayer", 13, true, "praying to a saint (the previous piece comes back afterwards)"),
        Music("city-square-day", 14, true, "the city square by day (R048+0x1B18)"),
        Music("university", 15, true, "the university (R056+0x088C)"),
        Music("shell-game", 16, true, "the shell-game swindler in the market (R088+0x0B20)"),
        Music("fortress-day", 17, true, "the city lord's fortress by day (R050+0x1CEE)"),
        Music("party-death", 18, false, "the whole party dies (R029+0x2278)"),
        Music("travel-1", 19, true, "travelling on the map, one of two at random (R030+0x00A8)"),
        Music("travel-2", 20, true, "travelling on the map, the other of two; also the character creation (R037+0x0000)"),
        Music("camp-wilderness", 21, true, "camping in the wilderness (R036+0x0082)"),
        Music("city-dungeon", 22, true, "the city dungeon (R047+0x01A6)"),
        Music("grove-day", 23, true, "a grove outside the city by day (R052+0x104C)"),
        Music("travel-notice", 24, false, "the cue when the map travel notices a place"),
        Music("city-walls-day", 27, true, "before the city walls by day (R045+0x04C0)"),
        Music("city-walls-night", 28, true, "before the city walls at night (R045+0x04C0)"),
        Music("grove-night", 29, true, "a grove outside the city at night (R052+0x164E)"),
        Music("robbers-city", 31, false, "robbers in a city street (R053+0x0000)"),
        Music("ambush", 32, false, "robbers or bandits on the road, a spider nest, schrats in the forest"),
        Music("wild-hunt", 35, false, "the Wild Hunt rides at night"),
        Music("holzfrau", 36, false, "a holzfrau's advice about the saints (R086+0x0C40)"),
        Music("schrat-fruit", 37, false, "a schrat's magic fruit; the Wild Hunt's quarry (R087+0x14EE, R086+0x084E)"),
        Music("dream-1", 38, false, "called in a dream, first part (R117+0x0896)"),
        Music("dream-2", 39, false, "called in a dream, second part (R117+0x0896)"),
        Music("astrologer", 40, false, "the astrologer's manor (R117+0x03AA)"),
        Music("hamlet-square", 41, true, "a hamlet's square (R077+0x1320)"),
        Music("templars-burning", 42, false, "Templars burning a friar (R117+0x1152)"),
        Music("ending-prelude", 45, false, "the start of the ending (R133+0x186C; plays ENDDARK1.DGT's speech)"),
        Music("opening-1", 47, false, "the opening, first scene (root 03A1:000A; plays OPENDARK.DGT's clips)"),
        Music("opening-2", 48, false, "the opening, second scene"),
        Music("opening-3", 49, false, "the opening, third scene"),
        Music("opening-4", 50, false, "the opening, fourth scene"),
        Music("opening-5", 51, false, "the opening, fifth scene"),
        Music("opening-6", 52, false, "the opening, sixth scene"),
        Music("opening-7", 53, false, "the opening, seventh scene"),
        Music("ending-1", 54, false, "the ending, first scene (R133+0x186C)"),
        Music("ending-2", 55, false, "the ending, second scene"),
        Music("ending-3", 56, false, "the ending, third scene"),
        Music("ending-4", 57, false, "the ending, fourth scene (ENDDARK2.DGT's speech from here)"),
        Music("ending-5", 58, false, "the ending, fifth scene"),
        Music("ending-6", 59, false, "the ending, sixth scene"),
        Effect("battle-death", 10, "a combatant dies (R014+0x2324)"),
        Effect("battle-missile-heavy", 11, "a heavy missile is loosed (R018+0x0000)"),
        Effect("battle-cloud", 12, "a cloud or slowing spell or potion lands (R019+0x0000)"),
        Effect("battle-blast", 13, "a flash or blast lands (R019+0x0000)"),
        Effect("battle-ambush-seen", 14, "hidden enemies are spotted (R014+0x4442)"),
        Effect("battle-missile-light", 15, "an arrow or bolt is loosed (R018+0x0000)"),
        Effect("battle-knockback", 16, "a hit knocks the target back"),
        Effect("battle-swing", 17, "a melee swing that does not hit"),
        Effect("battle-refused", 18, "an order that cannot be carried out (R014+0x4694; plays even with effects off)"),
    ];

    /// <summary>
    /// Music loops only where the entry says so.
    /// </summary>
    private static AudioCue Music(string name, int number, bool loops, string where) =>
        new(name, AudioKind.Music, number, loops, where);

    /// <summary>
    /// Effects never loop.
    /// </summary>
    private static AudioCue Effect(string name, int number, string where) =>
        new(name, AudioKind.Effect, number, false, where);

    /// <summary>
    /// Static fields start in the order they are written, so All must stay above these two lookups
    /// or they would read null.
    /// </summary>
    private static readonly Dictionary<string, AudioCue> ByName =
        All.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<(AudioKind, int), AudioCue> ByNumber =
        All.ToDictionary(c => (c.Kind, c.Number));

    /// <summary>Numbers 0..7 are the driver's control calls, not a song's own start.</summary>
    public static bool IsControl(int musicNumber) => musicNumber is >= 0 and <= 7;

    /// <summary>
    /// Returns the catalogued piece with the given key, or null if there is
    /// none. A name of the form <c>music-XX</c> or <c>effect-XX</c>, with two
    /// hexadecimal digits, resolves for any number, so an entry with no known
    /// name still gets its own key. The one exception is a music control
    /// number, which never resolves.
    /// </summary>
    public static AudioCue? Find(string name)
    {
        // A catalogued name is tried before the music-XX form, so a cue named that way wins.
        if (ByName.TryGetValue(name, out AudioCue? cue)) return cue;
        foreach ((string prefix, AudioKind kind) in new[] { ("music-", AudioKind.Music), ("effect-", AudioKind.Effect) })
        {
            // The name needs exactly two hex digits, in either case, with no sign. So "music-08"
            // is the church district, "effect-0a" is the battle death, and "music-05" finds
            // nothing. The blank names that Find(kind, number) makes use the number's low byte, so
            // only numbers 0 to 255 come back under their own number.
            if (name.Length != prefix.Length + 2
                || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(name.AsSpan(prefix.Length), System.Globalization.NumberStyles.AllowHexSpecifier,
                    null, out int number)) continue;
            // A music control number is never a piece of music.
            if (kind == AudioKind.Effect || !IsControl(number))
                return Find(kind, number);
        }
        // This covers the music control numbers too, although Find(kind, number) itself makes
        // blank entries for them.
        return null;
    }

    /// <summary>
    /// Returns the catalogued piece for a number of the given kind. If the
    /// number has no known name yet, a blank entry is made for it.
    /// </summary>
    public static AudioCue Find(AudioKind kind, int number) =>
        ByNumber.TryGetValue((kind, number), out AudioCue? cue)
            ? cue
            : new AudioCue($"{(kind == AudioKind.Music ? "music" : "effect")}-{number & 0xFF:x2}",
                kind, number, kind == AudioKind.Music, "not played by the game as far as known");
}
