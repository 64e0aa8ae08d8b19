using Jalleren.Content.Formats.Battles;
using Jalleren.Core.Battles.Tactics;

namespace Jalleren.Presentation.Battles;

/// <summary>
/// What the tactical model sees of the animation archive: the descriptor that drives a strike, and the cell and frame
/// sizes its family is drawn at.
/// </summary>
/// <remarks>
/// Kept apart from the model because both of these are answers the model cannot compute itself — the descriptor is
/// game data, and so are the sizes of an animation. <see cref="AnimationInfo"/> is what travels to the presentation;
/// it carries the animation's own cell steps when its header asks for them.
/// </remarks>
public sealed class AnimationLibrary : IAnimationLibrary
{
    private readonly BattleAssets _assets;
    private readonly Dictionary<string, (int CellWidth, int CellHeight, int FrameWidth, int FrameHeight)> _sizes;

    /// <summary>
    /// The palette-remapped drawings, keyed by source and palette slot — several combatants can share one source at once, so the slot is
    /// what tells them apart.
    /// </summary>
    private readonly Dictionary<(string Name, int Slot), CombatAnimation> _drawn = new();

    public AnimationLibrary(BattleAssets assets)
    {
        _assets = assets;
        _sizes = ReadSizes(assets.Files.Read("TACANIM.DB"));
    }

    public AnimationInfo? Find(string code, string posture, string weapon)
    {
        CombatAnimation? animation = _assets.Animations.Load(code, posture, weapon);
        if (animation is null)
            return null;
        // The ungripped contact sheets carry no strike sequence of their own, so no hit sequence is looked up for them.
        bool ungripped = posture.Equals("DY", StringComparison.OrdinalIgnoreCase);
        // An empty weapon name also yields no hit row.
        HitRow? hits = ungripped || weapon.Length == 0 ? null : _assets.HitSequences.For(weapon);
        // Header entry 12 is -1 when the animation has no cell steps of its own. Any other value
        // passes StepX and StepY on.
        bool bowShot = animation.Header[12] != -1;
        // The name leaves out the weapon for DY, the same way Drawn builds its source name.
        return new AnimationInfo(
            code + posture + (ungripped ? "" : weapon),
            animation.Header,
            bowShot ? animation.StepX : null,
            bowShot ? animation.StepY : null,
            animation.FrameCount, hits);
    }

    /// <summary>
    /// Both the stored names and the query are upper-cased, so case never decides a match.
    /// </summary>
    public (int CellWidth, int CellHeight, int FrameWidth, int FrameHeight)? Sizes(string family) =>
        _sizes.TryGetValue(family.ToUpperInvariant(), out var size) ? size : null;

    /// <summary>
    /// The animation drawn in one combatant's own palette range, building it on first request.
    /// </summary>
    /// <remarks>
    /// Several combatants can share one source, and each of the first five slots is recoloured over its own block of
    /// eight palette entries, so the decode kept here is per slot, not per name. Slots from the fifth on share the
    /// drawing in its original colours.
    /// </remarks>
    public CombatAnimation? Drawn(int slot, string code, string posture, string weapon)
    {
        string source = code + posture + (posture.Equals("DY", StringComparison.OrdinalIgnoreCase) ? "" : weapon);
        // Every slot from 5 up shares key -1, so those combatants share one drawing in its
        // original colours. Upper-casing the name makes requests that differ only in case share
        // one entry.
        var key = (source.ToUpperInvariant(), slot < 5 ? slot : -1);
        if (_drawn.TryGetValue(key, out CombatAnimation? animation))
            return animation;

        animation = _assets.Animations.Load(code, posture, weapon);
        if (animation is not null && slot < 5)
        {
            // Entries 0xEB to 0xF2 move to the slot's own block of eight from 0x50; identity holds for every other
            // entry. The result is a new decode — the artwork is never shared to be changed.
            byte[] table = new byte[256];
            for (int i = 0; i < 256; i++)
                table[i] = (byte)i;
            // For slot 2, entries 235 to 242 become 96 to 103 (80 + 8 × 2 + 0..7). For slot 4 they
            // become 112 to 119, so every result still fits in a byte.
            for (int entry = 235; entry <= 242; entry++)
                table[entry] = (byte)(80 + 8 * slot + (entry - 235));
            animation = animation.Recolored(table);
        }
        // A failed load is stored as null too, so a missing animation returns null from the cache
        // instead of being loaded again.
        _drawn[key] = animation;
        return animation;
    }

    /// <summary>
    /// TACANIM.DB's 14-byte records: a family name in the first four bytes, and in the last four the cell width,
    /// cell height, sprite width and sprite height.
    /// </summary>
    private static Dictionary<string, (int, int, int, int)> ReadSizes(byte[] data)
    {
        var sizes = new Dictionary<string, (int, int, int, int)>();
        // Records are read whole. A trailing fragment shorter than 14 bytes is ignored.
        for (int offset = 0; offset + 14 <= data.Length; offset += 14)
        {
            string name = System.Text.Encoding.ASCII.GetString(data, offset, 4).TrimEnd('\0').ToUpperInvariant();
            // If a family name repeats, TryAdd keeps the first record. Bytes 4 to 9 of each record
            // are not read.
            sizes.TryAdd(name, (data[offset + 10], data[offset + 11], data[offset + 12], data[offset + 13]));
        }
        return sizes;
    }
}
