/*
 * Builds saved battlefield levels for a sixteen-room fortress and for a tomb. It loads stored
 * level images, rewrites their tile codes, then patches fixed byte offsets to set exits, enemy
 * groups, loot, doors and zones. BuildFortress passes the rooms through four level buffers in a
 * fixed order. It links exits between rooms that are open at the same time and saves each room
 * after its last link, before its buffer is reused. Loading a room runs the tile remap and then a
 * setup chosen by the room number held in the image. Enemy groups go into the shared
 * GenerationState forces under the image's level byte, and BuildTombs takes its reduced-group flag
 * from the value BuildFortress last stored on the process.
 */
namespace Jalleren.Core.Battles.Generation;

public static class FortressBattlefield
{
	/// <summary>
	/// Each image opens with a Size by Size grid of 4-byte cells (40*40*4 = 6400 bytes, hence
	/// FloorAt), then one floor byte per cell (1600 bytes, ending at LevelNumberAt 8000). Buffers
	/// is how many rooms can be open at once while exits are linked.
	/// </summary>
	private const int Rooms = 16, Buffers = 4, Size = 40;
	private const int FloorAt = 6400, LevelNumberAt = 8000, ExitCardsAt = 8002;
	private const int DoorTableAt = 8018, DoorTableStride = 28;
	/// <summary>
	/// Object records are 14 bytes, and every object scan stops at 55 records. Exit records use the
	/// same stride, and six of them (84 bytes) fill the space from ExitsAt up to LootGroupCountAt.
	/// </summary>
	private const int ObjectCountAt = 8580, ObjectsAt = 8582, ObjectStride = 14;
	private const int ExitCountAt = 12214, ExitsAt = 12216;
	/// <summary>
	/// A loot group is 20 header bytes plus four 6-byte entries (20 + 24 = 44). ContentsAt lies
	/// eight strides past LootGroupsAt.
	/// </summary>
	private const int LootGroupCountAt = 12300, LootGroupsAt = 12302, LootGroupStride = 44;
	private const int ContentsAt = 12654, ContentsStride = 10;
	private const int PlaceholderRecordsAt = 12854, PlaceholderRecordStride = 12;
	/// <summary>
	/// Zone records are 10 bytes. Five type-7 records fit between Zone7At and Zone8At, which
	/// matches the k &lt; 5 check in the zone shaping methods.
	/// </summary>
	private const int Zone7At = 13136, Zone8At = 13186, ZoneStride = 10;
	private const int SetNameAt = 13256, Byte33D1At = 13265, Byte33D2At = 13266;
	/// <summary>
	/// Type codes as stored in the word at offset 6 of an object record.
	/// </summary>
	private const int TypePlaceholder = 1, TypeItem = 2, TypeMonster = 4, TypeChest = 5;
	private const int TypeZone7 = 7, TypeZone8 = 8, TypeGroupMarker = 101;
	private const int FirstRandomItem = 150;

	/// <summary>
	/// Returns the room count and sets start to the room the fortress opens in.
	/// </summary>
	public static int BuildFortress(GenerationState g, int battlefield, out int start,
		(int count, int type, int value)[] specs)
	{
		Fortress fortress = new(g);
		g.MarkPersistent();
		WriteFortressTileDescription(g.Terrain);
		// The flag is also stored on the process so that BuildTombs sizes its groups the same way.
		fortress.ReducedGroups = specs[1].type == 1;
		g.Context.Process.FortressReducedGroups = fortress.ReducedGroups;
		// GroupIds numbers loot groups one after another across all rooms, so it has to be zeroed
		// before the first LoadRoom.
		fortress.GroupIds = 0;
		// Rooms 0 and 1 get no exit links and are saved straight away.
		fortress.LoadRoom(0, 1);
		fortress.LoadRoom(1, 2);
		fortress.Save(1);
		fortress.Save(2);
		// Rooms 2 and 3 both lead to exit 0 of room 4. Room 2 is linked, and its exit record is
		// then copied into room 3, so room 4's exit 0 points back only to room 2.
		fortress.LoadRoom(2, 1);
		fortress.LoadRoom(3, 2);
		fortress.LoadRoom(4, 0);
		fortress.Connect(1, 0, 0, 0);
		fortress.CopyExit(2, 0, 1, 0);
		fortress.Save(1);
		fortress.Save(2);
		// Room 4 stays in buffer 0 until all six of its exits are linked, to rooms 2, 5, 6, 7, 8
		// and 9. It is saved only at the Save(0) after room 9 is linked.
		fortress.LoadRoom(5, 1);
		fortress.LoadRoom(6, 2);
		fortress.LoadRoom(7, 3);
		fortress.Connect(1, 0, 0, 1);
		fortress.Connect(2, 0, 0, 2);
		fortress.Connect(3, 0, 0, 3);
		fortress.Save(1);
		fortress.Save(2);
		fortress.Save(3);
		fortress.LoadRoom(8, 1);
		fortress.Connect(1, 0, 0, 4);
		fortress.Save(1);
		// Room 9 takes room 4's exit 5. Room 10 links to room 9's exit 1, and room 11 links to
		// room 10's exit 1.
		fortress.LoadRoom(9, 1);
		fortress.LoadRoom(10, 2);
		fortress.LoadRoom(11, 3);
		fortress.Connect(1, 0, 0, 5);
		fortress.Connect(2, 0, 1, 1);
		fortress.Connect(3, 0, 2, 1);
		// Buffer 1 still holds room 9, which is left unsaved here because room 12 links to it
		// next.
		fortress.Save(0);
		fortress.Save(2);
		fortress.Save(3);
		// Room 12 takes room 9's exit 2. Rooms 13 and 14 take room 12's exits 1 and 2.
		fortress.LoadRoom(12, 2);
		fortress.LoadRoom(13, 3);
		fortress.LoadRoom(14, 0);
		fortress.Connect(2, 0, 1, 2);
		fortress.Connect(3, 0, 2, 1);
		fortress.Connect(0, 0, 2, 2);
		fortress.Save(1);
		fortress.Save(2);
		fortress.Save(3);
		// Room 15 gets a copy of room 14's exit 0, so it also leads to room 12's exit 2 without
		// room 12 pointing back to it.
		fortress.LoadRoom(15, 1);
		fortress.CopyExit(1, 0, 0, 0);
		fortress.Save(0);
		fortress.Save(1);
		// Examples: specs[2].type 1 starts in room 1, and a ForceMap of 7 overrides that to room
		// 7. A ForceMap of -1 or 16 is ignored.
		start = specs[2].type == 1 ? 1 : 0;
		int forced = g.Context.ForceMap;
		if (forced >= 0 && forced <= Rooms - 1)
			start = forced;
		return Rooms;
	}

