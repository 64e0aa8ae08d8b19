/*
 * Fixed sizes for a saints file: a count byte at offset 0, then description records.
 */
namespace Jalleren.Content.Formats.World;

public static class SaintsLayout
{
    public const int CountOffset = 0;
    public const int StockSaintCount = 136;
    public const int HeaderSize = 1;
    public const int DescriptionRecordSize = 360;
    /// <summary>
    /// Stock size is 1 + 136 × 360 = 48,961 bytes.
    /// </summary>
    public const int StockFileSize = HeaderSize + StockSaintCount * DescriptionRecordSize;
}
