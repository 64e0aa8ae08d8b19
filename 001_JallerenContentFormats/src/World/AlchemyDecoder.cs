/*
 * Reads the input fully into memory, checks the declared record count against the data length, and
 * decodes each formula record in turn. A record holds an 80-byte description that ends at the
 * first zero, two little-endian 16-bit values, and five 4-byte ingredient slots. Empty slots are
 * dropped from Ingredients but kept in RawIngredientSlots.
 */
using System.Text;

namespace Jalleren.Content.Formats.World;

/// <summary>
/// Decoder for DARKLAND.ALC: one count byte followed by 104-byte records.
/// </summary>
public sealed class AlchemyDecoder
{
    public const int FormulaRecordSize = 104;
    public const int DescriptionSize = 80;
    public const int MysticalNumberOffset = 80;
    public const int RiskFactorOffset = 82;
    public const int IngredientsOffset = 84;
    public const int IngredientSize = 4;
    public const int IngredientCount = 5;

    /// <summary>
    /// Only the internal copy is disposed here; the caller keeps ownership of the passed stream.
    /// </summary>
    public Alchemy Decode(Stream stream, string name)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return DecodeBytes(memory.ToArray(), name);
    }

    public static Alchemy DecodeBytes(byte[] data, string name)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        // At least the count byte is needed. A single byte of 0 decodes to an empty formula list.
        if (data.Length == 0) throw new InvalidDataException("DARKLAND.ALC is empty.");

        var count = data[0];
        // For example, a count of 3 needs 313 bytes. Any bytes past the declared records are
        // ignored.
        var requiredLength = 1 + (count * FormulaRecordSize);
        if (data.Length < requiredLength)
        {
            throw new InvalidDataException(
                $"DARKLAND.ALC declares {count} formula records but only contains {data.Length} bytes.");
        }

        var formulas = new AlchemyFormula[count];
        for (var i = 0; i < count; i++)
        {
            // Records start after the count byte, so record 2 begins at offset 209.
            var offset = 1 + (i * FormulaRecordSize);
            formulas[i] = DecodeFormula(data, offset, i);
        }

        return new Alchemy(name, formulas);
    }

    private static AlchemyFormula DecodeFormula(byte[] data, int offset, int index)
    {
        var description = DecodeNullTerminatedAscii(data, offset, DescriptionSize);
        var mysticalNumber = ReadUInt16(data, offset + MysticalNumberOffset);
        var riskFactor = ReadUInt16(data, offset + RiskFactorOffset);

        var ingredients = new List<AlchemyIngredient>(IngredientCount);
        // All five slots are kept here, including empty ones, and they replace the padded default
        // that RawIngredientSlots would otherwise compute from the filtered list.
        var rawSlots = new AlchemyIngredient[IngredientCount];
        for (var n = 0; n < IngredientCount; n++)
        {
            var recordOffset = offset + IngredientsOffset + (n * IngredientSize);
            // Each slot holds the quantity at +0 and the item code at +2. Slot 3 starts at offset
            // + 96.
            var quantity = ReadUInt16(data, recordOffset + 0);
            var itemCode = ReadUInt16(data, recordOffset + 2);
            var ingredient = new AlchemyIngredient(quantity, itemCode);
            rawSlots[n] = ingredient;

            // Keep populated slots in order; drop slots where both quantity
            // and item code are zero.
            if (quantity != 0 || itemCode != 0)
            {
                ingredients.Add(ingredient);
            }
        }

        return new AlchemyFormula(index, description, mysticalNumber, riskFactor, ingredients)
        {
            RawIngredientSlots = rawSlots
        };
    }

    private static string DecodeNullTerminatedAscii(byte[] data, int offset, int size)
    {
        // A description field with no zero byte yields all 80 characters.
        var end = 0;
        while (end < size && data[offset + end] != 0)
        {
            end++;
        }

        return Encoding.ASCII.GetString(data, offset, end);
    }

    private static int ReadUInt16(byte[] data, int offset)
    {
        // Little-endian: bytes 0x34, 0x12 give 0x1234 (4660). The result is always in the range 0
        // to 65535.
        return data[offset] | (data[offset + 1] << 8);
    }
}