	public static int BuildTombs(GenerationState g, int battlefield, (int count, int type, int value)[] specs)
	{
		g.MarkPersistent();
		WriteTombTileDescription(g.Terrain);
		BattlefieldLevel lv = g.Context.Maps.Load($"imisctom.{g.Roll(2):000}");
		byte[] image = lv.Image;
		// Level number 0 files this map's enemy groups under forces level 0.
		image[LevelNumberAt] = 0;
		// Only the leading run of type-6 objects is counted. Group markers further in are still
		// found, because PlaceGroup scans all 55 slots.
		image[ObjectCountAt] = (byte)CountLeadingObjects(image, 6);
		lv.ExitCards = new(-2, -2, -2, -2, -2);
		RemapTiles(g, 0, false, image);
		// Places one group for each marker from 1 to specs[0].value, each with kind 45, count 2
		// and one member. A value of 0 or less places none. Marker n is the marker whose word
		// holds n + 11.
		for (int n = 1; n <= specs[0].value; n++)
			PlaceGroup(g, image, g.Context.Process.FortressReducedGroups, n, 45, 2,
				1, -1, 0, 0, false, 0);
		g.Save(lv);
		return 1;
	}

	/// <summary>
	/// Returns the length of the run of records from index 0 whose type word equals type, capped at
	/// 55. For example, types 6, 6, 101 give 2.
	/// </summary>
	private static int CountLeadingObjects(byte[] image, int type)
	{
		int n = 0;
		while (n < 55 && Word(image, ObjectsAt + ObjectStride * n + 6) == type) n++;
		return n;
	}

	/// <summary>
	/// Records set names and tile numbers by index for each tile kind of the fortress set. The
	/// furniture indices 1 to 14 cover every nonzero value that FortressFurniture can return.
	/// </summary>
	private static void WriteFortressTileDescription(TerrainDescription d)
	{
		d.BackgroundPalette = 6;
		d.SetSetName(TileKind.Floor, "fortmons"); SetTiles(d, TileKind.Floor,
			1, 1, 2, 3);
		d.SetSetName(TileKind.FloorDecoration, "fortmons");
		d.SetAnimatedBelow(TileKind.FloorDecoration, 2);
		SetTiles(d, TileKind.FloorDecoration, 2, 8, 9, 10, 11, 13, 12);
		d.SetSetName(TileKind.NorthWall, "fortmons"); d.SetTile(TileKind.NorthWall, 1, 1);
		d.SetTile(TileKind.NorthWall, 4, 2); d.SetTile(TileKind.NorthWall, 5, 3);
		d.SetTile(TileKind.NorthWall, 7, 4);
		d.SetSetName(TileKind.NorthWallDecoration, "fortmons");
		d.SetTile(TileKind.NorthWallDecoration, 1, 0);
		d.SetAnimatedBelow(TileKind.NorthWallDecoration, 2);
		d.SetTile(TileKind.NorthWallDecoration, 2, 8);
		d.SetSetName(TileKind.WestWall, "fortmons"); d.SetTile(TileKind.WestWall, 1, 1);
		d.SetTile(TileKind.WestWall, 4, 2); d.SetTile(TileKind.WestWall, 5, 3);
		d.SetTile(TileKind.WestWall, 6, 0);
		d.SetSetName(TileKind.WestWallDecoration, "fortmons");
		d.SetTile(TileKind.WestWallDecoration, 1, 0);
		d.SetAnimatedBelow(TileKind.WestWallDecoration, 2);
		d.SetTile(TileKind.WestWallDecoration, 2, 6);
		d.SetTile(TileKind.WestWallDecoration, 3, 7);
		d.SetSetName(TileKind.Furniture, "fortmons");
		SetTiles(d, TileKind.Furniture, 1, 5, 8, 3, 2, 0, 1, 15, 17, 7);
		d.SetAnimatedBelow(TileKind.Furniture, 12);
		SetTiles(d, TileKind.Furniture, 10, 25, 26);
		SetTiles(d, TileKind.Furniture, 12, 16, 6, 10);
		d.SetVaryingFurniture(new int[]
			{ 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30 });
	}

	private static void WriteTombTileDescription(TerrainDescription d)
	{
		d.BackgroundPalette = 0;
		d.SetSetName(TileKind.Floor, "keep"); d.SetTile(TileKind.Floor, 1, 2);
		d.SetSetName(TileKind.NorthWall, "keep1"); d.SetTile(TileKind.NorthWall, 1, 1);
		d.SetSetName(TileKind.WestWall, "keep1"); d.SetTile(TileKind.WestWall, 1, 1);
		d.SetSetName(TileKind.Furniture, "keep");
		SetTiles(d, TileKind.Furniture, 1, 13, 14);
		d.SetTile(TileKind.Furniture, 7, 18);
		d.SetAnimatedBelow(TileKind.Furniture, 12);
		d.SetTile(TileKind.Furniture, 12, 16);
	}

	/// <summary>
	/// Writes the tiles to consecutive indices starting at first. For example, first 2 with 8, 9,
	/// 10 sets indices 2, 3 and 4.
	/// </summary>
	private static void SetTiles(TerrainDescription d, TileKind kind, int first,
		params int[] tiles)
	{
		for (int n = 0; n < tiles.Length; n++) d.SetTile(kind, first + n, tiles[n]);
	}

