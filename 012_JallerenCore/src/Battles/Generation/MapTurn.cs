using System;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// 1C21:04F0 .. 1C21:0A22 — the eight rotations.
/// </summary>
public static class MapTurn
{
    private const int Span = 320;

    /// <summary>
    /// Applies the eight-way turn to one loaded field: the 40x40 cell tables
    /// with their wall nibbles (turnmap 504F/4CD9/9D72), then every
    /// point and box record — sight-block boxes, monster boxes, info areas,
    /// exit-guard boxes with their block cells, teleporter and program areas —
    /// the per-kind object extras, and the outside door tables.
    /// </summary>
    public static void Apply(BattlefieldLevel level, int r, bool turnExitTargets)
    {
        // Folds any r, negative too, into 0..7. For example, r = -1 gives 7, which is three
        // quarter turns and then a mirror.
        r = ((r % 8) + 8) % 8;
        int q = r & 3;
        bool mirror = r >= 4;
        byte[] image = level.Image;
        level.PartyFacing = TurnFacing(level.PartyFacing, r);
        TurnCells(level, q, mirror);

        TurnPointAt(image, 8012, 8014, q, mirror);
        for (int i = 0; i < image[8018]; i++)
            TurnDoor(image, 8020 + 14 * i, q, mirror);
        for (int i = 0; i < image[8580]; i++)
            TurnBox(image, 8582 + 14 * i, q, mirror, false);

        TurnPartLists(image, q, mirror);

        for (int i = 0; i < image[12214]; i++)
        {
            int e = 12216 + 14 * i;
            TurnBox(image, e, q, mirror, false);
            // Without the flag only the exit box turns, and its target point and facing stay as
            // stored.
            if (turnExitTargets)
            {
                TurnPointAt(image, e + 8, e + 10, q, mirror);
                image[e + 12] = (byte)TurnFacing(image[e + 12], r);
            }
        }

        for (int i = 0; i < image[12300]; i++)
        {
            int s = 12302 + 44 * i;
            TurnBox(image, s, q, mirror, false);
            // The block cell is a 0..39 cell pair rather than a scaled point, so it turns like a
            // cell.
            TurnCellPair(image, s + 6, s + 7, q, mirror);
        }

        TurnObjectExtras(image, r, q, mirror);

        for (int i = 0; i < image[13094]; i++)
            TurnBox(image, 13096 + 10 * i, q, mirror, true);

        TurnDoorTables(image, r, q, mirror);
    }

    // 1C21:0E84; outside facings have eight directions (MOD 8), a rotation moves them two steps.
    public static int TurnFacing(int facing, int r)
    {
        // Each quarter turn adds two steps, and a mirror then reflects the result while keeping 0
        // fixed. For example, facing 1 with r=5 gives t=3, then 5.
        int t = (facing + 2 * (r & 3)) & 7;
        return r < 4 ? t : (8 - t) % 8;
    }

    /// <summary>1C21:04F0 — rotate 1..3, then mirror; wall nibbles through
    /// 1C21:051E.</summary>
    private static void TurnCells(BattlefieldLevel level, int q, bool mirror)
    {
        if (q != 0)
        {
            // Cells are written in place, so they must be read from a copy. Reading from level
            // would pick up cells that have already moved.
            BattlefieldLevel src = level.Clone();
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 40; y++)
                {
                    (int sx, int sy) = q switch
                    {
                        1 => (39 - y, x),            // 504F
                        2 => (39 - x, 39 - y),       // 4CD9
                        _ => (y, 39 - x),            // 9D72
                    };
                    // With q=1, cell (x, y) goes to (39-y, x), so (0, 0) lands on (39, 0).
                    level[sx, sy] = new BattlefieldCell(TurnWalls(src[x, y].Bits, q));
                    level.SetFloorByte(sx, sy, src.FloorByte(x, y));
                }
        }

