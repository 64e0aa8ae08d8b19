using Jalleren.Content;
using Jalleren.Content.Formats.Battles;
using Jalleren.Content.Formats.Exe;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core.Items;

namespace Jalleren.Presentation.Battles;

/// <summary>
/// Every asset a tactical battle needs, read together once rather than per encounter, so the combat layer is handed one
/// bundle that did its decoding up front.
/// </summary>
public sealed class BattleAssets
{
    /// <summary>
    /// Every file except EINFO.CAT is read here, once, when the bundle is built. Portraits are read
    /// only when first asked for.
    /// </summary>
    public BattleAssets(GameFiles files)
    {
        Files = files;
        // The executable is loaded before Tables and HitSequences because both are read from it.
        Executable = JallerenExecutable.Load(files);
        Tables = CombatTablesReader.Read(Executable);
        Enemies = EnemyCatalogueDecoder.Decode(files.Read("DARKLAND.ENM"));
        Maps = PreparedMaps.Load(files);
        Citadel = CitadelFiles.Load(files);
        TileSets = CatArchive.Decode(files.Read("BC"));
        Images = ImageBank.Decode(files.Read("BATTLEGR.IMG"), 201, "BATTLEGR.IMG");
        Common = CommonSprites.Decode(files.Read("COMMONSP.IMG"));
        Animations = new CombatAnimations(files);
        HitSequences = HitSequences.Load(files, Executable);
        EnemyPalettes = EnemyPalettes.Load(files);
        CommonColors = files.Read("COMNCLRS.DAT");
        BackgroundPalettes = files.Read("BKGNDPAL.DAT");
        Items = WorldData.Load(files).ItemDefinitions;
    }

    /// <summary>
    /// The catalogue's item definitions, as the world data lists them.
    /// </summary>
    public IReadOnlyList<ItemDefinition> Items { get; }

    public GameFiles Files { get; }

    public JallerenExecutable Executable { get; }

    public Jalleren.Core.Battles.CombatTables Tables { get; }

    public Jalleren.Core.Battles.EnemyCatalogue Enemies { get; }

    public PreparedMaps Maps { get; }

    /// <summary>The siege fortifications.</summary>
    public CitadelFiles Citadel { get; }

    public CatArchive TileSets { get; }

    public ImageBank Images { get; }

    public CommonSprites Common { get; }

    public CombatAnimations Animations { get; }

    public HitSequences HitSequences { get; }

    public EnemyPalettes EnemyPalettes { get; }

    public byte[] CommonColors { get; }

    public byte[] BackgroundPalettes { get; }

    /// <summary>
    /// One enemy's portrait, the <c>EINFO.CAT</c> member of that name. Each name is read once; a name with no member
    /// is remembered as missing.
    /// </summary>
    public Content.Formats.Graphics.Pic? EnemyPortrait(string name)
    {
        if (_portraits.TryGetValue(name, out var cached))
            return cached;

        // The portrait archive is opened on the first portrait request and then reused for later
        // ones.
        if (_einfo is null)
            _einfo = CatArchive.Decode(Files.Read("EINFO.CAT"));
        Content.Formats.Graphics.Pic? portrait = null;
        // Member names match without regard to case, the same rule the cache key uses.
        var entry = Enumerable.FirstOrDefault(_einfo.Entries, e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            byte[] stored = _einfo.ReadStored(entry.Name);
            // The source label uses the member's stored name, upper-cased, not the caller's
            // spelling.
            string source = "EINFO.CAT/" + entry.Name.ToUpperInvariant();
            try
            {
                // If the second decode also throws, the exception leaves before the cache is
                // written, so the next request for that name tries again.
                portrait = new PicDecoder().Decode(source, stored);
            }
            catch (System.IO.InvalidDataException)
            {
                // A member that does not decode as stored is decoded again through the member decoder.
                portrait = new PicDecoder().Decode(source, CatMemberDecoder.Decode(stored, 131072));
            }
        }
        _portraits[name] = portrait;
        return portrait;
    }

    private CatArchive? _einfo;
    private readonly Dictionary<string, Content.Formats.Graphics.Pic?> _portraits = new(StringComparer.OrdinalIgnoreCase);
}
