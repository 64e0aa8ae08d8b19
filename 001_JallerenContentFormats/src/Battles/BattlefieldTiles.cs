/*
 * Builds a battlefield's tile set. For each kind of piece and each slot it asks the terrain for a
 * set name and a record number, decodes the matching cabinet member, and cuts the record into
 * sprites. Load runs seven LoadKind passes, and each pass supplies an extension, a record size and
 * a callback that places the record found at record × size into its slot. Furniture always goes
 * through SetFurniture, which also keeps SomeFurnitureVaries current. Vary later replaces a single
 * furniture slot by the same route.
 */
using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// A battlefield's sixteen-slot tile set, gathered from the tile cabinets
/// its terrain names. Each kind of piece (floors, floor decorations, walls
/// and their decorations, furniture) comes from one member, named by the
/// terrain's set name plus the kind's extension.
/// </summary>
public sealed class BattlefieldTiles
{
    /// <summary>
    /// Load never fills slot 0 of any of these arrays. A kind whose set name is empty leaves all
    /// sixteen of its slots null.
    /// </summary>
    public RowRunSprite[] Floors { get; } = new RowRunSprite[16];
    public TileDecoration?[] FloorDecorations { get; } = new TileDecoration?[16];
    public WallTile?[] NorthWalls { get; } = new WallTile?[16];
    public TileDecoration?[] NorthWallDecorations { get; } = new TileDecoration?[16];
    public WallTile?[] WestWalls { get; } = new WallTile?[16];
    public TileDecoration?[] WestWallDecorations { get; } = new TileDecoration?[16];
    public FurnitureTile?[] Furniture { get; } = new FurnitureTile?[16];

    /// <summary>
    /// Whether any furniture piece takes draw-time substitution.
    /// </summary>
    public bool SomeFurnitureVaries { get; private set; }

    /// <summary>
    /// The flag is only ever ORed, so once any piece has varied it stays true even if Vary later
    /// puts a fixed piece in that slot.
    /// </summary>
    private FurnitureTile SetFurniture(int tile, FurnitureTile furniture)
    {
        SomeFurnitureVaries |= furniture.Varies;
        return Furniture[tile] = furniture;
    }

    public static BattlefieldTiles Load(Graphics.CatArchive tileSets, Core.Battles.TerrainDescription terrain)
    {
        var tiles = new BattlefieldTiles();

        // A floor record is four bytes with its sprite offset in the second word. For example,
        // record 5 starts at byte 20, so its sprite offset is the word at byte 22.
        LoadKind(tileSets, terrain, Core.Battles.TileKind.Floor, ".flc", 4,
            (data, at, i, member) => tiles.Floors[i] = Sprite(data, Word(data, at + 2), member));

        // A floor decoration has a main sprite and an optional second sprite, and its four signed
        // offsets are fixed at zero.
        LoadKind(tileSets, terrain, Core.Battles.TileKind.FloorDecoration, ".ffc", 6,
            (data, at, i, member) => tiles.FloorDecorations[i] = new TileDecoration(
                Sprite(data, Word(data, at + 2), member), Second(data, at + 4, member), 0, 0, 0, 0));

        LoadKind(tileSets, terrain, Core.Battles.TileKind.NorthWall, ".nwc", 10,
            (data, at, i, member) => tiles.NorthWalls[i] = Wall(data, at, member));
        // The four signed bytes reach the constructor in the order +8, +9, +6, +7, not in record
        // order.
        LoadKind(tileSets, terrain, Core.Battles.TileKind.NorthWallDecoration, ".nfc", 10,
            (data, at, i, member) => tiles.NorthWallDecorations[i] = new TileDecoration(
                Sprite(data, Word(data, at + 2), member), Second(data, at + 4, member),
                (sbyte)data[at + 8], (sbyte)data[at + 9], (sbyte)data[at + 6], (sbyte)data[at + 7]));

        LoadKind(tileSets, terrain, Core.Battles.TileKind.WestWall, ".wwc", 10,
            (data, at, i, member) => tiles.WestWalls[i] = Wall(data, at, member));
        LoadKind(tileSets, terrain, Core.Battles.TileKind.WestWallDecoration, ".wfc", 10,
            (data, at, i, member) => tiles.WestWallDecorations[i] = new TileDecoration(
                Sprite(data, Word(data, at + 2), member), Second(data, at + 4, member),
                (sbyte)data[at + 8], (sbyte)data[at + 9], (sbyte)data[at + 6], (sbyte)data[at + 7]));

        // Furniture records are 40 bytes and are stored through SetFurniture so that the varies
        // flag is updated.
        LoadKind(tileSets, terrain, Core.Battles.TileKind.Furniture, ".frc", 40,
            (data, at, i, member) => tiles.SetFurniture(i, FurnitureRecord(data, at, member)));
        return tiles;
    }