	/// <summary>
	/// Reads a little-endian signed 16-bit word. The bytes FE FF give -2.
	/// </summary>
	private static int Word(byte[] image, int at)
		=> unchecked((short)(image[at] | (image[at + 1] << 8)));

	/// <summary>
	/// Writes the low byte, then the high byte. A value of -2 becomes FE FF, and bits above 16 are
	/// dropped.
	/// </summary>
	private static void SetWord(byte[] image, int at, int value)
	{
		image[at] = unchecked((byte)value);
		image[at + 1] = unchecked((byte)(value >> 8));
	}

	/// <summary>
	/// Cell (row, column) starts at byte (row*40 + column)*4, so (13, 12) is at 2128. The byte
	/// order is BitConverter's platform order.
	/// </summary>
	private static uint Cell(byte[] image, int row, int column)
		=> BitConverter.ToUInt32(image, (row * Size + column) * 4);

	private static void SetCell(byte[] image, int row, int column, uint value)
		=> BitConverter.TryWriteBytes(
			image.AsSpan((row * Size + column) * 4, 4), value);

	private static int ObjectAt(int index) => ObjectsAt + ObjectStride * index;

	/// <summary>
	/// mode true uses the fortress tables and false uses the tomb tables. Rows and columns 0 and 39
	/// are never touched. Cells with the top bit set are skipped whole, including their floor byte.
	/// </summary>
	private static void RemapTiles(GenerationState g, int room, bool mode,
		byte[] image)
	{
		for (int row = 1; row < 39; row++)
		{
			for (int column = 1; column < 39; column++)
			{
				uint value = Cell(image, row, column);
				if ((value & 0x8000_0000u) != 0) continue;
				uint built = value;
				// The furniture nibble in bits 4-7 is remapped. A nonzero result also gets a
				// random value from 0 to 3 in bits 28-29, because the roll is masked with 3.
				int furniture = ((int)value & 0xf0) >> 4;
				furniture = mode ? FortressFurniture(furniture) : TombFurniture(furniture);
				built &= ~0xf0u;
				if (furniture != 0)
				{
					built |= (uint)((furniture & 0x0f) << 4);
					built |= (uint)(((g.Roll(4) - 1) & 3) << 28);
				}
				RemapFloor(g, image, row, column, room, mode);
				// The nibbles at bits 0, 8, 16 and 24 are read from the original value. 7→4, 8→5,
				// 9→1, 10→6, zero stays zero, and any other nonzero value becomes 1. Only four
				// bits are masked on each write, so bits 28-29 survive.
				for (int shift = 0; shift <= 24; shift += 8)
				{
					int decoration = (int)(value >> shift) & 0x0f;
					int mapped = decoration switch
					{
						0 => 0,
						7 => 4, 8 => 5, 9 => 1, 10 => 6,
						_ => 1
					};
					built = (built & ~(0x0fu << shift)) | (uint)((mapped & 0x0f) << shift);
				}
				// The nibbles at bits 12 and 20 rotate 1→2, 2→3, 3→1 and keep any other value.
				// Example: 0x00001070 in fortress mode maps furniture 7 to 14 and the bit-12
				// nibble 1 to 2, giving 0x000020E0 plus the random bits 28-29.
				for (int shift = 12; shift <= 20; shift += 8)
				{
					int furnishing = (int)(value >> shift) & 0x0f;
					int mapped = furnishing switch
					{
						0 => 0,
						1 => 2, 2 => 3, 3 => 1,
						_ => furnishing
					};
					built = (built & ~(0x0fu << shift)) | (uint)((mapped & 0x0f) << shift);
				}
				SetCell(image, row, column, built);
			}
		}
	}

	/// <summary>
	/// Unlisted values (0 and 15) give 0, which means no furniture and no random bits.
	/// </summary>
	private static int FortressFurniture(int tile) => tile switch
	{
		1 => 4, 2 => 3, 3 => 1, 4 => 2, 5 => 5, 6 => 6, 7 => 14, 8 => 13,
		9 => 9, 10 => 12, 11 => 8, 12 => 7, 13 => 10, 14 => 11,
		_ => 0
	};

	/// <summary>
	/// The tomb set keeps 1 and 2, maps 3→7 and 10→12, and clears every other value.
	/// </summary>
	private static int TombFurniture(int tile) => tile switch
	{
		1 => 1, 2 => 2, 3 => 7, 10 => 12,
		_ => 0
	};

	/// <summary>
	/// Low nibble 1-4 becomes 2-5, and anything else becomes 0. A high nibble of 4 picks a rolled
	/// variant, and any other high nibble gives variant 1. In fortress rooms 0-3, a floor of 0 in
	/// such a cell turns into 7 when a second roll comes out 1.
	/// </summary>
	private static void RemapFloor(GenerationState g, byte[] image, int row, int column,
		int room, bool mode)
	{
		int offset = FloorAt + row * Size + column;
		int packed = image[offset];
		int floor = (packed & 0x0f) switch
		{
			1 => 2, 2 => 3, 3 => 4, 4 => 5, _ => 0
		};
		int variant;
		if ((packed >> 4) == 4)
		{
			variant = g.Roll(2) + 1;
			if (mode && room < 4 && floor == 0 && g.Roll(2) == 1) floor = 7;
		}
		else variant = 1;
		image[offset] = unchecked((byte)((variant << 4) | (floor & 0x0f)));
	}

