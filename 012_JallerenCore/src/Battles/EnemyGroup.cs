/*
 * Holds one enemy group as a 30-byte little-endian record. FromRecord unpacks the fields from a
 * span, and ToRecord packs them back at the same offsets. Clone makes a copy with its own Kinds
 * and Counts arrays. The three Kinds entries pair with the three Counts entries by index. The
 * Reinforcement fields hold a second position and settings kept in the same record.
 */
using System;

namespace Jalleren.Core.Battles
{
    /// <summary>One of a map's enemy groups: where it lurks, what is in it, what it leaves.</summary>
    public sealed class EnemyGroup
    {
        /// <summary>
        /// Defaults of -1 here and in Kinds, ReinforcementKind and ReinforcementFacing become byte
        /// 0xFF when ToRecord writes them.
        /// </summary>
        public sbyte Room { get; set; } = -1;
        /// <summary>
        /// Kinds and Counts are get-only, so FromRecord and Clone fill these existing three-element
        /// arrays through indexer initializers rather than replacing them.
        /// </summary>
        public sbyte[] Kinds { get; } = { -1, -1, -1 };
        public sbyte[] Counts { get; } = new sbyte[3];
        public short X { get; set; }
        public short Y { get; set; }
        public short Spread { get; set; }
        public sbyte HasReinforcements { get; set; }
        public sbyte ReinforcementKind { get; set; } = -1;
        public short Florins { get; set; }
        public short Groschen { get; set; }
        public short Pfennigs { get; set; }
        public sbyte Byte15 { get; set; }

        public short ReinforcementX { get; set; }
        public short ReinforcementY { get; set; }
        public sbyte ReinforcementBatch { get; set; }
        public sbyte ReinforcementPool { get; set; }

        public sbyte ReinforcementFacing { get; set; } = -1;
        public sbyte Byte1D { get; set; }

        /// <summary>
        /// Reads a little-endian 16-bit value: bytes 0xFE, 0xFF give 0xFFFE, which the cast turns
        /// into -2.
        /// </summary>
        internal static short ShortAt(ReadOnlySpan<byte> r, int at)
        {
            return (short)(r[at] | r[at + 1] << 8);
        }

        /// <summary>
        /// Needs at least 30 bytes, since a shorter span makes the indexing throw; bytes past
        /// offset 29 are ignored. Single bytes are reinterpreted as signed, so 0xFF reads back as
        /// -1.
        /// </summary>
        public static EnemyGroup FromRecord(ReadOnlySpan<byte> r) => new()
        {
            X = ShortAt(r, 0),
            Y = ShortAt(r, 2),
            Spread = ShortAt(r, 4),
            Room = (sbyte)r[6],
            HasReinforcements = (sbyte)r[7],
            Kinds = { [0] = (sbyte)r[8], [1] = (sbyte)r[9], [2] = (sbyte)r[10] },
            Counts = { [0] = (sbyte)r[11], [1] = (sbyte)r[12], [2] = (sbyte)r[13] },
            Florins = ShortAt(r, 14), Groschen = ShortAt(r, 16), Pfennigs = ShortAt(r, 18),
            ReinforcementKind = (sbyte)r[20],
            Byte15 = (sbyte)r[21],
            ReinforcementX = ShortAt(r, 22), ReinforcementY = ShortAt(r, 24),
            ReinforcementBatch = (sbyte)r[26], ReinforcementPool = (sbyte)r[27],
            ReinforcementFacing = (sbyte)r[28], Byte1D = (sbyte)r[29]
        };

        /// <summary>The inverse of <see cref="FromRecord"/>.</summary>
        public byte[] ToRecord()
        {
            var r = new byte[30];
            // Writes the low 16 bits of v, low byte first, matching ShortAt, so a value of -2
            // becomes 0xFE, 0xFF.
            void Word(int at, int v) { r[at] = (byte)v; r[at + 1] = (byte)(v >> 8); }
            Word(0, X); Word(2, Y); Word(4, Spread);
            r[6] = (byte)Room; r[7] = (byte)HasReinforcements;
            r[8] = (byte)Kinds[0]; r[9] = (byte)Kinds[1]; r[10] = (byte)Kinds[2];
            r[11] = (byte)Counts[0]; r[12] = (byte)Counts[1]; r[13] = (byte)Counts[2];
            Word(14, Florins); Word(16, Groschen); Word(18, Pfennigs);
            r[20] = (byte)ReinforcementKind; r[21] = (byte)Byte15;
            Word(22, ReinforcementX); Word(24, ReinforcementY);
            r[26] = (byte)ReinforcementBatch; r[27] = (byte)ReinforcementPool;
            r[28] = (byte)ReinforcementFacing; r[29] = (byte)Byte1D;
            return r;
        }

        /// <summary>
        /// Copies every field, and copies the two arrays element by element so the clone and the
        /// original share no array.
        /// </summary>
        public EnemyGroup Clone() => new()
        {
            X = X, Y = Y, Spread = Spread, Room = Room, HasReinforcements = HasReinforcements,
            Florins = Florins, Groschen = Groschen, Pfennigs = Pfennigs,
            ReinforcementKind = ReinforcementKind, Byte15 = Byte15, ReinforcementX = ReinforcementX,
            ReinforcementY = ReinforcementY,
            ReinforcementBatch = ReinforcementBatch, ReinforcementPool = ReinforcementPool,
            ReinforcementFacing = ReinforcementFacing, Byte1D = Byte1D, Kinds = { [0] = Kinds[0], [1] = Kinds[1], [2] = Kinds[2] }, Counts = { [0] = Counts[0], [1] = Counts[1], [2] = Counts[2] }
        };
    }
}