        if (mirror)
        {
            BattlefieldLevel src = level.Clone();
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 40; y++)
                {
                    // The mirror runs on the rotated result and flips x only.
                    level[39 - x, y] = new BattlefieldCell(MirrorWalls(src[x, y].Bits));
                    level.SetFloorByte(39 - x, y, src.FloorByte(x, y));
                }
        }
    }

    /// <summary>1C21:051E. The four low wall nibbles travel with their sides;
    /// the high nibbles stay.</summary>
    private static uint TurnWalls(uint cell, int q)
    {
        uint nn = cell & 0xF, ww = (cell >> 8) & 0xF,
             on = (cell >> 16) & 0xF, wo = (cell >> 24) & 0xF;
        (uint nn2, uint ww2, uint on2, uint wo2) = q switch
        {
            1 => (on, wo, ww, nn),
            2 => (ww, nn, wo, on),
            _ => (wo, on, nn, ww),
        };
        // Only the low nibble of each byte is cycled, and the high nibbles stay with the cell.
        return (cell & 0xF0F0F0F0u) | nn2 | (ww2 << 8) | (on2 << 16) | (wo2 << 24);
    }

    /// <summary>1C21:07C3 — swap the low nibbles of the first two bytes.</summary>
    private static uint MirrorWalls(uint cell)
    {
        uint nn = cell & 0xF, ww = (cell >> 8) & 0xF;
        return (cell & 0xFFFFF0F0u) | ww | (nn << 8);
    }

    /// <summary>1C21:0A4A — 1C21:0AED; x is stored as p/4, y as p/2.</summary>
    private static void TurnPointAt(byte[] image, int xAt, int yAt, int q, bool mirror)
    {
        // Turned positions are measured back from Span. With q=2, a stored x of 40 (p 10) becomes
        // (320-10)<<2 = 1240.
        int px = Word(image, xAt) / 4, py = Word(image, yAt) / 2;
        switch (q)
        {
            case 1: PutWord(image, xAt, (Span - py) << 2); PutWord(image, yAt, px << 1); break;
            case 2: PutWord(image, xAt, (Span - px) << 2); PutWord(image, yAt, (Span - py) << 1); break;
            case 3: PutWord(image, xAt, py << 2); PutWord(image, yAt, (Span - px) << 1); break;
        }
        // This reads back the already rotated x, so the mirror follows the rotation.
        if (mirror)
            PutWord(image, xAt, (Span - Word(image, xAt) / 4) << 2);
    }

    /// <summary>1C21:0B7D — the box made of a point and its sizes: rotations
    /// one and three swap width and height; rotation two keeps the sizes and
    /// re-derives the position.</summary>
    private static void TurnBox(byte[] image, int at, int q, bool mirror, bool wordSizes)
    {
        void PutSizes(int width, int height)
        {
            if (wordSizes) { PutWord(image, at + 4, width); PutWord(image, at + 6, height); }
            else { image[at + 4] = (byte)width; image[at + 5] = (byte)height; }
        }

        // A turned box keeps its area by measuring from its far edge. With q=2, a=10 and wd=20
        // give 320-20-10 = 290.
        int a = Word(image, at) / 4, b = Word(image, at + 2) / 2;
        int wd = wordSizes ? Word(image, at + 4) / 4 : image[at + 4] >> 2;
        int ht = wordSizes ? Word(image, at + 6) / 2 : image[at + 5] >> 1;

        switch (q)
        {
            case 1: PutWord(image, at, (Span - ht - b) << 2); PutWord(image, at + 2, a << 1); PutSizes(ht << 2, wd << 1); break;
            case 2: PutWord(image, at, (Span - wd - a) << 2); PutWord(image, at + 2, (Span - ht - b) << 1); break;
            case 3: PutWord(image, at, b << 2); PutWord(image, at + 2, (Span - wd - a) << 1); PutSizes(ht << 2, wd << 1); break;
        }

        if (mirror)
        {
            // Width is read again because a quarter turn may have swapped it with height.
            int wd2 = wordSizes ? Word(image, at + 4) / 4 : image[at + 4] >> 2;
            PutWord(image, at, (Span - wd2 - Word(image, at) / 4) << 2);
        }
    }

    /// <summary>1C21:09CC/0AAE — the pair of one-byte cell coordinates.</summary>
    private static void TurnCellPair(byte[] image, int xAt, int yAt, int q, bool mirror)
    {
        byte x = image[xAt], y = image[yAt];
        (x, y) = q switch { 1 => ((byte)(39 - y), x), 2 => ((byte)(39 - x), (byte)(39 - y)), 3 => (y, (byte)(39 - x)), _ => (x, y) };
        if (mirror) x = (byte)(39 - x);
        image[xAt] = x; image[yAt] = y;
    }

    private static void TurnDoor(byte[] image, int at, int q, bool mirror)
    {
        // 1C21:0A22: a negative position is made positive for the turn and
        // negated again afterwards.
        if (q == 0 && !mirror) return;
        // A negative x is kept as a mark. Turning its magnitude and then negating again preserves
        // the mark.
        bool markedTurned = Word(image, at) < 0;
        if (markedTurned) PutWord(image, at, -Word(image, at));
        TurnBox(image, at, q, mirror, false);
        if (markedTurned) PutWord(image, at, -Word(image, at));

        TurnFlaggedPair(image, at + 8, q, mirror);
        TurnFlaggedPair(image, at + 10, q, mirror);
    }

    private static void TurnFlaggedPair(byte[] image, int at, int q, bool mirror)
    {
        // A zero first byte marks an empty pair, which is left unchanged.
        if (image[at] == 0) return;
        int x = image[at], y = image[at + 1];
        int flagA = (x >> 7) & 1, flagB = (x >> 6) & 1, flagC = (y >> 7) & 1, flagD = (y >> 6) & 1;
        // The top two bits of each byte are flags. They are stripped so that only the 0..39
        // coordinate turns.
        image[at] = (byte)(x & 0x3F); image[at + 1] = (byte)(y & 0x3F);
        // The mirror is done here rather than in TurnCellPair because it must also swap the bit-6
        // flags.
        TurnCellPair(image, at, at + 1, q, false);
        x = image[at]; y = image[at + 1];
        // 1C21:0AAE: the flags rotate with the axes; the mirror swaps the two
        // bit-6 flags.
        (flagA, flagB, flagC, flagD) = q switch
        {
            1 => (flagD, flagA, flagB, flagC),
            2 => (flagC, flagD, flagA, flagB),
            3 => (flagB, flagC, flagD, flagA),
            _ => (flagA, flagB, flagC, flagD),
        };
        if (mirror) { x = (byte)(39 - x); (flagB, flagD) = (flagD, flagB); }
        image[at] = (byte)((x & 0x3F) | (flagA << 7) | (flagB << 6));
        image[at + 1] = (byte)((y & 0x3F) | (flagC << 7) | (flagD << 6));
    }

    /// <summary>1C21:0D40 — each list entry holds x in its high byte and y in
    /// its low byte; a list ends at -1.</summary>
    private static void TurnPartLists(byte[] image, int q, bool mirror)
    {
        if (q == 0 && !mirror) return;
        // image[9352] holds the number of lists.
        for (int k = 0; k < image[09352]; k++)
        {
            // Offset words sit at 9354 + 2k, are forced even (7 becomes 6) and count from 9414. A
            // list stops at -1 or at the end of the image.
            for (int at = 9414 + Word(image, 9354 + 2 * k) / 2 * 2;
                at + 1 < image.Length && Word(image, at) != -1; at += 2)
            {
                ushort raw = (ushort)Word(image, at);
                int x = raw >> 8, y = raw & 0xFF;
                // 0x27 is 39, so q=2 gives ((39-x)<<8)+(39-y) and q=3 gives (y<<8)+(39-x).
                int v = q switch
                {
                    1 => ((39 - y) << 8) + x,         // 0CAC
                    2 => 0x2727 - (x << 8) - y,
                    3 => ((y << 8) - x) + 39,
                    _ => raw,
                };
                if (mirror)
                    v = ((39 - ((v >> 8) & 0xFF)) << 8) | (v & 0xFF); // 0C8F
                PutWord(image, at, v);
            }
        }
    }

    /// <summary>1C21:0B0E — the kind-specific extras of openings and info
    /// areas.</summary>
    private static void TurnObjectExtras(byte[] image, int r, int q, bool mirror)
    {
        for (int i = 0; i < image[8580]; i++)
        {
            int e = 8582 + 14 * i;
            short j = Word(image, e + 10), kind = Word(image, e + 6);
            if (kind == 1) // opening
            {
                int a = 12854 + 12 * j;
                // A negative or too large index skips the entry.
                if (a < 0 || a + 12 > image.Length) continue;
                for (int k = 0; k < 4; k++)
                    if (image[a + k] != 0 && (q != 0 || mirror))
                        TurnCellPair(image, a + k, a + 4 + k, q, mirror);
            }
            else if (kind == 4) // info area
            {
                int a = 12654 + 10 * j;
                if (a < 0 || a + 10 > image.Length) continue;
                image[a + 7] = (byte)TurnFacing(image[a + 7], r);
                TurnPointAt(image, a + 2, a + 4, q, mirror);
            }
        }
    }

    /// <summary>1C21:0B0E/0D3B — five teleporters (port +6/+8, both picture
    /// cells, facing +5) and five programs (port +4, marker cell +1/+2,
    /// facing +8).</summary>
    private static void TurnDoorTables(byte[] image, int r, int q, bool mirror)
    {
        // All five teleporter and five program entries are always processed, since no count is
        // read.
        for (int i = 0; i < 5; i++)
        {
            int a = 13136 + 10 * i;
            image[a + 5] = (byte)TurnFacing(image[a + 5], r);
            TurnPointAt(image, a + 6, a + 8, q, mirror);
            TurnTableCell(image, a + 1, a + 2, q, mirror);
            TurnTableCell(image, a + 3, a + 4, q, mirror);

            int p = 13186 + 10 * i;
            image[p + 8] = (byte)TurnFacing(image[p + 8], r);
            TurnPointAt(image, p + 4, p + 6, q, mirror);
            TurnTableCell(image, p + 1, p + 2, q, mirror);
        }
    }

    private static void TurnTableCell(byte[] image, int xAt, int yAt, int q, bool mirror)
    {
        // A zero first byte marks an unused cell.
        if (image[xAt] == 0) return;
        TurnCellPair(image, xAt, yAt, q, false);
        if (mirror) image[xAt] = (byte)(39 - image[xAt]); // 0C0F
    }

    private static short Word(byte[] image, int at)
        => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(image.AsSpan(at));
    /// <summary>
    /// The value is cut to its low 16 bits.
    /// </summary>
    private static void PutWord(byte[] image, int at, int value)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(image.AsSpan(at), (short)value);
}