	private static void PlaceGroup(GenerationState g, byte[] image, bool reduced, int marker,
		int type, int count, int number, int type2, int count2, int number2, bool negate,
		int endsBattle)
	{
		sbyte level = unchecked((sbyte)image[LevelNumberAt]);
		// The marker is found by the word at +10 holding marker + 11, so marker 0 looks for 11.
		// All 55 slots are scanned, because LoadRoom's object count ends at the first record of a
		// type outside its list, such as 101.
		int wanted = marker + 11;
		int index = 0;
		while (index < 55)
		{
			int at = ObjectAt(index);
			if (Word(image, at + 6) == TypeGroupMarker && Word(image, at + 10) == wanted)
				break;
			index++;
		}
		if (index >= 55) return;
		// Both kind counts drop by one but never below 1, so 2 becomes 1 and 1 stays 1. The member
		// numbers are left unchanged.
		if (reduced)
		{
			count = Math.Max(count - 1, 1);
			count2 = Math.Max(count2 - 1, 1);
		}
		// Both kinds are registered before the member numbers are checked, so a kind can be added
		// with no group entry when its number is 0. Only the first kind is flagged.
		int firstKind = g.Forces.AddKind(level, type, count);
		FlagKind(g, level, firstKind, endsBattle);
		int secondKind = g.Forces.AddKind(level, type2, count2);
		if (firstKind < 0 && secondKind < 0) return;
		EnemyGroup group = new();
		int added = 0;
		// Each accepted kind takes the next free slot, so a group has zero, one or two entries.
		if (firstKind >= 0 && number > 0)
		{
			group.Kinds[0] = unchecked((sbyte)firstKind);
			group.Counts[0] = unchecked((sbyte)number);
			added = 1;
		}
		if (secondKind >= 0 && number2 > 0)
		{
			group.Kinds[added] = unchecked((sbyte)secondKind);
			group.Counts[added] = unchecked((sbyte)number2);
			added++;
		}
		if (added <= 0) return;
		// The group is centred at the marker position plus 16 and 8, in the room from the marker's
		// byte +12. When negate is set, X changes sign, so a marker X of 100 gives -116.
		int center = ObjectAt(index);
		group.X = unchecked((short)(Word(image, center) + 16));
		group.Y = unchecked((short)(Word(image, center + 2) + 8));
		group.Room = unchecked((sbyte)image[center + 12]);
		group.Spread = 16;
		group.HasReinforcements = 0;
		if (negate) group.X = unchecked((short)-group.X);
		g.Forces.Groups[level].Add(group);
	}

	/// <summary>
	/// When kind is negative and the previous level's list holds exactly 12 kinds, the flag goes to
	/// that list's index 11 instead.
	/// </summary>
	private static void FlagKind(GenerationState g, int level, int kind, int value)
	{
		if (kind >= 0) g.Forces.Kinds[level][kind].EndsBattleWhenKilled = unchecked((sbyte)value);
		else if (level > 0 && g.Forces.Kinds[level - 1].Count == 12)
			g.Forces.Kinds[level - 1][11].EndsBattleWhenKilled = unchecked((sbyte)value);
	}

	/// <summary>
	/// Holds up to four open room images. LoadRoom fills a buffer and runs its setup, Connect and
	/// CopyExit edit two open images, and Save passes one to the state. GroupIds and ReducedGroups
	/// are shared by every room's setup.
	/// </summary>
	private sealed class Fortress
	{
		private readonly BattlefieldLevel[] _buffers = new BattlefieldLevel[Buffers];
		public Fortress(GenerationState g) { any = g; }
		public bool ReducedGroups { get; set; }
		public int GroupIds { get; set; }
		private byte[] Image(int buffer) => _buffers[buffer].Image;
		/// <summary>
		/// Tests bit number room, so room 6 checks 0x40.
		/// </summary>
		private bool Cleared(int room) => (any.Context.Memory.ClearedLevels & (1 << room)) != 0;
		private GenerationState any;

		public void LoadRoom(int room, int buffer)
		{
			// An out-of-range buffer is ignored and leaves the earlier image in place.
			if (buffer < 0 || buffer >= Buffers) return;
			_buffers[buffer] = any.Context.Maps.Load($"ifortmon.{room:000}");
			byte[] lv = Image(buffer);
			lv[LevelNumberAt] = unchecked((byte)room);
			// Counts the leading records of types 0, 1, 2, 4, 5, 6, 7 and 8. ArmPlaceholder and
			// SetDoorValue search only within this count.
			int count = 0;
			while (count < 55)
			{
				int type = Word(lv, ObjectAt(count) + 6);
				if (type is 0 or 1 or 2 or 4 or 5 or 6 or 7 or 8) count++;
				else break;
			}
			lv[ObjectCountAt] = unchecked((byte)count);
			SetWord(lv, ExitCardsAt, -2);
			SetWord(lv, 8004, 303);
			SetWord(lv, 8008, 303);
			SetWord(lv, 8010, room < 4 ? 12 : -2);
			SetWord(lv, 8006, room < 4 ? 12 : -2);
			lv[Byte33D1At] = 0x0b;
			// The name plus its NUL fills 9 bytes, ending at 13264, just before Byte33D1At.
			System.Text.Encoding.ASCII.GetBytes("fortmons\0").CopyTo(lv, SetNameAt);
			// The remap runs before the room setup, so cell edits made in setup (such as room 8's
			// cell) are not remapped again.
			RemapTiles(any, room, true, lv);
			SetUpRoom(buffer);
		}

		public void Save(int buffer)
		{
			// BuildFortress saves each room only after the last Connect that touches it.
			if (buffer >= 0 && buffer < Buffers) any.Save(_buffers[buffer]);
		}

		/// <summary>
		/// Copies the whole 14-byte record, including the target room and exit. Neither image's
		/// exit count changes, and the target room gets no link back.
		/// </summary>
		public void CopyExit(int toBuffer, int toExit, int fromBuffer, int fromExit)
			=> Image(fromBuffer).AsSpan(ExitsAt + ObjectStride * fromExit, ObjectStride)
				.CopyTo(Image(toBuffer).AsSpan(ExitsAt + ObjectStride * toExit, ObjectStride));

