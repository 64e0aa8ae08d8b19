/*
 * Maps a creature code to one of the creature cabinets and builds the member name from the code,
 * posture and weapon. It then decodes the animation. Opened cabinets and decoded results are both
 * cached by case-insensitive name. Load calls Catalogue first, and either the cabinet or the
 * member may be absent, which gives null.
 */
using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// Reads combat animation (IMC) members from the creature cabinets, chosen
/// by the code's first letter: <c>A00C</c>, <c>C00C</c>, <c>E00C</c>,
/// <c>M00C</c>, and <c>F01C</c> or <c>F60C</c>. A missing cabinet or member
/// returns <c>null</c>.
/// </summary>
public sealed class CombatAnimations
{
    private readonly GameFiles _files;
    private readonly Dictionary<string, CatArchive?> _catalogues;
    private readonly Dictionary<string, CombatAnimation?> _loaded;

    public CombatAnimations(GameFiles files)
    {
        _files = files;
        _catalogues = new(StringComparer.OrdinalIgnoreCase);
        _loaded = new(StringComparer.OrdinalIgnoreCase);
    }

    public CombatAnimation? Load(string code, string posture, string weapon)
    {
        // Posture DY drops the weapon from the name: code X, posture dy and weapon W give Xdy.IMC.
        var name = code + posture + (posture.Equals("DY", System.StringComparison.OrdinalIgnoreCase) ? "" : weapon) + ".IMC";
        if (_loaded.TryGetValue(name, out var cached)) return cached;
        var (catalogue, archive) = Catalogue(code);
        CombatAnimation? sprite = null;
        if (archive is not null && archive.Entries.Any(e => e.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase)))
            sprite = CombatAnimation.Decode(CatMemberDecoder.Decode(archive.ReadStored(name), 131072), $"{catalogue}/{name.ToUpperInvariant()}");
        // A null result is cached too, so a missing member is never looked for again.
        _loaded[name] = sprite;
        return sprite;
    }

    private (string? Catalogue, CatArchive? Archive) Catalogue(string code)
    {
        // An empty code throws here, because code[0] is read without a length check.
        var catalogue = char.ToUpperInvariant(code[0]) switch
        {
            'A' => "A00C.CAT",
            'C' => "C00C.CAT",
            'E' => "E00C.CAT",
            'M' => "M00C.CAT",
            'F' => code.Length > 1 && code[1] == '6' ? "F60C.CAT" : "F01C.CAT",
            _ => null
        };
        // A missing cabinet is not stored in the cabinet cache, but Load's own cache keeps the
        // null result for that name.
        if (catalogue is null || !_files.Exists(catalogue)) return (catalogue, null);
        if (!_catalogues.TryGetValue(catalogue, out var archive))
        {
            archive = CatArchive.Decode(_files.Read(catalogue));
            _catalogues[catalogue] = archive;
        }
        return (catalogue, archive);
    }
}