    /// <summary>
    /// Replaces one furniture piece with the same source's variant
    /// <c>record</c>.
    /// </summary>
    public FurnitureTile? Vary(Graphics.CatArchive tileSets, string set, int tile, int record)
    {
        // An out-of-range slot or a negative record gives null and leaves the tile set unchanged.
        // So does a record whose 40 bytes would run past the decoded member; for example, record 3
        // needs at least 160 bytes.
        if (tile is < 0 or >= 16 || record < 0) return null;
        // Each call decodes the member again; nothing is kept from Load.
        var data = Graphics.CatMemberDecoder.Decode(tileSets.ReadStored(set + ".frc"), 65536);
        if (record * 40 + 40 > data.Length) return null;
        return SetFurniture(tile, FurnitureRecord(data, record * 40, set + ".frc"));
    }

    // A 40-byte furniture record: sixteen signed words in four groups of
    // four, two signed offset bytes, a word that is 1 for a varying piece,
    // then the sprite's offset.
    private static FurnitureTile FurnitureRecord(byte[] data, int at, string member)
    {
        // ok(first) reads four signed words starting at byte 2 × first of the record, so ok(4)
        // covers bytes 8–15. The (short) cast turns a stored 0xFFFF into -1.
        int[] ok(int first) =>
            Enumerable.Range(0, 4).Select(k => (int)(short)Word(data, at + 2 * (first + k))).ToArray();
        return new FurnitureTile(Sprite(data, Word(data, at + 38), member),
            ok(0), ok(4), ok(8), ok(12), (sbyte)data[at + 32], (sbyte)data[at + 33], Word(data, at + 36) == 1);
    }

    private static void LoadKind(Graphics.CatArchive tileSets, Core.Battles.TerrainDescription terrain,
        Core.Battles.TileKind kind, string extension, int recordSize, Action<byte[], int, int, string> load)
    {
        var set = terrain.SetName(kind);
        // An empty set name means the terrain has no pieces of this kind, so the whole kind is
        // skipped without touching the archive.
        if (set.Length == 0) return;
        var data = Graphics.CatMemberDecoder.Decode(tileSets.ReadStored(set + extension), 65536);
        // Slot 0 is not loaded, and a negative record number leaves that slot as it was.
        for (var i = 1; i < 16; i++)
        {
            var record = terrain.Tile(kind, i);
            if (record < 0) continue;
            // The record starts at record × recordSize; for example, record 2 of a 10-byte wall
            // member starts at byte 20. The member name is passed on only for naming the sprites.
            load(data, record * recordSize, i, set + extension);
        }
    }

    /// <summary>
    /// The words at +2, +4, +6 and +8 of a wall record each give the offset of a sprite in the same
    /// member.
    /// </summary>
    private static WallTile Wall(byte[] data, int at, string member) => new(
        Sprite(data, Word(data, at + 2), member), Sprite(data, Word(data, at + 4), member),
        Sprite(data, Word(data, at + 6), member), Sprite(data, Word(data, at + 8), member));

    /// <summary>
    /// A zero word means there is no second sprite. An offset with no room left for the two-byte
    /// sprite header also gives null, rather than letting Decode throw.
    /// </summary>
    private static RowRunSprite? Second(byte[] data, int at, string member)
        => Word(data, at) is var offset && offset != 0 && offset + 2 <= data.Length
            ? Sprite(data, offset, member) : null;

    /// <summary>
    /// The asset name is BC/, then the upper-cased member, then @ and the offset as four hex
    /// digits. For example, offset 418 in x.ffc becomes BC/X.FFC@01A2.
    /// </summary>
    private static RowRunSprite Sprite(byte[] data, int offset, string member)
        => RowRunSprite.Decode(data, offset, $"BC/{member.ToUpperInvariant()}@{offset:X4}");

    /// <summary>
    /// Reads an unsigned little-endian word. A read past the array's end throws from AsSpan rather
    /// than returning zero.
    /// </summary>
    private static int Word(byte[] data, int at) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at, 2));
}