		/// <summary>
		/// Links exitA in buffer A with exitB in buffer B. Buffers must be 0-3 and exits 0-5, or
		/// nothing happens.
		/// </summary>
		public void Connect(int bufferA, int exitA, int bufferB, int exitB)
		{
			if (bufferA < 0 || bufferA >= Buffers || bufferB < 0 || bufferB >= Buffers
				|| exitA < 0 || exitA >= 6 || exitB < 0 || exitB >= 6) return;
			byte[] a = Image(bufferA), b = Image(bufferB);
			// Each exit count, compared as a signed byte, is raised to at least exit + 1.
			a[ExitCountAt] = unchecked((byte)Math.Max((sbyte)a[ExitCountAt], exitA + 1));
			b[ExitCountAt] = unchecked((byte)Math.Max((sbyte)b[ExitCountAt], exitB + 1));
			int aAt = ExitsAt + ObjectStride * exitA, bAt = ExitsAt + ObjectStride * exitB;
			// Example: Connect(1, 0, 0, 1) with room 5 in buffer 1 and room 4 in buffer 0. Room
			// 5's exit 0 gets 4 at +6 and 1 at +13, and room 4's exit 1 gets 5 at +6 and 0 at +13.
			a[aAt + 6] = b[LevelNumberAt];
			b[bAt + 6] = a[LevelNumberAt];
			a[aAt + 13] = unchecked((byte)exitB);
			b[bAt + 13] = unchecked((byte)exitA);
			// Bytes 7, 8-9, 10-11 and 12 are swapped between the two records, so each exit takes
			// those fields from its partner.
			foreach ((int offset, int length) in new[] { (7, 1), (8, 2), (10, 2), (12, 1) })
				for (int n = 0; n < length; n++)
					(a[aAt + offset + n], b[bAt + offset + n]) = (b[bAt + offset + n], a[aAt + offset + n]);
		}

		private void SetUpRoom(int buffer)
		{
			if (buffer < 0 || buffer >= Buffers) return;
			byte[] lv = Image(buffer);
			// The room number is read back from the level byte that LoadRoom wrote. In a cleared
			// room, some groups, loot and zones are skipped.
			int room = unchecked((sbyte)lv[LevelNumberAt]);
			bool cleared = Cleared(room);
			switch (room)
			{
				case 0: case 1: case 2: case 3: SetUpEntranceRooms(lv, room, cleared); break;
				case 4: SetUpRoom4(lv); break;
				case 5:
					PlaceGroup(any, lv, ReducedGroups, 0, 40, 2, 7, -1, 0, 0, true, 0);
					lv[Byte33D2At] = 0x17;
					ShapeZone8(lv, 0, 18, 18, 15, 15, false, 302, false);
					ShapeZone7(lv, 0, 21, 23, 14, 16, 364, 1, false, 0, 0, 0, 0);
					break;
				case 6:
					SetDoorValue(lv, 1, 20, false);
					if (!cleared)
					{
						PlaceGroup(any, lv, ReducedGroups, 0, 53, 1, 4, -1, 0, 0, false, 0);
						PlaceGroup(any, lv, ReducedGroups, 1, 53, 1, 5, -1, 0, 0, false, 0);
					}
					lv[Byte33D2At] = 0x1d;
					ShapeZone7(lv, 0, 12, 14, 25, 27, 300, 0, false, 13, 27, 0, 0);
					break;
				case 7:
					if (!cleared) PlaceGroup(any, lv, ReducedGroups, 0, 30, 3, 1, 40, 2, 5, false, 0);
					PlaceGroup(any, lv, ReducedGroups, 1, 40, 1, 4, -1, 0, 0, true, 0);
					lv[Byte33D2At] = 0x14;
					ShapeZone7(lv, 0, 18, 20, 30, 32, 299, 0, false, 19, 31, 0, 0);
					break;
				case 8: SetUpRoom8(lv); break;
				case 9: SetUpRoom9(lv, cleared); break;
				case 10: SetUpRoom10(lv, cleared); break;
				case 11: SetUpRoom11(lv, cleared); break;
				case 12:
					SetDoorValue(lv, 0, 20, false);
					SetDoorValue(lv, 1, 30, false);
					if (!cleared)
					{
						ShapeZone7(lv, 0, 16, 16, 23, 26, 310, 0, false, 16, 24, 0, 0);
						SetChestValue(lv, 0, 311);
					}
					break;
				case 13:
					PlaceGroup(any, lv, ReducedGroups, 0, 70, 3, 7, 69, 2, 1, false, 0);
					PlaceGroup(any, lv, ReducedGroups, 1, 0, 5, 4, -1, 0, 0, false, 0);
					PlaceGroup(any, lv, ReducedGroups, 2, 0, 5, 4, -1, 0, 0, false, 0);
					PlaceGroup(any, lv, ReducedGroups, 3, 81, 3, 1, 40, 2, 2, true, 0);
					lv[Byte33D2At] = 0x16;
					ShapeZone7(lv, 0, 27, 30, 7, 13, 313, 0, false, 28, 8, 0, 0);
					break;
				case 14: SetUpRoom14(lv); break;
				case 15:
					// Room 15 has its loot group count zeroed, and its single group ends the
					// battle when killed (endsBattle 1).
					lv[LootGroupCountAt] = 0;
					PlaceGroup(any, lv, ReducedGroups, 0, 55, 1, 1, -1, 0, 0, false, 1);
					SetWord(lv, ExitCardsAt, 312);
					break;
			}
		}

		/// <summary>
		/// Shared setup for rooms 0-3. The first loot entry is always added, but group ids are
		/// drawn from GroupIds only while the room is not cleared.
		/// </summary>
		private void SetUpEntranceRooms(byte[] lv, int room, bool cleared)
		{
			if (room == 0 && !cleared)
			{
				PlaceGroup(any, lv, ReducedGroups, 0, 40, 1, 5, -1, 0, 0, false, 0);
				PlaceGroup(any, lv, ReducedGroups, 1, 40, 1, 5, -1, 0, 0, false, 0);
			}
			if (room == 0 || room == 2)
				PlaceGroup(any, lv, ReducedGroups, 2, 61, 1, 5, -1, 0, 0, true, 0);
			AddLootEntry(lv, 0, 148, 160, 35, 1);
			if (!cleared)
			{
				SetLootGroup(lv, 0, GroupIds++, -1, 10, -1);
				AddLootEntry(lv, 0, 115, 152, 45, 1);
				SetLootGroup(lv, 1, GroupIds++, -1, 12, -1);
				AddLootEntry(lv, 1, 112, 149, 45, 2);
			}
			lv[Byte33D2At] = 0x18;
			if (room == 0 || room == 2) ShapeZone7(lv, 0, 13, 18, 30, 34, 297, 0, false, 0, 0, 0, 0);
			else ShapeZone7(lv, 0, 14, 16, 31, 33, 297, 0, false, 0, 0, 0, 0);
		}

