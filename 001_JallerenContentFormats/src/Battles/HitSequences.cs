namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// <c>HITSEQ.DTA</c>'s 56 fifteen-byte records, paired with the two-byte
/// names at <c>dseg:1836</c>.
/// <para>
/// Each record is ten step bytes followed by five single-byte fields.
/// </para>
/// </summary>
public sealed class HitSequences
{
    private readonly Dictionary<string, Core.Battles.Tactics.HitRow> _rows;

    private HitSequences(Dictionary<string, Core.Battles.Tactics.HitRow> rows)
    {
        _rows = rows;
    }

    /// <summary>
    /// The code is upper-cased before lookup. Stored names are kept exactly as read from the
    /// executable.
    /// </summary>
    public Core.Battles.Tactics.HitRow? For(string code) => _rows.GetValueOrDefault(code.ToUpperInvariant());

    public static HitSequences Load(GameFiles files, Exe.JallerenExecutable exe)
    {
        var file = files.Read("HITSEQ.DTA");
        var names = exe.DataSegment(0x1836, 2 * 56).ToArray();
        var rows = new Dictionary<string, Core.Battles.Tactics.HitRow>();
        // A short file stops the loop early, and the missing records simply have no entry.
        for (var i = 0; i < 56 && 15 * i + 15 <= file.Length; i++)
        {
            var name = System.Text.Encoding.ASCII.GetString(names, 2 * i, 2);
            var record = file.AsSpan(15 * i, 15);
            // TryAdd keeps the first record when two slots share a name.
            rows.TryAdd(name, new Core.Battles.Tactics.HitRow(
                record[..10].ToArray(), record[10], record[11], record[12], record[13], record[14]));
        }
        return new HitSequences(rows);
    }
}
