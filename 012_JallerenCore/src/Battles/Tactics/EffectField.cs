/*
 * Keeps up to eight each of clouds, area spells and markers for one battle, applies their effects
 * to the thirteen combatants and prepares their per-frame screen layout. Lands fills the next free
 * slot for the given type and at once calls CloudActs or MarkerActs, which lower attributes and
 * skills through each combatant's Modifiers, hold bodies, wear armour and queue damage through
 * Attacks. Drawn runs once per frame: it places puffs through LayOutCloud, LayOutArea,
 * KeepOffWalls and SetPuff, counts the draw queue and picks sprites, and then, unless paused,
 * advances markers, grows sizes and removes expired effects. A Size byte keeps the target size in
 * its high nibble, the current size in its low three bits and a re-layout flag in bit 3. End times
 * are ushort clock ticks, with 65000 meaning that a modifier is not running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// The magical-effects field. It owns the clouds, the area spells and the markers, and everything
/// that lives on from them - the modifiers they hurt people with, the items they wear down - and it
/// borrows the battle it belongs to rather than copying any of it. What it lays out for drawing is
/// what the widgets are handed.
/// </summary>
public sealed class EffectField : IEffectClouds
{
    /// <summary>
    /// Callbacks given by the owner: _sound takes a sound number, _readyWeapon is reached through
    /// ReadyWeapon, _attackCode maps an animation slot to the code that ReReady compares, and
    /// _paused is asked again each time Paused is read.
    /// </summary>
    private readonly Action<int> _sound;
    private readonly Action<int, int, int> _readyWeapon;
    private readonly Func<int, string> _attackCode;
    private readonly Func<bool> _paused;
    public Battle Battle { get; }
    public BattleMap Map { get; }
    /// <summary>
    /// Raised at the start of every Lands call, before any room check, so it fires even when the
    /// effect is then dropped for lack of a slot.
    /// </summary>
    public event Action? Landed;
    /// <summary>
    /// Raised whenever Attacks.ApplyDamage reports true for a body hurt by a cloud or marker.
    /// </summary>
    public event Action? PanelRedrawn;

    /// <summary>
    /// Written into a combatant's Flash[1] and Flash[2] when an effect hits; FlashSprite0 replaces
    /// Flash[0] once its countdown reaches zero in Drawn.
    /// </summary>
    public const int FlashSprite0 = 193;
    public const int FlashSprite1 = 194;
    public const int FlashSprite2 = 195;
    /// <summary>
    /// Upper bound on the draw queue count that Drawn builds; pieces, bodies, flashes and numbers
    /// are only counted while below it.
    /// </summary>
    public const int DrawListLimit = 157;

    /// <summary>
    /// Only the first CloudCount, AreaCount and MarkerCount entries are live; removal shifts later
    /// entries down without clearing the freed slot.
    /// </summary>
    private readonly EffectCloud[] _clouds = new EffectCloud[9];
    private readonly EffectArea[] _areas = new EffectArea[8];
    private readonly EffectMarker[] _markers = new EffectMarker[8];

    public EffectField(Battle battle, BattleMap map, Action<int> sound,
                       Action<int, int, int> readyWeapon, Func<int, string> attackCode,
                       Func<bool> paused)
    {
        Battle = battle;
        Map = map;
        _sound = sound;
        _readyWeapon = readyWeapon;
        _attackCode = attackCode;
        _paused = paused;
    }

    /// <summary>
    /// Wraps the damage call so that the panel event is raised only when Attacks reports a change.
    /// </summary>
    private void ApplyDamage(int i)
    {
        if (Attacks.ApplyDamage(Battle, i)) PanelRedrawn?.Invoke();
    }

    /// <summary>
    /// Every end time in this class is derived as a table byte times 60 plus this clock value, cast
    /// to ushort.
    /// </summary>
    private ushort Clock => Battle.Clock;
    private bool Paused => _paused();
    /// <summary>
    /// A roll from the battle, used wherever Drawn or LayOutCloud picks an alternate frame or
    /// jitters a puff.
    /// </summary>
    private int Scaled(int n) => Battle.RollScaled(n);
    private BattlefieldLevel Level => Map.Level;
    private void ReadyWeapon(int i, int weapon, int flag) => _readyWeapon(i, weapon, flag);

    public int CloudCount { get; private set; }
    public int AreaCount { get; private set; }
    public int MarkerCount { get; private set; }

    /// <summary>
    /// The read-only views cover live entries; the Slots views expose the raw storage so a restore
    /// can write entries and then call SetCounts.
    /// </summary>
    public ReadOnlySpan<EffectCloud> Clouds => _clouds.AsSpan(0, CloudCount);
    public ReadOnlySpan<EffectArea> Areas => _areas.AsSpan(0, AreaCount);
    public ReadOnlySpan<EffectMarker> Markers => _markers.AsSpan(0, MarkerCount);
    public Span<EffectCloud> CloudSlots => _clouds.AsSpan(0, 8);
    public Span<EffectArea> AreaSlots => _areas;
    public Span<EffectMarker> MarkerSlots => _markers;

    /// <summary>Sets how many of the slots are in use, as a restored game does.</summary>
    public void SetCounts(int clouds, int areas, int markers)
    {
        // Counts are clamped to 0..8 so the live spans and loops never run past the eight usable
        // slots.
        CloudCount = Math.Clamp(clouds, 0, 8);
        AreaCount = Math.Clamp(areas, 0, 8);
        MarkerCount = Math.Clamp(markers, 0, 8);
    }

    /// <summary>The byte table of the effect engine: the puff pointer tables, the sizes, the durations,
    /// the damage factors and the facing sectors.</summary>
    private const int EffectDataAt = 0x2174;
    /// <summary>
    /// Indexed by absolute offsets that start at EffectDataAt: Signed and Unsigned subtract that
    /// base, so each hex constant such as 0x21DC elsewhere in this class is an address inside this
    /// table.
    /// </summary>
    private static readonly byte[] EffectData =
    {
        0xFF,0xFF,0xF7,0x07,0xF7,0x07,0xFB,0xFB,0x03,0x03,0xEF,0xFF,0x0F,0xEF,0xFF,0x0F,0xEF,0xFF,0x0F,0x00,
        0xF7,0xF7,0xF7,0xFF,0xFF,0xFF,0x07,0x07,0x07,0x00,0xE7,0xF7,0x07,0x17,0xE7,0xF7,0x07,0x17,0xE7,0xF7,0x07,0x17,
        0xE7,0xF7,0x07,0x17,0xF3,0xF3,0xF3,0xF3,0xFB,0xFB,0xFB,0xFB,0x03,0x03,0x03,0x03,0x0B,0x0B,0x0B,0x0B,0x00,0x00,
        0x74,0x21,0x76,0x21,0x7E,0x21,0x92,0x21,0x00,0x00,0x75,0x21,0x7A,0x21,0x88,0x21,0xA2,0x21,0x00,0x00,0xFB,0x03,
        0xF7,0xFF,0x07,0x00,0xF3,0xFB,0x03,0x0B,0x00,0x00,0xC6,0x21,0xC8,0x21,0xCA,0x21,0xCE,0x21,0x49,0x29,0x49,0x29,
        0x19,0x29,0x40,0x40,0x40,0x49,0x06,0x09,0x0C,0x08,0x10,0x18,0x00,0x00,0x00,0x19,0x28,0x3C,0x05,0x05,0x05,0x05,
        0x05,0x05,0x04,0x06,0x08,0x05,0x05,0x05,0x05,0x05,0x05,0x00,0x00,0x00,0x03,0x03,0x03,0x03,0x03,0x03,0x14,0x3C,
        0xB4,0x03,0x03,0x03,0x01,0x01,0x01,0x02,0x02,0x02,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0xF0,0xF0,0xF0,
        0x06,0x07,0x08,0x00,0x03,0x04,0x05,0x00,0x01,0x02,0x03,0x00,0x02,0x01,0x00,0x02,0x03,0x04,0x06,0x05,0x04,0x06,
        0x07,0x00,0x50,0x54,0x00,0x71,0x25,0x64
    };
    /// <summary>The half widths and the half heights of an effect's box, per its size.</summary>
    private static readonly int[] EffectHalfWidth = { 0, 8, 16, 24, 32, 0 };
    /// <summary>
    /// Indexed by the size nibble; Inside and LineCrossesCloud treat any index past the end as a
    /// zero half size.
    /// </summary>
    private static readonly int[] EffectHalfHeight = { 0, 4, 8, 12, 16, 0 };

    /// <summary>The screen points of each cloud's puffs, and the same ones for the area spells. They are
    /// coordinates of the widget rather than of the battlefield.</summary>
    private readonly int[,] _cloudPuffX = new int[8, 16];
    private readonly int[,] _cloudPuffY = new int[8, 16];
    private readonly int[,] _areaPuffX = new int[8, 16];
    private readonly int[,] _areaPuffY = new int[8, 16];
    /// <summary>
    /// A puff whose stored X or Y is zero counts as hidden; AnyPuff and LayOutPuffBoxes only use
    /// puffs with both coordinates nonzero.
    /// </summary>
    public (int X, int Y) CloudPuff(int k, int j) => (_cloudPuffX[k, j], _cloudPuffY[k, j]);
    public (int X, int Y) AreaPuff(int k, int j) => (_areaPuffX[k, j], _areaPuffY[k, j]);

    /// <summary>The puff offset of element k in a field of size n, from the two pointer tables.</summary>
    private static (int X, int Y) PuffOffset(int n, int k)
    {
        // Pointer reads a little-endian 16-bit word at table + 2n, giving the absolute address of
        // the offset list for size n; Read gives 0 for any address outside the table, so an
        // out-of-range pointer yields offset (0, 0).
        int Pointer(int table) => Unsigned(table + 2 * n) | (Unsigned(table + 2 * n + 1) << 8);
        int Read(int at) => at >= EffectDataAt && at < EffectDataAt + EffectData.Length ? Signed(at) : 0;
        // The X offset list and the Y offset list are read at the same index k, where k is row * n
        // + column of the puff grid, as Inside builds it.
        return (Read(Pointer(0x21B2) + k), Read(Pointer(0x21BC) + k));
    }

    /// <summary>The south and east edges of each cloud, on the screen and on the battlefield.</summary>
    private readonly (int X, int Y)[,] _cloudSouthEdge = new (int, int)[8, 4];
    /// <summary>
    /// Filled by LayOutCloud for up to four columns or rows per cloud: the plain arrays hold screen
    /// points, with (-999, 0) meaning not drawn, and the At arrays the battlefield points behind
    /// them.
    /// </summary>
    private readonly (int X, int Y)[,] _cloudEastEdge = new (int, int)[8, 4];
    private readonly (int X, int Y)[,] _cloudSouthEdgeAt = new (int, int)[8, 4];
    private readonly (int X, int Y)[,] _cloudEastEdgeAt = new (int, int)[8, 4];

    /// <summary>What is to be drawn at each cloud's edges: the green, and the dark one beside it.</summary>
    private readonly (int Green, int Dark)[] _cloudEdgeSprites = new (int, int)[8];
    public (int X, int Y) CloudSouthEdge(int k, int c) => _cloudSouthEdge[k, c];
    public (int X, int Y) CloudEastEdge(int k, int c) => _cloudEastEdge[k, c];
    public (int X, int Y) CloudSouthEdgeAt(int k, int c) => _cloudSouthEdgeAt[k, c];
    public (int X, int Y) CloudEastEdgeAt(int k, int c) => _cloudEastEdgeAt[k, c];
    public (int Green, int Dark) CloudEdgeSprites(int k) => _cloudEdgeSprites[k];

    /// <summary>Where each cloud's box was last drawn, and its width and height, against which the new box
    /// around the puffs is grown.</summary>
    private readonly int[] _lastBoxX = Enumerable.Repeat(-9999, 8).ToArray();
    /// <summary>
    /// -9999 in _lastBoxX means no previous box, which makes LayOutPuffBoxes report zero growth for
    /// that cloud.
    /// </summary>
    private readonly int[] _lastBoxY = Enumerable.Repeat(-9999, 8).ToArray();
    private readonly int[] _lastBoxW = new int[8];
    private readonly int[] _lastBoxH = new int[8];
    /// <summary>How each cloud's box was moved and widened against the last one.</summary>
    private readonly (int DX, int DY, int DWidth, int DHeight)[] _cloudBoxGrowth = new (int, int, int, int)[8];
    public (int DX, int DY, int DWidth, int DHeight) CloudBoxGrowth(int k) => _cloudBoxGrowth[k];

    /// <summary>
    /// Boxes are appended only for clouds with a visible puff on the shown floor, so an index e
    /// here counts boxes rather than cloud slots.
    /// </summary>
    private readonly (int X, int Y, int Width, int Height)[] _puffBoxes = new (int, int, int, int)[8];
    public int PuffBoxCount { get; private set; }
    public (int X, int Y, int Width, int Height) PuffBox(int e) => _puffBoxes[e];
    /// <summary>Forgets where the clouds were last drawn, so that the next frame lays them out from scratch.</summary>
    public void ForgetCloudBoxes() => Array.Fill(_lastBoxX, -9999);

    /// <summary>What sprite each cloud's box gets this frame.</summary>
    private readonly int[] _cloudSprite = new int[8];
    public int CloudSprite(int k) => _cloudSprite[k];
    /// <summary>
    /// One entry per combatant, set by Drawn to the flash sprite to show or -1 for none.
    /// </summary>
    private readonly int[] _flashSprite = Enumerable.Repeat(-1, 13).ToArray();
    public int FlashSpriteOf(int i) => _flashSprite[i];
    /// <summary>What sprite each square of area k's box is drawn with this frame.</summary>
    private readonly int[,] _areaSprite = new int[8, 16];
    public int AreaSprite(int k, int j) => _areaSprite[k, j];

    /// <summary>
    /// Starts at int.MinValue so that the first Drawn always sees a camera change and marks every
    /// area for layout.
    /// </summary>
    private (int X, int Y) _lastCamera = (int.MinValue, 0);
    private readonly bool[] _bodyQueued = new bool[13];
    private readonly bool[] _numberQueued = new bool[13];

    public TerrainDescription? Terrain { get; set; }

    /// <summary>The length of the draw queue built for this screen.</summary>
    public int DrawListCount { get; private set; }
    public bool BodyQueued(int i) => _bodyQueued[i];
    public bool NumberQueued(int i) => _numberQueued[i];

    /// <summary>The frame an animated piece is drawn with this screen, or -1 where it is not drawn.</summary>
    public int PieceFrame(int layer, int x, int y) =>
        _pieceFrames.TryGetValue((layer, x, y), out int s) ? s : -1;
    /// <summary>
    /// Keyed by layer, where 2 is floor, 0 north wall and 1 west wall, as Drawn fills it; it is
    /// cleared at the start of each Drawn.
    /// </summary>
    private readonly Dictionary<(int Layer, int X, int Y), int> _pieceFrames = new();

    /// <summary>Every cell in view that carries an animated floor, north wall or west wall decoration.</summary>
    private (List<(int X, int Y, int S)> Floor, List<(int X, int Y, int S)> North, List<(int X, int Y, int S)> West)
        AnimatedPieces(IBattleViewport viewport)
    {
        // A cell has content when its Bits, read as a signed int, is positive, that is nonzero
        // with the top bit clear.
        bool HasContent(BattlefieldCell cell) => (int)cell.Bits > 0;

        var floor = new List<(int, int, int)>();
        var north = new List<(int, int, int)>();
        var west = new List<(int, int, int)>();
        // Without a terrain description nothing counts as animated, so all three lists come back
        // empty.
        if (Terrain == null) return (floor, north, west);

        var level = Map.Level;
        // AnimatedBelow gives an exclusive bound: only decoration numbers below it are kept.
        int maximumFloor = Terrain.AnimatedBelow(TileKind.FloorDecoration);
        int maximumNorth = Terrain.AnimatedBelow(TileKind.NorthWallDecoration);
        int maximumWest = Terrain.AnimatedBelow(TileKind.WestWallDecoration);
        // Camera pixels are turned into cells 32 wide and 16 tall.
        int left = viewport.CameraX >> 5, top = viewport.CameraY >> 4;
        // Scans 14 rows of 10 cells; x also shifts by row / 2 so the scan follows the slanted
        // screen. Example: camera (320, 160) gives left 10 and top 10, row 0 column 0 is cell (2,
        // 3) and row 13 column 9 is cell (17, 16).
        for (int row = 0; row < 14; row++)
        {
            for (int column = 0; column < 10; column++)
            {
                int x = left + column + (row >> 1) - 8, y = top + row - 7;
                // Cells on the border rows and columns 0 and 39 are skipped, which keeps the x - 1
                // and y - 1 lookups below inside the level.
                if (x <= 0 || x >= 39 || y <= 0 || y >= 39 || level[x, y].IsVoid) continue;
                var cell = level[x, y];

                // A wall decoration is hidden where the wall lies against a cell with anything in it.
                int northWall = cell.NorthWall != 0 && HasContent(level[x, y - 1])
                    ? 0 : cell.NorthWallDecoration;
                // Each of the three lists stops at 15 entries.
                if (northWall != 0 && northWall < maximumNorth && north.Count < 15)
                    north.Add((x, y, northWall));

                int floorDecoration = level.FloorDecoration(x, y);
                if (floorDecoration != 0 && floorDecoration < maximumFloor
                    && floor.Count < 15)
                    floor.Add((x, y, floorDecoration));

                int westWall = cell.WestWall != 0 && HasContent(level[x - 1, y])
                    ? 0 : cell.WestWallDecoration;
                if (westWall != 0 && westWall < maximumWest && west.Count < 15)
                    west.Add((x, y, westWall));
            }
        }
        return (floor, north, west);
    }

    /// <summary>Where a marker is drawn on the screen.</summary>
    public (int X, int Y) MarkerPoint(int k)
    {
        var marker = _markers[k];
        // Projects with the last camera seen by Drawn: y = marker.Y - cameraY + 68 and x =
        // marker.X - (marker.Y - cameraY) - cameraX + 95. Example: marker (200, 100) with camera
        // (50, 40) gives (185, 128).
        var (anchor, top) = (marker.X, marker.Y - _lastCamera.Y);
        return (-_lastCamera.X - (top - anchor) + 95, top + 68);
    }

    /// <summary>
    /// The offset must lie within the table; anything outside makes the array index throw.
    /// </summary>
    private static sbyte Signed(int offset) => (sbyte)EffectData[offset - EffectDataAt];

    private static byte Unsigned(int offset) => EffectData[offset - EffectDataAt];

    /// <summary>
    /// With the behaviour flag set and a floor of zero or more, the given floor is used; otherwise
    /// the effect goes on the floor being shown.
    /// </summary>
    private int EffectLevel(int floor) =>
        Battle.Behaviour.FixCombatAcrossLevels && floor >= 0 ? floor : Battle.FloorShown;

    /// <summary>Lands a magical effect: an area spell, a marker or a cloud, each added if there is room.</summary>
    public void Lands(int x, int y, int thrower, int type, int quality, int target, int floor)
    {
        // Clamping to 20..49 keeps level / 10 at 2, 3 or 4, which the Strength switch and every
        // table offset below depend on.
        int level = Math.Clamp(quality, 20, 49);
        Landed?.Invoke();

        // Type 9 is an area spell. Its Size 73 has target size 4 in the high nibble, current size
        // 1 in the low three bits and bit 3 set so Drawn lays it out.
        if (type == 9)
        {
            if (AreaCount >= 8) return;
            ref var area = ref _areas[AreaCount];
            area.X = x; area.Y = y;
            area.Size = 73;
            area.Level = (sbyte)EffectLevel(floor);
            switch (level / 10)
            {
                case 2:  area.Strength = 4; break;
                case 3:  area.Strength = 5; break;
                case 4:  area.Strength = 6; break;
            }
            // The end time is the byte at 0x221D plus the tier, times 60, added to the clock.
            area.Until = (ushort)(Unsigned(0x221D + level / 10) * 60 + Clock);
            AreaCount++;
            _sound(12);
            return;
        }
        // Types 6 to 8 are markers. Frame starts at 64, which MarkerActs also reads as a Size byte
        // of size 4, and Drawn removes the marker once Frame passes 68.
        if (type >= 6 && type <= 8)
        {
            if (MarkerCount >= 8) return;
            ref var marker = ref _markers[MarkerCount];
            marker.X = x; marker.Y = y;
            marker.Frame = 64;
            marker.Level = (sbyte)EffectLevel(floor);
            marker.Kind = (byte)(type - 6);
            MarkerCount++;
            // The marker acts once, at landing, on its new index MarkerCount - 1.
            MarkerActs(MarkerCount - 1, type, thrower, level, target, floor);
            _sound(13);
            return;
        }

        // With all eight clouds in use, the first cloud whose Kind is not 2 is removed and later
        // clouds shift down; if every cloud is kind 2, the new one is dropped, after Landed has
        // fired but with no sound.
        if (CloudCount >= 8)
        {
            // make room by removing the first cloud that is not of kind two
            int oldest = 0;
            while (oldest < CloudCount && _clouds[oldest].Kind == 2) oldest++;
            if (oldest == CloudCount) return;
            // After the removal CloudCount is 7, so the slot at CloudCount below is free.
            RemoveCloud(oldest);
            ref var dg = ref _clouds[CloudCount];
            dg.X = x; dg.Y = y; dg.Kind = (byte)type; dg.Size = Unsigned(0x21DC + type);
            dg.Level = (sbyte)EffectLevel(floor);
        }
        else
        {
            ref var c = ref _clouds[CloudCount];
            c.X = x; c.Y = y; c.Kind = (byte)type; c.Size = Unsigned(0x21DC + type);
            c.Level = (sbyte)EffectLevel(floor);
        }
        // The end time uses the byte at 0x2202 + type * 3 + tier. Example: type 1 at quality 35
        // reads offset 0x2202 + 3 + 3.
        _clouds[CloudCount].Until = (ushort)(Unsigned(0x2202 + type * 3 + level / 10) * 60 + Clock);
        CloudCount++;
        // The new cloud acts on those inside it straight away, with the clamped quality as its
        // duration level.
        CloudActs(CloudCount - 1, level, target, floor);
        _sound(12);
    }

    /// <summary>A cloud acts on whoever is in it once now, draining and wounding.</summary>
    private void CloudActs(int n, int dur, int target, int floor)
    {
        // Only Able combatants on the given floor, inside the cloud and without the immunity bit
        // for this kind are touched. d is tier - 2 (0..2) and q = d + kind * 3 picks a per-kind,
        // per-tier entry. Example: quality 35 in a kind 1 cloud gives d 1 and q 4.
        byte kind = _clouds[n].Kind;
        for (int i = 0; i < 13; i++)
        {
            var combatant = Battle[i];
            if (combatant.Status != CharacterStatus.Able || combatant.Floor != floor) continue;
            if (!Inside(_clouds[n].X, _clouds[n].Y, _clouds[n].Size, i)) continue;
            if ((combatant.EffectImmunity & (1 << kind)) != 0) continue;
            int d = dur / 10 - 2;
            int q = dur / 10 + kind * 3 - 2;
            // Flash[0] gets minus the high nibble of the kind's size byte, a countdown that Drawn
            // raises by one per frame until the flash starts.
            combatant.FlashUntil = (ushort)(Unsigned(0x21E6 + q) * 60 + Clock);
            combatant.Flash[1] = FlashSprite1;
            combatant.Flash[2] = FlashSprite2;
            combatant.Flash[0] = -(Unsigned(0x21DC + kind) >> 4);
            switch (kind)
            {
                // Kind 0 first ends any running modifiers, so the cut is taken from restored
                // values: 50 percent for the target, 25 for the rest. Example: an attribute of 40
                // cut by 25 percent keeps a modifier of 10 and leaves 30.
                case 0:
                    EndAttributeModifier(i);
                    EndSkillModifier(i);
                    int pct = target == i ? 50 : 25;
                    LowerAttributes(i, pct, q);
                    LowerSkills(i, pct, q);
                    break;
                case 1:
                    EndAttributeModifier(i);
                    EndSkillModifier(i);
                    if (target == i)
                    {
                        // EndHold runs first so that a melee saved by an earlier hold is restored
                        // before Hold saves the action again.
                        EndHold(i);
                        LowerAttributes(i, 33, q);
                        LowerSkills(i, 33, q);
                        Hold(i, q);
                    }
                    else
                    {
                        LowerAttributes(i, 25, q);
                        LowerSkills(i, 25, q);
                    }
                    break;
                // Kind 3 lowers skills by a percentage of five times the two armour values added
                // together; kind 2 has no case, so it only sets the flash.
                case 3:
                    EndSkillModifier(i);
                    LowerSkills(i, (combatant.ArmourValue[1] + combatant.ArmourValue[0]) * 5, q);
                    break;
                case 4:       // armour wears off first, and what is left of the wear wounds
                    // The wear is 1..8 plus (d + 2) * 2. Each worn armour piece's pack item and
                    // its slot quality both lose it; when slot 0 falls to zero or below, the
                    // shortfall becomes damage, and with no slot 0 armour the whole wear does.
                    // Example: wear 11 on quality 7 leaves -4 and 4 damage.
                    int quality = Battle.RollOneTo(8) + (d + 2) * 2;
                    if (combatant.ArmourType[0] != -1)
                    {
                        WearItem(i, combatant.ArmourType[0], (byte)combatant.ArmourQuality[0], quality);
                        combatant.ArmourQuality[0] -= (sbyte)quality;
                    }
                    if (combatant.ArmourType[1] != -1)
                    {
                        WearItem(i, combatant.ArmourType[1], (byte)combatant.ArmourQuality[1], quality);
                        combatant.ArmourQuality[1] -= (sbyte)quality;
                    }
                    if (combatant.ArmourQuality[0] <= 0 || combatant.ArmourType[0] == -1)
                    {
                        if (combatant.ArmourType[0] != -1) quality = -combatant.ArmourQuality[0];
                        Attacks.QueueDamage(Battle, quality, i, 1, 0);
                        ApplyDamage(i);
                    }
                    // Slots brought to zero or below are emptied and their pack items consumed.
                    DropWornOut(i);
                    break;
                case 5:
                    // Damage is ((d + 2) * 10 - MaximumEndurance) / 10 plus (d + 2) * 2 plus a
                    // 1..8 roll. Example: d 2 and endurance 25 give 15 / 10 = 1, plus 8 plus the
                    // roll.
                    int v = (d + 2) * 2 + Battle.RollOneTo(8);
                    Attacks.QueueDamage(Battle, ((d + 2) * 10 - combatant.MaximumEndurance) / 10 + v,
                        i, combatant.ArmourValue[0] + 1, combatant.ArmourValue[0]);
                    ApplyDamage(i);
                    break;
            }
        }
    }

    /// <summary>A marker acts once, when it lands: the first kind holds those of the other side who face
    /// it, the other two wound whoever is inside it.</summary>
    private void MarkerActs(int n, int type, int thrower, int dur, int target, int floor)
    {
        var marker = _markers[n];
        for (int i = 0; i < 13; i++)
        {
            var combatant = Battle[i];
            if (combatant.Status != CharacterStatus.Able || combatant.Floor != floor) continue;
            // Markers test the immunity bit of their type, 6 to 8, where clouds test the bit of
            // their kind.
            if ((combatant.EffectImmunity & (1 << type)) != 0) continue;
            int q = dur / 10 - 2;
            // q is tier - 2; flashQ adds type * 3 to pick the marker's entry in the same table the
            // clouds use.
            int flashQ = Math.Min(q, 2) + type * 3;
            if (type == 6)
            {
                // Only bodies on the other side from the thrower are held, the sides being split
                // at index 5.
                if ((thrower < 5) != (i < 5))
                {
                    // The direction to the marker is classed into a band by slope, ah * 4 / aw: 0
                    // when nearly level, 1 when below a 1:1 ratio, 2 otherwise, with a vertical
                    // line given 20. The quarter comes from the signs. Example: ax 40, bx2 -5
                    // gives slope 0, band 0 and quarter 0.
                    int ax = marker.X - combatant.Position.X, bx2 = marker.Y - combatant.Position.Y;
                    int aw = Math.Abs(ax), ah = Math.Abs(bx2);
                    int slope = aw != 0 ? ah * 4 / aw : 20;
                    int band = slope == 0 ? 0 : (slope >= 1 && slope < 4) ? 1 : 2;
                    int quarter = ax >= 0 && bx2 < 0 ? 0 : ax >= 0 ? 1 : bx2 >= 0 ? 2 : 3;
                    int sector = (int)(Unsigned(0x222E + quarter * 3 + band) - 1) & 7;
                    // Sector and facing are both reduced to 0..7 and their wrapped difference is
                    // moved into -3..4. Example: sector 1 against facing 8 becomes 1 against 7, so
                    // delta is 2 and the body counts as facing the marker.
                    int delta = ((sector - (combatant.SpriteFacing - 1 & 7)) & 7);
                    if (delta > 4) delta -= 8;
                    // A body is held when it faces within two sectors of the marker; the chosen
                    // target is held in any case.
                    if (Math.Abs(delta) <= 2 || target == i)
                    {
                        Hold(i, flashQ);
                        combatant.FlashUntil = (ushort)(Unsigned(0x21E6 + flashQ) * 60 + Clock);
                        combatant.Flash[1] = FlashSprite1;
                        combatant.Flash[2] = FlashSprite2;
                        combatant.Flash[0] = -2;
                    }
                }
                // The first marker kind never wounds, so the other types skip it.
                continue;
            }
            // The marker's Frame serves as its Size byte, so at landing the test uses size 4.
            if (!Inside(marker.X, marker.Y, marker.Frame, i)) continue;
            // The X difference is halved before measuring; the Distance wrapper passes only its
            // first two arguments on.
            int distance = Distance((marker.X - combatant.Position.X) / 2,
                                    marker.Y - combatant.Position.Y, 0);

            combatant.FlashUntil = (ushort)(Unsigned(0x21E6 + flashQ) * 60 + Clock);
            combatant.Flash[1] = FlashSprite1;
            combatant.Flash[2] = FlashSprite2;
            combatant.Flash[0] = -4;
            int m;
            switch (type)
            {
                case 7:
                    // m is 1..8 plus (q + 2) * 2. The factor comes from one of three signed
                    // entries: the target's, a near one up to distance 16, or a far one. Armour
                    // below the factor takes all of m, equal armour a third, more armour an
                    // eighth. Example: m 11 with equal armour gives 3.
                    m = Battle.RollOneTo(8) + (q + 2) * 2;
                    sbyte factor = target == i ? Signed(0x2222 + q)
                                 : distance <= 16 ? Signed(0x2226 + q)
                                 : Signed(0x222A + q);
                    int a = combatant.ArmourValue[0];
                    int hit = a < factor ? m : a == factor ? m / 3 : m / 8;
                    // A base of ((q + 2) * 10 - armour quality) / 10 is added to the hit before
                    // queueing.
                    Attacks.QueueDamage(Battle, ((q + 2) * 10 - combatant.ArmourQuality[0]) / 10 + hit,
                        i, factor, a);
                    ApplyDamage(i);
                    break;
                case 8:
                    m = Battle.RollOneTo(6) + (q + 2) * 2;
                    // Beyond distance 16 the roll is quartered.
                    if (distance > 16) m >>= 2;
                    // Armour quality plus piercing resistance is divided by -10 with truncation
                    // toward zero. Example: 25 + 10 gives -3, which is added to m.
                    Attacks.QueueDamage(Battle,
                        (combatant.ArmourQuality[0] + combatant.PiercingResistance) / -10 + m,
                        i, combatant.ArmourValue[0] + 1, combatant.ArmourValue[0]);
                    ApplyDamage(i);
                    break;
                default:
                    continue;
            }
            // A quarter of m, when at least 1, wears both armour pieces. Example: m 11 wears 2 off
            // each.
            if ((m >> 2) > 0)
            {
                m >>= 2;
                WearItem(i, combatant.ArmourType[0], (byte)combatant.ArmourQuality[0], m);
                WearItem(i, combatant.ArmourType[1], (byte)combatant.ArmourQuality[1], m);
                combatant.ArmourQuality[0] -= (sbyte)m;
                combatant.ArmourQuality[1] -= (sbyte)m;
                DropWornOut(i);
            }
        }
    }
    private static int Distance(int a, int b, int c) => TacticalBattle.Distance(a, b);

    /// <summary>
    /// Later clouds and their last-box records shift down together, so the records stay with their
    /// clouds; Drawn removes from the top index down so that no cloud is skipped.
    /// </summary>
    private void RemoveCloud(int n)
    {
        if (CloudCount == 0) return;
        for (int i = n; i < CloudCount - 1; i++)
        {
            _clouds[i] = _clouds[i + 1];
            _lastBoxW[i] = _lastBoxW[i + 1];
            _lastBoxH[i] = _lastBoxH[i + 1];
            _lastBoxX[i] = _lastBoxX[i + 1];
            _lastBoxY[i] = _lastBoxY[i + 1];
        }
        CloudCount--;
    }
    private void RemoveArea(int n)
    {
        if (AreaCount == 0) return;
        // Each area that shifts gets bit 3 set, because the area puff arrays are kept per slot and
        // are not shifted, so Drawn must lay it out again.
        for (int i = n; i < AreaCount - 1; i++) { _areas[i] = _areas[i + 1]; _areas[i].Size |= 8; }
        AreaCount--;
    }
    private void RemoveMarker(int n)
    {
        if (MarkerCount == 0) return;
        for (int i = n; i < MarkerCount - 1; i++) _markers[i] = _markers[i + 1];
        MarkerCount--;
    }

    /// <summary>
    /// For each armour slot at zero quality or below, matching pack items are consumed until
    /// ConsumeItem returns -1, and then the slot is reset to no armour, value 0 and quality 25.
    /// </summary>
    private void DropWornOut(int i)
    {
        var combatant = Battle[i];
        for (int j = 0; j <= 1; j++)
        {
            if (combatant.ArmourQuality[j] <= 0)
            {
                while (Attacks.ConsumeItem(Battle, i, (byte)combatant.ArmourType[j],
                    (byte)combatant.ArmourQuality[j]) != -1) { }
                combatant.ArmourType[j] = -1;
                combatant.ArmourValue[j] = 0;
                combatant.ArmourQuality[j] = 25;
            }
        }
    }

    /// <summary>
    /// Only the first pack item whose type and quality bytes both match is worn down; with no match
    /// nothing changes.
    /// </summary>
    private void WearItem(int i, int code, byte quality, int amount)
    {
        var items = Battle[i].Items;
        for (int j = 0; j < items.Count; j++)
        {
            if ((byte)items[j].Type == code && (byte)items[j].Quality == quality)
            {
                items[j] = items[j] with { Quality = (byte)(items[j].Quality - amount) };
                return;
            }
        }
    }
    /// <summary>
    /// Adds the stored amounts back to attributes 2 and 3, zeroes them and marks the modifier as
    /// not running.
    /// </summary>
    private void EndAttributeModifier(int i)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        combatant.Attributes[2] += m.Attributes[0]; m.Attributes[0] = 0;
        combatant.Attributes[3] += m.Attributes[1]; m.Attributes[1] = 0;
        m.AttributesUntil = 65000;
    }

    /// <summary>
    /// Stores pct percent of attributes 2 and 3 as the modifier and subtracts it; the end time
    /// comes from entry idx of the table at 0x21E6. A second call without EndAttributeModifier
    /// replaces the stored amounts.
    /// </summary>
    private void LowerAttributes(int i, int pct, int idx)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        m.Attributes[0] = (sbyte)(combatant.Attributes[2] * pct / 100);
        combatant.Attributes[2] -= m.Attributes[0];
        m.Attributes[1] = (sbyte)(combatant.Attributes[3] * pct / 100);
        combatant.Attributes[3] -= m.Attributes[1];
        m.AttributesUntil = (ushort)(Unsigned(0x21E6 + idx) * 60 + Clock);
    }

    /// <summary>
    /// Restores all seven skills and re-readies the weapon, since readying depends on the skills.
    /// </summary>
    private void EndSkillModifier(int i)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        for (int j = 0; j < 7; j++) { combatant.Skills[j] += m.Skills[j]; m.Skills[j] = 0; }
        ReReady(i);
        m.SkillsUntil = 65000;
    }

    /// <summary>
    /// Same pattern as LowerAttributes, across seven skills, and then re-readies the weapon.
    /// </summary>
    private void LowerSkills(int i, int pct, int idx)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        for (int j = 0; j < 7; j++)
        {
            m.Skills[j] = (sbyte)(combatant.Skills[j] * pct / 100);
            combatant.Skills[j] -= m.Skills[j];
        }
        ReReady(i);
        m.SkillsUntil = (ushort)(Unsigned(0x21E6 + idx) * 60 + Clock);
    }

    /// <summary>Readies the weapon a body is using again, since its skills have changed.</summary>
    internal void ReReady(int i)
    {
        var combatant = Battle[i];
        // With bit 0x80 of FullStrength set and an attack code other than the compared one, the
        // readied weapon is used with flag 128; otherwise the default weapon with flag 0.
        if ((combatant.FullStrength & 0x80) == 0x80 && !string.Equals(_attackCode(combatant.AnimationSlot), "PT", StringComparison.OrdinalIgnoreCase))
        {
            ReadyWeapon(i, combatant.ReadiedWeapon, 128);
            return;
        }
        ReadyWeapon(i, combatant.DefaultWeapon, 0);
    }

    private void EndHold(int i)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        // 65000 marks the hold as not running for EndModifiersDue and EndPartyModifiers.
        m.Held = false; m.HeldUntil = 65000;
        // A melee is put back if one was saved.
        if ((m.SavedAction & CombatAction.Melee) == CombatAction.Melee) combatant.Action = m.SavedAction;
    }

    private void Hold(int i, int idx)
    {
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        m.Held = true;
        // The hold ends at the table entry idx, times 60, past the clock; the action in effect now
        // is saved for EndHold.
        m.HeldUntil = (ushort)(Unsigned(0x21E6 + idx) * 60 + Clock);
        m.SavedAction = combatant.Action;
        // A held creature that was in melee parries instead, and one that was shooting or using an
        // item is finished.
        if ((combatant.Action & CombatAction.Melee) == CombatAction.Melee)
            combatant.Action = CombatAction.ParryAttack;
        if (combatant.Action is CombatAction.Missile or CombatAction.UseItem)
            combatant.State = ActionState.Finished;
    }

    /// <summary>Uses up a potion of the given quality from a party member's pack.</summary>
    public void UseUpPotion(int i, int potion, int quality)
    {
        // Only party members, indices 0 to 4, lose the item; the item code is the potion number
        // plus 132.
        if (i < 5) Attacks.ConsumeItem(Battle, i, (byte)(potion + 132), (byte)quality);
    }

    /// <summary>The thrown weapons a body carries, by kind and quality, at most twenty of them.</summary>
    public List<(int Code, int Quality, int Count)> ThrowList(int i)
    {
        var combatant = Battle[i];
        var list = new List<(int, int, int)>();
        // A body in melee gets an empty list.
        if ((combatant.Action & CombatAction.Melee) == CombatAction.Melee) return list;

        // Thirty slots hold codes 95 to 104 as skill 0..9 by tier, at index skill * 3 + tier - 2.
        // Example: code 99 at quality 37 is skill 4, index 13. Code 97 and qualities outside
        // 20..49 are skipped, and a later item in the same slot overwrites an earlier one.
        var slot = new (int Skill, int Quality, int Count)[30];
        Array.Fill(slot, (-1, -1, -1));
        int weapons = 0;
        foreach (var item in combatant.Items)
        {
            int code = item.Code;
            if (code < 95 || code > 104) continue;
            byte quality = (byte)item.Quality;
            if (quality < 20 || quality >= 50 || item.Code == 97) continue;
            int skill = item.Code - 95;
            int index = skill * 3 + (byte)item.Quality / 10 - 2;
            slot[index] = (skill, (byte)item.Quality, (byte)item.Count);
            weapons++;
        }
        // While more than twenty are counted, the middle-tier entries at indices 1, 4, 7 and so on
        // are dropped first.
        for (int j = 1; weapons > 20 && j < 30; j += 3)
            if (slot[j].Skill != -1) { slot[j].Skill = -1; weapons--; }
        // The list comes out in slot order, by skill and then by tier.
        foreach (var (skill, quality, count) in slot)
            if (skill != -1) list.Add((skill, quality, count));
        return list;
    }

    /// <summary>Whether a person is inside an effect of the given size centred at (x, y): within its box,
    /// with nothing blocking the line from the centre to the puff over them.</summary>
    public bool Inside(int x, int y, byte size, int i)
    {
        // The box is open at its edges. Cells are 16 wide and 8 tall, so the puff index is row * n
        // + column. Example: size 2 at (100, 50) spans 84..116 by 42..58; a person at (110, 55) is
        // in row 1, column 1, puff 3.
        int n = size >> 4;
        int hw = n < EffectHalfWidth.Length ? EffectHalfWidth[n] : 0;
        int hh = n < EffectHalfHeight.Length ? EffectHalfHeight[n] : 0;
        int cx = -(hw - x), cy = -(hh - y), right = hw + x, bottom = hh + y;
        var person = Battle[i].Position;
        if (cx < person.X && person.X < right && cy < person.Y && person.Y < bottom)
        {
            int row = (((person.Y - cy) * 4) >> 5) * n;
            int column = ((person.X - cx) * 4) >> 6;
            var (px, py) = PuffOffset(n, row + column);
            // LineBlocked returning 0 means the line from the centre to that puff is open.
            if (Map.LineBlocked(new MapPoint(x, y), new MapPoint(px + x, py + y), -1, -1, 0, null) == 0)
                return true;
        }
        return false;
    }

    /// <summary>Whether a person lies inside an effect of the given type centred at a point.</summary>
    public bool InArea(MapPoint centre, int type, int k) =>
        Inside(centre.X, centre.Y, Unsigned(0x21DC + type), k);

    /// <summary>What is left over from the last random roll, which the line test starts with.</summary>
    public (int Bytes, int Mask, int High, int Low) StackResidue()
    {
        // The generator's previous state is split into signed high and low 16-bit halves; when the
        // battle's generator is not an MscRandom both halves are zero.
        uint value = (Battle.Random as MscRandom)?.PreviousState() ?? 0;
        return (3, 17405, unchecked((short)(value >> 16)), unchecked((short)value));
    }

    /// <summary>Whether the straight line between two people passes through one of the clouds.</summary>
    public bool LineCrossesCloud(int attacker, int target) =>
        LineCrossesCloud(attacker, target, StackResidue());
    public bool LineCrossesCloud(int attacker, int target, (int Bytes, int Mask, int High, int Low) residue)
    {
        if (CloudCount == 0) return false;
        var from = Battle[attacker].Position;
        var to = Battle[target].Position;
        int xa = from.X;
        int ya = from.Y;
        int xb = to.X;
        int yb = to.Y;

        // The saved ends of the line start out holding the residue, and every cloud puts them back
        // into the line, whether or not it was hit.
        var (keptXa, keptYa, keptXb, keptYb) = residue;
        var check = new BattleMap.ClipResidue();
        var ray = new BattleMap.ClipResidue();
        // The behaviour flag picks the upper bound: with it set the loop ends at the last live
        // cloud, otherwise it also visits the slot at CloudCount.
        int last = Battle.Behaviour.FixCloudLineOneTooMany ? CloudCount - 1 : CloudCount;
        for (int n = 0; n <= last; n++)
        {
            var cloud = _clouds[n];
            int size = cloud.Size >> 4;
            int hw = size < EffectHalfWidth.Length ? EffectHalfWidth[size] : 0;
            int hh = size < EffectHalfHeight.Length ? EffectHalfHeight[size] : 0;
            // The whole cloud box is tested first; only on a hit is each of the size * size puffs
            // examined.
            if (Map.SegmentHitsBox(xa, ya, xb, yb,
                                   cloud.X - hw, cloud.Y - hh, hw + cloud.X, hh + cloud.Y, check))
            {
                // The current line is kept before xa and xb are reused for rays from the cloud
                // centre to each puff.
                keptXa = xa; keptYa = ya; keptXb = xb; keptYb = yb;
                xa = cloud.X;
                ya = cloud.Y;
                for (int j = 0; j < size * size; j++)
                {
                    var (ox, oy) = PuffOffset(size, j);
                    xb = ox + cloud.X;
                    yb = oy + cloud.Y;
                    if (Map.LineBlocked(new MapPoint(xa, ya), new MapPoint(xb, yb), -1, -1, 0, ray) == 0)
                    {
                        int centreX = xa, centreY = ya;
                        // The line counts as crossing the cloud when it meets a 16 by 8 box around
                        // a puff that is open from the centre.
                        var box = (Left: xb - 8, Top: yb - 4, Right: xb + 8, Bottom: yb + 4);
                        xa = keptXa; ya = keptYa; xb = keptXb; yb = keptYb;
                        if (Map.SegmentHitsBox(xa, ya, xb, yb, box.Left, box.Top, box.Right, box.Bottom, check))
                            return true;
                        xa = centreX;
                        ya = centreY;
                    }
                }
            }
            // Whether the cloud was hit or not, the kept values are put back into the line before
            // the next cloud.
            xa = keptXa; ya = keptYa; xb = keptXb; yb = keptYb;
        }
        return false;
    }

    /// <summary>Whether a person is inside any cloud at all.</summary>
    public bool InsideACloud(int combatant)
    {
        // Every live cloud is tested, whatever its floor.
        for (int n = 0; n < CloudCount; n++)
            if (Inside(_clouds[n].X, _clouds[n].Y, _clouds[n].Size, combatant)) return true;
        return false;
    }

    /// <summary>How strongly a person is being slowed by any area, zero meaning not at all.</summary>
    public int SlowingStrength(int i)
    {
        // Returns the highest Strength among areas containing the body, on any floor, or 0 when
        // immunity bit 9 is set. Example: inside areas of strength 4 and 6 gives 6.
        int strength = 0;
        for (int n = 0; n < AreaCount; n++)
            if ((Battle[i].EffectImmunity & (1 << 9)) == 0 && Inside(_areas[n].X, _areas[n].Y, _areas[n].Size, i)
                && strength < _areas[n].Strength) strength = _areas[n].Strength;
        return strength;
    }

    /// <summary>Ends the modifiers of one person whose time has passed, unless the game is paused.</summary>
    public void EndModifiersDue(int i)
    {
        // A modifier ends only once its end time is strictly before the clock; while paused
        // nothing ends.
        if (Paused) return;
        var combatant = Battle[i];
        var m = combatant.Modifiers;
        if (m.AttributesUntil != 65000 && m.AttributesUntil < Clock) EndAttributeModifier(i);
        if (m.SkillsUntil != 65000 && m.SkillsUntil < Clock) EndSkillModifier(i);
        if (m.HeldUntil != 65000 && m.HeldUntil < Clock) EndHold(i);
    }

    /// <summary>Ends every modifier on the party, or on only its present members.</summary>
    public void EndPartyModifiers(bool presentOnly = false)
    {
        // Runs for indices 0 to 4 regardless of the clock or pause; presentOnly skips empty
        // places.
        for (int i = 0; i < 5; i++)
        {
            if (presentOnly && Battle[i].Status == CharacterStatus.Empty) continue;
            var m = Battle[i].Modifiers;
            if (m.AttributesUntil != 65000) EndAttributeModifier(i);
            if (m.SkillsUntil != 65000) EndSkillModifier(i);
            if (m.HeldUntil != 65000) EndHold(i);
        }
    }

    private static bool AnyPuff(int[,] px, int[,] py, int k, int n)
    {
        // True when any of the first n * n puffs, at most 16, has both coordinates nonzero.
        for (int j = 0; j < n * n && j < 16; j++)
            if (px[k, j] != 0 && py[k, j] != 0) return true;
        return false;
    }

    /// <summary>Lays out the effects for this screen, builds the draw queue count, and then, unless the
    /// game is paused, ages and ends the effects.</summary>
    public void Drawn(IBattleViewport viewport)
    {
        // While paused, now is 0, so the until checks below treat every effect as still running
        // and nothing expires.
        var now = Paused ? (ushort)0 : Clock;

        // The puffs are placed relative to the camera, so the areas are laid out again when it moves.
        var camera = (viewport.CameraX, viewport.CameraY);
        // A camera move sets bit 3 on every area, because area puffs keep screen coordinates and
        // are only laid out when flagged.
        if (camera != _lastCamera)
        {
            for (int k = 0; k < AreaCount; k++) _areas[k].Size |= 8;
            _lastCamera = camera;
        }

        // While a cloud's current size differs from its target, its last box is forgotten so
        // growth is not measured against a smaller box.
        for (int k = 0; k < CloudCount; k++)
            if (_clouds[k].Size >> 4 != (_clouds[k].Size & 15)) _lastBoxX[k] = -9999;
        // Clouds are laid out again every frame, with fresh jitter; areas only when bit 3 is set.
        for (int k = 0; k < CloudCount; k++) LayOutCloud(k);
        for (int k = 0; k < AreaCount; k++)
            if ((_areas[k].Size & 15) >= 8) LayOutArea(k);

        // The queue count starts at one plus the sprites the viewport has already logged.
        int count = 1 + viewport.LoggedSprites;
        int floorPieces = 0;
        _pieceFrames.Clear();
        var (pieces3, pieces4, pieces8) = AnimatedPieces(viewport);
        // Floor pieces are capped at 138 and do not add to the queue count.
        foreach (var (x, y, _) in pieces3)
        {
            if (floorPieces > 137) break;
            floorPieces++;
            _pieceFrames[(2, x, y)] = Scaled(2);
        }

        // North wall pieces (layer 0) and then west wall pieces (layer 1) each add one to the
        // count until it reaches the limit.
        foreach (var (layer, list) in new[] { (0, pieces4), (1, pieces8) })
            foreach (var (x, y, _) in list)
            {
                if (count >= DrawListLimit) break;
                count++;
                _pieceFrames[(layer, x, y)] = Scaled(2);
            }

        PuffBoxCount = 0;
        if (CloudCount > 0)
        {
            LayOutPuffBoxes();
            for (int k = 0; k < CloudCount; k++)
            {
                // An expired cloud gets (0, 0); a running one a green sprite of 105 plus a roll
                // and a dark one of 107 plus a roll.
                _cloudEdgeSprites[k] = now >= _clouds[k].Until ? (0, 0) : (105 + Scaled(2), 0);
                if (now < _clouds[k].Until) _cloudEdgeSprites[k].Dark = 107 + Scaled(2);
            }
        }

        for (int k = 0; k < AreaCount; k++)
        {
            // Squares of areas off the shown floor or with no visible puff stay at -1; the rest
            // get 196 plus a roll, plus 2 once the area has expired.
            for (int j = 0; j < 16; j++) _areaSprite[k, j] = -1;
            if (_areas[k].Level != Battle.FloorShown || !AnyPuff(_areaPuffX, _areaPuffY, k, _areas[k].Size & 7)) continue;
            int n = _areas[k].Size & 7;
            for (int j = 0; j < n * n; j++)
            {
                int s = (_areas[k].Until <= now ? 2 : 0) + Scaled(2) + 196;
                if (j < 16) _areaSprite[k, j] = s;
            }
        }

        // Each visible cloud adds two to the count, which never rises past the limit and is left
        // alone if already above it.
        for (int k = 0; k < CloudCount; k++)
            if (_clouds[k].Level == Battle.FloorShown && AnyPuff(_cloudPuffX, _cloudPuffY, k, _clouds[k].Size & 7))
                count = Math.Min(count + 2, Math.Max(count, DrawListLimit));

        for (int i = 0; i < 13; i++)
        {
            var combatant = Battle[i];
            _flashSprite[i] = -1;
            _bodyQueued[i] = _numberQueued[i] = false;
            if (combatant.Status is not (CharacterStatus.Able or CharacterStatus.Unconscious or CharacterStatus.Dead)) continue;
            if (combatant.Floor != Battle.FloorShown || !viewport.CombatantInView(i)) continue;

            // Able bodies are always queued while there is room; others only when DragonFight is
            // 90.
            if (combatant.Status == CharacterStatus.Able && count < DrawListLimit)
            {
                count++;
                _bodyQueued[i] = true;
            }
            else if (combatant.Status != CharacterStatus.Able && Battle.DragonFight == 90 && count < DrawListLimit)
            {
                count++;
                _bodyQueued[i] = true;
            }

            // A negative first flash byte counts down to the flash; after that the flash is shown
            // until its time runs out.
            var flash = combatant.Flash;
            // Example: Flash[0] set to -2 becomes -1 next frame and 0 the frame after, when it
            // becomes FlashSprite0 and WasHit is set; from then on one of the three flash bytes is
            // shown until FlashUntil.
            if (flash[0] < 0 && flash[0] > -10)
            {
                if (++flash[0] == 0)
                {
                    flash[0] = FlashSprite0;
                    combatant.WasHit = true;
                }
            }
            else if (flash[0] != 0 && now < combatant.FlashUntil && count < DrawListLimit)
            {
                _flashSprite[i] = flash[Scaled(3)];
                count++;
            }
            // The flash is cleared as soon as its time is reached, which can be in the same frame
            // its countdown ended.
            if (flash[0] != 0 && combatant.FlashUntil <= now) flash[0] = 0;

            if (combatant.DamageNumber != 0 && count < DrawListLimit)
            {
                count++;
                _numberQueued[i] = true;
            }
        }
        DrawListCount = count;

        // Cloud sprites are set by cloud index k for k below the number of puff boxes, and -1
        // elsewhere.
        int puffs = PuffBoxCount;
        Array.Fill(_cloudSprite, -1);
        for (int k = 0; k < puffs; k++)
            if (now < _clouds[k].Until) _cloudSprite[k] = 103 + Scaled(2);

        if (Paused) return;                            // nothing below changes on a paused game

        // Each unpaused frame raises a marker's Frame; starting from 64, it is removed when the
        // frame reaches 69, after five frames.
        for (int k = MarkerCount - 1; k >= 0; k--)
            if ((byte)++_markers[k].Frame > 68) RemoveMarker(k);

        // Removal goes from the top index down so that shifting never skips an area.
        for (int i = AreaCount - 1; i >= 0; i--)
            if (_areas[i].Until <= now) RemoveArea(i);

        // An area grows only after LayOutArea has cleared bit 3. Example: 73 is laid out to 65,
        // grows to 66 with bit 3 set (74), is laid out to 66, and so on until the current size
        // reaches 4.
        for (int i = 0; i < AreaCount; i++)
            if ((_areas[i].Size & 15) < _areas[i].Size >> 4) { _areas[i].Size++; _areas[i].Size |= 8; }

        for (int i = CloudCount - 1; i >= 0; i--)
            if (_clouds[i].Until <= now) RemoveCloud(i);

        // Clouds grow one step per frame without a flag, since they are laid out every frame
        // anyway.
        for (int i = 0; i < CloudCount; i++)
            if ((_clouds[i].Size & 15) < _clouds[i].Size >> 4) _clouds[i].Size++;
    }

    /// <summary>Lays a box around each cloud's puffs, grown against the box drawn last time.</summary>
    private void LayOutPuffBoxes()
    {
        for (int k = 0; k < CloudCount; k++)
        {
            // The box spans the visible puffs of a cloud on the shown floor; a cloud with none
            // forgets its last box and appends no box.
            int n = _clouds[k].Size & 7;
            int left = 9999, top = 9999, right = -9999, bottom = -9999;
            if (_clouds[k].Level == Battle.FloorShown)
            {
                for (int j = 0; j < n * n && j < 16; j++)
                {
                    int px = _cloudPuffX[k, j], py = _cloudPuffY[k, j];
                    if (px != 0 && py != 0)
                    {
                        left = Math.Min(left, px);
                        right = Math.Max(right, px);
                        top = Math.Min(top, py);
                        bottom = Math.Max(bottom, py);
                    }
                }
            }
            if (left == 9999)
            {
                _lastBoxX[k] = _lastBoxY[k] = -9999;
                continue;
            }

            int dx = 0, dy = 0, dw = 0, dh = 0;
            // The box is 25 wider and 8 taller than the spread of the puff points.
            short width = (short)(right - left + 25);
            short height = (short)(bottom - top + 8);
            // dx, dy, dw and dh stretch the new box so it spans the last one too. Example: old
            // 100..160, new left 110 with width 40 (right 150) gives dx -10 and dw 20, so the
            // drawn box is 100..160.
            if (_lastBoxX[k] != -9999)
            {
                int oldLeft = _lastBoxX[k];
                int oldRight = oldLeft + _lastBoxW[k];
                int oldTop = _lastBoxY[k];
                int oldBottom = oldTop + _lastBoxH[k];
                int newRight = left + width;
                int newBottom = top + height;
                if (oldLeft > left)
                {
                    if (oldRight > newRight) dw = oldLeft + (_lastBoxW[k] - width) - left;
                }
                else
                {
                    dx = oldLeft - left;
                    dw = left - oldLeft;
                    if (oldRight > newRight) dw = oldRight + (left - oldLeft) - newRight;
                }
                if (oldTop > top)
                {
                    if (oldBottom > newBottom) dh = oldTop + (_lastBoxH[k] - height) - top;
                }
                else
                {
                    dy = oldTop - top;
                    dh = top - oldTop;
                    if (oldBottom > newBottom) dh = oldBottom + (top - oldTop) - newBottom;
                }
            }
            _cloudBoxGrowth[k] = (dx, dy, dw, dh);
            _lastBoxX[k] = left;
            _lastBoxY[k] = top;
            _lastBoxW[k] = width;
            _lastBoxH[k] = height;
            if (PuffBoxCount > 127) return;
            _puffBoxes[PuffBoxCount++] = ClipToView(left + dx, top + dy, dw + width, dh + height);
        }
    }

    /// <summary>Clips a box to the 260 by 200 view.</summary>
    public static (int X, int Y, int Width, int Height) ClipToView(int x, int y, int w, int h)
    {
        // Example: x -10 with width 30 becomes x 0 with width 20; x 250 with width 20 is cut to
        // width 10.
        if (x < 0)
        {
            w = Math.Max(0, w + x);
            x = 0;
        }
        if (x > 259) w = 0;
        if (x + w - 1 > 259) w = Math.Max(0, 260 - x);
        if (y < 0)
        {
            h = Math.Max(0, h + y);
            y = 0;
        }
        if (y > 199) h = 0;
        if (y + h - 1 > 199) h = Math.Max(0, 200 - y);
        return (x, y, w, h);
    }

    /// <summary>Places a cloud's puffs on the screen, with a little jitter, and works out its south and
    /// east edges.</summary>
    private void LayOutCloud(int k)
    {
        // The current size is read and bit 3 cleared; each puff gets its table offset plus two
        // jitter rolls before walls and view are checked. placedX and placedY keep battlefield
        // points, or zero for hidden puffs.
        int n = _clouds[k].Size & 7;
        _clouds[k].Size &= 247;
        int cx = _clouds[k].X;
        int cy = _clouds[k].Y;
        var placedX = new int[16];
        var placedY = new int[16];
        for (int j = 0; j < n * n; j++)
        {
            var (ox, oy) = PuffOffset(n, j);
            int px = Scaled(3) + ox + cx;
            int py = Scaled(3) + oy + cy;
            if (j < 16)
            {
                (px, py) = KeepOffWalls(px, py);
                (placedX[j], placedY[j]) = SetPuff(_cloudPuffX, _cloudPuffY, k, j, cx, cy, px, py, 124, 69);
            }
        }

        // For each of up to four columns the last placed puff down the column marks its south
        // edge; x and y are not reset between columns, so a column with no placed puff reuses the
        // previous point.
        int x = 0, y = 0;
        for (int c = 0; c < n && c < 4; c++)
        {
            for (int r = 0; r < n; r++)
            {
                int j = n * r + c;
                if (placedX[j] != 0) { x = placedX[j]; y = placedY[j]; }
            }
            _cloudSouthEdge[k, c] = (-999, 0);
            if (x != 0)
            {
                _cloudSouthEdgeAt[k, c] = (x, y + 4);
                // The edge uses the same slanted projection as the puffs, with offsets 125 and 73,
                // and is kept only if it stays within the right and bottom of the view.
                int sy = y + 4 - _lastCamera.Y;
                int sx = x - _lastCamera.X - sy + 125;
                if (sx <= 259 && sy + 73 <= 199) _cloudSouthEdge[k, c] = (sx, sy + 73);
            }

            // Scanning along row c, the last placed puff marks that row's east edge, 7 to the
            // right of it.
            for (int r = 0; r < n; r++)
            {
                int j = n * c + r;
                if (placedX[j] != 0) { x = placedX[j]; y = placedY[j]; }
            }
            _cloudEastEdge[k, c] = (-999, 0);
            if (x != 0)
            {
                _cloudEastEdgeAt[k, c] = (x + 7, y);
                int sy = y - _lastCamera.Y;
                int sx = x + 7 - _lastCamera.X - sy + 132;
                if (sx <= 259 && sy + 69 <= 199) _cloudEastEdge[k, c] = (sx, sy + 69);
            }
        }
    }

    /// <summary>Places an area's puffs on the screen.</summary>
    private void LayOutArea(int k)
    {
        // Areas get no jitter; every puff is moved by one in both axes and projected with offsets
        // 124 and 101.
        int n = _areas[k].Size & 7;
        _areas[k].Size &= 247;
        int cx = _areas[k].X;
        int cy = _areas[k].Y;
        for (int j = 0; j < n * n && j < 16; j++)
        {
            var (ox, oy) = PuffOffset(n, j);
            var (px, py) = KeepOffWalls(ox + cx + 1, oy + cy + 1);
            SetPuff(_areaPuffX, _areaPuffY, k, j, cx, cy, px, py, 124, 101);
        }
    }

    /// <summary>Moves a puff off the walls of the cell it falls in, or drops it (0, 0) where the cell is
    /// closed.</summary>
    private (int X, int Y) KeepOffWalls(int px, int py)
    {
        // The point is taken within its 32 by 16 cell. A cell with bit 15 set in the high half of
        // its Bits hides the puff entirely.
        int cellX = px >> 5;
        int cellY = py >> 4;
        uint bits = Level[cellX, cellY].Bits;
        int low = (int)bits & 0xFFFF;
        int high = (int)(bits >> 16);
        if ((high & 0x8000) == 0x8000) return (0, 0);

        int fx = px & 31;
        int fy = py & 15;
        if ((low & 15) == 0)
        {
            // The masks pin the in-cell position: 7 for x when its low nibble is clear and bits 8
            // to 11 are set, otherwise at most 23. Example: x 66 (2 in the cell) becomes 71; x 92
            // (28) becomes 87.
            if ((low & 0xF00) != 0 && fx < 7) px = (short)(px & 0xFFE7 | 7);
        }
        else if (fx > 23)
        {
            px = (short)(px & 0xFFF7 | 23);
        }
        // The same rule for y uses the high half: 10 as the highest position when only bits 8 to
        // 11 are set, otherwise at least 4.
        if ((high & 15) == 0)
        {
            if ((high & 0xF00) != 0 && fy > 10) py = (short)(py & 0xFFFA | 10);
        }
        else if (fy < 4)
        {
            py = (short)(py & 0xFFF4 | 4);
        }
        // Near the east side of the cell, the east neighbour's high half can also hold y at 10.
        if (fx > 22 && (Level[cellX + 1, cellY].Bits >> 16 & 0xF00u) != 0 && fy > 10)
            py = (short)(py & 0xFFFA | 10);
        return (px, py);
    }

    /// <summary>Stores a puff's screen point, or zero where it is hidden behind a wall or off the view.</summary>
    private (int X, int Y) SetPuff(int[,] puffX, int[,] puffY, int k, int j, int cx, int cy,
                                   int px, int py, int dx, int dy)
    {
        // A puff whose line from the centre is blocked (LineBlocked returns 1) is hidden by
        // zeroing both coordinates.
        if (px != 0 && py != 0
            && Map.LineBlocked(new MapPoint(cx, cy), new MapPoint(px, py), -1, -1, 0, null) == 1)
            px = py = 0;
        if (px == 0 || py == 0)
        {
            puffX[k, j] = puffY[k, j] = 0;
            return (px, py);
        }
        // Projects as sy = py - cameraY and sx = px - cameraX - sy + dx. Example: (200, 120) with
        // camera (100, 80) and offsets 124 and 69 gives (184, 109); (300, 120) gives sx 284, off
        // the view.
        int sy = py - _lastCamera.Y;
        int sx = px - _lastCamera.X - sy + dx;
        if (sx > 259 || sy + dy > 199)
        {
            puffX[k, j] = puffY[k, j] = 0;
            return (0, 0);
        }
        puffX[k, j] = sx;
        puffY[k, j] = sy + dy;
        return (px, py);
    }

    /// <summary>Moves the end times of the clouds and areas onto another clock.</summary>
    public void Rebase(Func<ushort, ushort> rebase)
    {
        // Markers have no end time, so only clouds and areas are moved to the new clock.
        for (int k = 0; k < CloudCount; k++) _clouds[k].Until = rebase(_clouds[k].Until);
        for (int k = 0; k < AreaCount; k++) _areas[k].Until = rebase(_areas[k].Until);
    }
}