		/// <summary>
		/// Room 4 is set up the same way whether cleared or not. Loot group 0 gets an id and 24 at
		/// +14 but no entries.
		/// </summary>
		private void SetUpRoom4(byte[] lv)
		{
			SetLootGroup(lv, 0, GroupIds++);
			SetWord(lv, LootGroupAt(0) + 14, 24);
			SetLootGroup(lv, 1, GroupIds++);
			lv[LootGroupAt(1) + 10] = 0x35;
			lv[LootGroupAt(1) + 9] = 0x32;
			AddLootEntry(lv, 1, 27, 28, 35, 6);
			AddLootEntry(lv, 1, 3, 1, 40, 6);
			AddLootEntry(lv, 1, 33, 64, 35, 40);
			SetLootGroup(lv, 2, GroupIds++);
			lv[LootGroupAt(2) + 10] = 0x35;
			lv[LootGroupAt(2) + 9] = 0x32;
			AddLootEntry(lv, 2, 44, 75, 40, 6);
			AddLootEntry(lv, 2, 53, 84, 40, 6);
			SetLootGroup(lv, 3, GroupIds++);
			lv[LootGroupAt(3) + 10] = 0x35;
			lv[LootGroupAt(3) + 9] = 0x32;
			AddLootEntry(lv, 3, 80, 117, 35, 10);
			AddLootEntry(lv, 3, 82, 119, 35, 10);
			AddLootEntry(lv, 3, 75, 112, 35, 10);
			ArmPlaceholder(lv, 0, 136, 45, 1, 25);
			ArmPlaceholder(lv, 1, 132, 20, 1, 15);
			ArmPlaceholder(lv, 2, 132, 20, 1, 15);
			ArmPlaceholder(lv, 3, 139, 35, 1, 30);
			ArmPlaceholder(lv, 4, 139, 35, 1, 30);
			// With flag true, these address door objects by their byte +10 (0, 18, 1 and 19), not
			// by door table row.
			SetDoorValue(lv, 0, 20, true);
			SetDoorValue(lv, 18, 30, true);
			SetDoorValue(lv, 1, 30, true);
			SetDoorValue(lv, 19, 30, true);
			PlaceGroup(any, lv, ReducedGroups, 0, 40, 2, 6, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 1, 58, 1, 3, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 2, 58, 1, 4, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 3, 40, 2, 6, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 4, 58, 1, 4, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 5, 40, 2, 6, -1, 0, 0, false, 0);
			lv[Byte33D2At] = 0x1a;
			ShapeZone7(lv, 0, 18, 20, 18, 20, 301, 0, false, 19, 19, 0, 0);
		}

		private void SetUpRoom8(byte[] lv)
		{
			SetLootGroup(lv, 0, GroupIds++, 10, 3, -1);
			lv[LootGroupAt(0) + 10] = 0x35;
			lv[LootGroupAt(0) + 9] = 0x32;
			AddLootEntry(lv, 0, 10, 10, 45, 1);
			AddLootEntry(lv, 0, 90, 127, 35, 10);
			AddLootEntry(lv, 0, 56, 97, 45, 2);
			SetDoorValue(lv, 0, 25, true);
			// These overwrite door table row 1 directly: byte 23 becomes 0x9e (30 | 0x80) and byte
			// 9 becomes 0.
			lv[DoorTableAt + DoorTableStride + 23] = 0x9e;
			lv[DoorTableAt + DoorTableStride + 9] = 0;
			PlaceGroup(any, lv, ReducedGroups, 0, 45, 1, 7, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 1, 45, 2, 7, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 2, 47, 1, 7, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 3, 40, 2, 6, -1, 0, 0, true, 0);
			lv[Byte33D2At] = 0x1b;
			ShapeZone7(lv, 0, 32, 35, 32, 34, 304, 0, false, 34, 33, 0, 0);
			ShapeZone7(lv, 1, 13, 13, 12, 12, 363, 0, false, 13, 12, 0, 0);
			// Forces bits 8-11 of cell (13, 12) to 5 after the remap has already run.
			uint oldValue = Cell(lv, 13, 12);
			SetCell(lv, 13, 12, (oldValue & ~0x00000f00u) | 0x00000500u);
		}

		private void SetUpRoom9(byte[] lv, bool cleared)
		{
			ArmPlaceholder(lv, 0, 139, 45, 1, 35);
			ArmPlaceholder(lv, 1, 139, 45, 1, 35);
			SetDoorValue(lv, 2, 50, false);
			PlaceGroup(any, lv, ReducedGroups, 0, 40, 2, 6, -1, 0, 0, true, 0);
			if (!cleared) PlaceGroup(any, lv, ReducedGroups, 1, 59, 1, 2, -1, 0, 0, false, 0);
			ShapeZone8(lv, 0, 21, 21, 13, 13, true, 307, false);
			ShapeZone7(lv, 0, 2, 3, 27, 29, 309, 0, false, 0, 0, 0, 0);
			// Zeroing the count last leaves room 9 with no loot groups, whatever its image held.
			lv[LootGroupCountAt] = 0;
		}

		private void SetUpRoom10(byte[] lv, bool cleared)
		{
			if (!cleared)
			{
				SetLootGroup(lv, 0, GroupIds++, 17, 6, 11);
				AddLootEntry(lv, 0, 32, 33, 50, 1);
				AddLootEntry(lv, 0, 59, 100, 35, 1);
				AddLootEntry(lv, 0, 66, 107, 35, 1);
				AddLootEntry(lv, 0, 64, 105, 35, 1);
			}
			SetDoorValue(lv, 1, 49, false);
			SetDoorValue(lv, 2, 35, true);
			if (!cleared)
			{
				PlaceGroup(any, lv, ReducedGroups, 1, 61, 1, 7, -1, 0, 0, false, 0);
				PlaceGroup(any, lv, ReducedGroups, 2, 24, 2, 1, 0, 3, 6, false, 0);
				PlaceGroup(any, lv, ReducedGroups, 3, 40, 2, 1, 0, 5, 5, false, 0);
			}
			PlaceGroup(any, lv, ReducedGroups, 0, 40, 2, 6, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 4, 71, 3, 1, -1, 0, 0, true, 1);
			SetWord(lv, ExitCardsAt, 316);
			lv[Byte33D2At] = 0x1c;
			ShapeZone7(lv, 0, 3, 4, 33, 33, 315, 1, false, 4, 33, 0, 0);
			// Zone 1 in level 10 is the one case where ShapeZone7 also lowers the word at +6 by
			// 16.
			ShapeZone7(lv, 1, 9, 11, 34, 35, 316, 1, false, 12, 35, 0, 0);
		}

