namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// Jalleren' fixed enemy recolour table. Each 53-byte scheme is a starting
/// byte, sixteen three-channel colours and four cycle bytes.
/// </summary>
public sealed class EnemyPalettes
{
    private readonly byte[] _data;

    private EnemyPalettes(byte[] data)
    {
        _data = data;
    }

    public static EnemyPalettes Load(GameFiles files) => new(files.Read("ENEMYPAL.DAT"));

    /// <summary>
    /// Trailing bytes that do not fill a whole 53-byte scheme are ignored.
    /// </summary>
    public int Count => _data.Length / 53;

    /// <summary>
    /// The colour index the scheme's colours begin at: its starting byte
    /// divided by three.
    /// </summary>
    public int FirstColor(int scheme) => _data[53 * scheme] / 3;

    /// <summary>
    /// Forty-eight bytes are sixteen colours of three channels. The cycle bytes follow at 49 to 52.
    /// The scheme index is not range-checked.
    /// </summary>
    public ReadOnlySpan<byte> Colors(int scheme) => _data.AsSpan(53 * scheme + 1, 48);

    public (int FirstStart, int FirstCount, int RepeatStart, int RepeatCount) Cycle(int scheme) =>
        (_data[53 * scheme + 49], _data[53 * scheme + 50],
            _data[53 * scheme + 51], _data[53 * scheme + 52]);
}