		private void SetUpRoom11(byte[] lv, bool cleared)
		{
			if (!cleared)
			{
				SetLootGroup(lv, 0, GroupIds++, -1, 12, -1);
				lv[LootGroupAt(0) + 10] = 0x35;
				lv[LootGroupAt(0) + 9] = 0x32;
				AddLootEntry(lv, 0, 72, 109, 35, 6);
				AddLootEntry(lv, 0, 79, 116, 35, 3);
				AddLootEntry(lv, 0, 77, 114, 35, 3);
				AddLootEntry(lv, 0, 78, 115, 35, 3);
			}
			ArmPlaceholder(lv, 0, 139, 45, 1, 25);
			ArmPlaceholder(lv, 1, 139, 45, 1, 30);
			ArmPlaceholder(lv, 2, 139, 45, 1, 35);
			SetDoorValue(lv, 1, 15, false);
			if (!cleared)
			{
				PlaceGroup(any, lv, ReducedGroups, 0, 45, 2, 8, -1, 0, 0, false, 0);
				PlaceGroup(any, lv, ReducedGroups, 1, 45, 1, 5, -1, 0, 0, false, 0);
			}
			lv[Byte33D2At] = 0x15;
			ShapeZone7(lv, 0, 23, 25, 23, 25, 314, 0, false, 24, 24, 0, 0);
		}

		private void SetUpRoom14(byte[] lv)
		{
			// The loops repeat rolls until the three items are all different.
			int item1 = RandomItem();
			int item2;
			do { item2 = RandomItem(); } while (item2 == item1);
			int item3;
			do { item3 = RandomItem(); } while (item3 == item1 || item2 == item3);
			SetLootGroup(lv, 0, GroupIds++);
			lv[LootGroupAt(0) + 8] = 0x2d;
			// 0x2d | 0x80 gives 0xad, the same value that groups 1 and 2 get.
			lv[LootGroupAt(0) + 8] |= 0x80;
			AddLootEntry(lv, 0, item1, 159, 35, 1);
			SetLootGroup(lv, 1, GroupIds++);
			lv[LootGroupAt(1) + 8] = 0xad;
			AddLootEntry(lv, 1, item2, 159, 35, 1);
			SetLootGroup(lv, 2, GroupIds++);
			lv[LootGroupAt(2) + 8] = 0xad;
			AddLootEntry(lv, 2, item3, 159, 35, 1);
			SetDoorValue(lv, 0, 30, false);
			PlaceGroup(any, lv, ReducedGroups, 0, 72, 2, 4, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 1, 73, 3, 6, -1, 0, 0, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 2, 24, 2, 1, 40, 2, 5, false, 0);
			PlaceGroup(any, lv, ReducedGroups, 3, 55, 2, 1, -1, 0, 0, true, 1);
			lv[Byte33D2At] = 0x1e;
			ShapeZone7(lv, 0, 19, 21, 12, 13, 312, 1, true, 19, 8, 0, 0);
			SetWord(lv, ExitCardsAt, 312);
		}

		private int RandomItem() => 149 + any.Roll(22);

		private static int LootGroupAt(int group) => LootGroupsAt + LootGroupStride * group;

		/// <summary>
		/// Sets the group id byte at +12. The words at +14, +16 and +18 are written only when
		/// non-negative, so the default -1 leaves the loaded values.
		/// </summary>
		private static void SetLootGroup(byte[] lv, int group, int number, int word0E = -1,
			int word10 = -1, int word12 = -1)
		{
			lv[LootGroupAt(group) + 12] = unchecked((byte)number);
			if (word0E >= 0) SetWord(lv, LootGroupAt(group) + 14, word0E);
			if (word10 >= 0) SetWord(lv, LootGroupAt(group) + 16, word10);
			if (word12 >= 0) SetWord(lv, LootGroupAt(group) + 18, word12);
		}

		/// <summary>
		/// Appends to the group's list. The count sits at +11, with at most 4 entries; 6-byte
		/// entries start at +20, so the third one is at +32. A fifth call changes nothing. The last
		/// byte is the item's weight.
		/// </summary>
		private void AddLootEntry(byte[] lv, int group, int type, int b, int c, int d)
		{
			int groupAt = LootGroupAt(group);
			byte count = lv[groupAt + 11];
			if (count >= 4) return;
			int entry = groupAt + 20 + 6 * count;
			lv[groupAt + 11]++;
			SetWord(lv, entry, type);
			lv[entry + 2] = unchecked((byte)b);
			lv[entry + 3] = unchecked((byte)c);
			lv[entry + 4] = unchecked((byte)d);
			lv[entry + 5] = unchecked((byte)any.Context.Items[type].Weight);
		}

		/// <summary>
		/// Finds the counted placeholder object whose word +10 equals k, or does nothing. Its old
		/// word +12 selects a 10-byte content record and is then replaced by value. Nonzero bytes
		/// 8-11 of placeholder record k become 6.
		/// </summary>
		private static void ArmPlaceholder(byte[] lv, int k, int type, int b, int c, int value)
		{
			sbyte count = unchecked((sbyte)lv[ObjectCountAt]);
			int index = 0;
			while (index < count)
			{
				int at = ObjectAt(index);
				if (Word(lv, at + 6) == TypePlaceholder && Word(lv, at + 10) == k) break;
				index++;
			}
			if (index >= count) return;
			int center = ObjectAt(index);
			int old = Word(lv, center + 12);
			SetWord(lv, center + 12, value);
			int record = PlaceholderRecordsAt + PlaceholderRecordStride * k;
			for (int n = 0; n < 4; n++)
				if (lv[record + 8 + n] != 0) lv[record + 8 + n] = 6;
			int content = ContentsAt + ContentsStride * old;
			// Types 132-153 become items. Content byte 2 stores type + 124 as a byte, so 136 gives
			// 4. Other types become monsters. Either way, the content's first word points back to
			// the object index.
			if (type is >= 132 and <= 153)
			{
				lv[content + 2] = unchecked((byte)(type + 124));
				lv[content + 3] = unchecked((byte)b);
				SetWord(lv, content, index);
				SetWord(lv, center + 6, TypeItem);
				SetWord(lv, center + 8, 0);
			}
			else
			{
				lv[content + 8] = unchecked((byte)type);
				lv[content + 9] = unchecked((byte)b);
				lv[content + 6] = unchecked((byte)c);
				SetWord(lv, center + 6, TypeMonster);
				SetWord(lv, center + 8, 0);
				SetWord(lv, content, index);
			}
		}

		/// <summary>
		/// With flag false, bytes 9 and 23 of door table row index are set to value | 0x80, so 20
		/// gives 0x94. With flag true, the counted type-0 object whose byte +10 equals index gets
		/// value at +12, and so does the object whose index is held in its byte +11.
		/// </summary>
		private static void SetDoorValue(byte[] lv, int index, int value, bool flag)
		{
			if (!flag)
			{
				int at = DoorTableAt + DoorTableStride * index;
				lv[at + 9] = lv[at + 23] = unchecked((byte)(value | 0x80));
				return;
			}
			sbyte count = unchecked((sbyte)lv[ObjectCountAt]);
			int found = 0;
			while (found < count)
			{
				int at = ObjectAt(found);
				if (Word(lv, at + 6) == 0 && lv[at + 10] == index) break;
				found++;
			}
			if (found >= count) return;
			int center = ObjectAt(found);
			SetWord(lv, center + 12, value);
			SetWord(lv, ObjectAt(lv[center + 11]) + 12, value);
		}

		/// <summary>
		/// Finds type-7 object k by byte +10. Columns a..b map to x at 32 units each, and rows c..d
		/// map to y at 16 each. For room 4, 18..20 and 18..20 give x 576, width 96, y 288 and
		/// height 48. The width and height bytes hold spans of up to 7 columns and 15 rows.
		/// </summary>
		private static void ShapeZone7(byte[] lv, int k, int a, int b, int c, int d, int value,
			int p16, bool flag, int p1a, int p1c, int p1e, int p20)
		{
			if (k < 0 || k >= 5) return;
			sbyte level = unchecked((sbyte)lv[LevelNumberAt]);
			int index = FindObject(lv, TypeZone7, k);
			if (index >= 55) return;
			int at = ObjectAt(index);
			SetWord(lv, at, a << 5);
			lv[at + 4] = unchecked((byte)((b - a + 1) << 5));
			SetWord(lv, at + 2, c << 4);
			lv[at + 5] = unchecked((byte)((d - c + 1) << 4));
			if (flag) lv[at + 11] |= 0x02;
			SetWord(lv, at + 12, value);
			int zoneAt = Zone7At + ZoneStride * k;
			lv[zoneAt] = unchecked((byte)p16);
			lv[zoneAt + 1] = unchecked((byte)p1a);
			lv[zoneAt + 2] = unchecked((byte)p1c);
			lv[zoneAt + 3] = unchecked((byte)p1e);
			lv[zoneAt + 4] = unchecked((byte)p20);
			// Only zone 1 in level 10 takes this adjustment.
			if (level == 10 && k == 1) SetWord(lv, zoneAt + 6, Word(lv, zoneAt + 6) - 16);
		}

		/// <summary>
		/// Uses the same geometry for type-8 zones, since -(a-b)+1 equals b-a+1. Before word +12 is
		/// overwritten, its low byte (+12), or its high byte (+13) when upper is set, is kept in
		/// byte 3 of the zone record.
		/// </summary>
		private static void ShapeZone8(byte[] lv, int k, int a, int b, int c, int d,
			bool upper, int value, bool flag)
		{
			if (k < 0 || k >= 5) return;
			int index = FindObject(lv, TypeZone8, k);
			if (index >= 55) return;
			int at = ObjectAt(index);
			SetWord(lv, at, a << 5);
			lv[at + 4] = unchecked((byte)((-(a - b) + 1) << 5));
			SetWord(lv, at + 2, c << 4);
			lv[at + 5] = unchecked((byte)((d - c + 1) << 4));
			if (flag) lv[at + 11] |= 0x01;
			byte oldDoor = upper ? lv[at + 13] : lv[at + 12];
			SetWord(lv, at + 12, value);
			int zoneAt = Zone8At + ZoneStride * k;
			lv[zoneAt] = 0;
			lv[zoneAt + 3] = oldDoor;
		}

		/// <summary>
		/// Sets word +12 of the n-th type-5 object, counting from 0 across all 55 slots. If there
		/// is no such chest, nothing changes.
		/// </summary>
		private static void SetChestValue(byte[] lv, int n, int value)
		{
			int seen = 0;
			for (int index = 0; index < 55; index++)
			{
				if (Word(lv, ObjectAt(index) + 6) == TypeChest)
				{
					if (n == seen) { SetWord(lv, ObjectAt(index) + 12, value); return; }
					seen++;
				}
			}
		}

		/// <summary>
		/// Returns the index of the first record with the given type and byte +10, or 55 when there
		/// is none, which callers test before using the index.
		/// </summary>
		private static int FindObject(byte[] lv, int type, int index)
		{
			int count = 0;
			while (count < 55)
			{
				if (Word(lv, ObjectAt(count) + 6) == type && lv[ObjectAt(count) + 10] == index) break;
				count++;
			}
			return count;
		}
	}

}
