/*
 * Holds exactly 256 RGB colors in a private array filled once by the constructor, which copies any
 * supplied sequence and rejects one whose length is not 256. Callers read colors by index or
 * through a read-only span, and the array is never written after construction. Two shared
 * instances are built during static initialization through the same constructor: an all-black
 * palette made by repeating one color, and a default palette whose colors come from a fixed
 * iterator table. Because both pass the length check, a table with the wrong entry count makes
 * static initialization fail rather than yield a short palette.
 */
namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Represents a 256-color VGA palette.
/// </summary>
/// <param name="entries">
/// Exactly 256 RGB entries. Index 0 is normally transparent in Jalleren actor
/// sprites, although callers must still decide whether a frame uses transparency.
/// </param>
public sealed class Palette256
{
    /// <summary>
    /// Number of colors in a VGA palette.
    /// </summary>
    public const int ColorCount = 256;

    /// <summary>
    /// This is the only state of an instance. It is assigned only in the constructor, so every
    /// constructed palette holds 256 entries, and the indexer and Entries both read this one array.
    /// </summary>
    private readonly Rgb24[] _entries;

    /// <summary>
    /// Accepts any sequence, lazy or already materialized, which is why the count can only be
    /// checked after copying rather than up front.
    /// </summary>
    public Palette256(IEnumerable<Rgb24> entries)
    {
        // Checked before ToArray so the exception names this constructor's parameter.
        if (entries is null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        // Enumerates the sequence exactly once and stores a new array. A caller who later changes
        // its own array does not change this palette, and a lazy iterator such as the default
        // table runs only here.
        _entries = entries.ToArray();

        // Checked after copying, so the whole sequence is enumerated even when it is too long. For
        // example, a 300-entry sequence is read in full, then rejected, and no instance is
        // created.
        if (_entries.Length != ColorCount)
        {
            // The message interpolates ColorCount, so it always states the same count the check
            // enforces.
            throw new ArgumentException(
                $"A VGA palette must contain exactly {ColorCount} entries.",
                nameof(entries));
        }
    }

    /// <summary>
    /// Gets one indexed RGB palette entry.
    /// </summary>
    public Rgb24 this[int index] => _entries[index];

    /// <summary>
    /// Gets the palette entries as a read-only span.
    /// </summary>
    public ReadOnlySpan<Rgb24> Entries => _entries;

    /// <summary>
    /// Gets an all-black 256-entry palette.
    ///
    /// This is useful for tests and diagnostics.
    /// </summary>
    public static Palette256 Black { get; } =
        new(Enumerable.Repeat(Rgb24.Black, ColorCount));

    /// <summary>
    /// Gets a standard 256-color VGA default palette.
    /// </summary>
    public static Palette256 DefaultVga { get; } =
        new(BuildDefaultVgaEntries());

    /// <summary>
    /// Iterator consumed by the constructor's ToArray when DefaultVga is initialized, and the
    /// position of each yield is its palette index. Fifteen full groups of 16 from 0x00 through
    /// 0xE0 give 240 entries, the 0xF0 group adds 8 for 248, and the closing loop adds 8 more for
    /// 256, matching ColorCount. Adding or removing any line breaks that count, so the constructor
    /// throws during static initialization, which surfaces as a TypeInitializationException on
    /// first use of Palette256.
    /// </summary>
    private static IEnumerable<Rgb24> BuildDefaultVgaEntries()
    {
        // 0x00
        yield return new(0, 0, 0);
        // The int literals convert to the byte components of Rgb24 only because they are constants
        // within 0 to 255. A component of 256 or more would fail to compile rather than wrap.
        yield return new(0, 0, 170);
        yield return new(0, 170, 0);
        yield return new(0, 170, 170);
        yield return new(170, 0, 0);
        yield return new(170, 0, 170);
        yield return new(170, 85, 0);
        yield return new(170, 170, 170);
        yield return new(85, 85, 85);
        yield return new(85, 85, 255);
        yield return new(85, 255, 85);
        yield return new(85, 255, 255);
        yield return new(255, 85, 85);
        yield return new(255, 85, 255);
        yield return new(255, 255, 85);
        yield return new(255, 255, 255);

        // 0x10
        yield return new(0, 0, 0);
        yield return new(20, 20, 20);
        yield return new(32, 32, 32);
        yield return new(44, 44, 44);
        yield return new(56, 56, 56);
        yield return new(68, 68, 68);
        yield return new(80, 80, 80);
        yield return new(96, 96, 96);
        yield return new(112, 112, 112);
        yield return new(128, 128, 128);
        yield return new(144, 144, 144);
        yield return new(160, 160, 160);
        yield return new(180, 180, 180);
        yield return new(200, 200, 200);
        yield return new(224, 224, 224);
        yield return new(252, 252, 252);

        // 0x20
        yield return new(0, 0, 252);
        yield return new(64, 0, 252);
        yield return new(124, 0, 252);
        yield return new(188, 0, 252);
        yield return new(252, 0, 252);
        yield return new(252, 0, 188);
        yield return new(252, 0, 124);
        yield return new(252, 0, 64);
        yield return new(252, 0, 0);
        yield return new(252, 64, 0);
        yield return new(252, 124, 0);
        yield return new(252, 188, 0);
        yield return new(252, 252, 0);
        yield return new(188, 252, 0);
        yield return new(124, 252, 0);
        yield return new(64, 252, 0);

        // 0x30
        yield return new(0, 252, 0);
        yield return new(0, 252, 64);
        yield return new(0, 252, 124);
        yield return new(0, 252, 188);
        yield return new(0, 252, 252);
        yield return new(0, 188, 252);
        yield return new(0, 124, 252);
        yield return new(0, 64, 252);
        yield return new(124, 124, 252);
        yield return new(156, 124, 252);
        yield return new(188, 124, 252);
        yield return new(220, 124, 252);
        yield return new(252, 124, 252);
        yield return new(252, 124, 220);
        yield return new(252, 124, 188);
        yield return new(252, 124, 156);

        // 0x40
        yield return new(252, 124, 124);
        yield return new(252, 156, 124);
        yield return new(252, 188, 124);
        yield return new(252, 220, 124);
        yield return new(252, 252, 124);
        yield return new(220, 252, 124);
        yield return new(188, 252, 124);
        yield return new(156, 252, 124);
        yield return new(124, 252, 124);
        yield return new(124, 252, 156);
        yield return new(124, 252, 188);
        yield return new(124, 252, 220);
        yield return new(124, 252, 252);
        yield return new(124, 220, 252);
        yield return new(124, 188, 252);
        yield return new(124, 156, 252);

        // 0x50
        yield return new(180, 180, 252);
        yield return new(196, 180, 252);
        yield return new(216, 180, 252);
        yield return new(232, 180, 252);
        yield return new(252, 180, 252);
        yield return new(252, 180, 232);
        yield return new(252, 180, 216);
        yield return new(252, 180, 196);
        yield return new(252, 180, 180);
        yield return new(252, 196, 180);
        yield return new(252, 216, 180);
        yield return new(252, 232, 180);
        yield return new(252, 252, 180);
        yield return new(232, 252, 180);
        yield return new(216, 252, 180);
        yield return new(196, 252, 180);

        // 0x60
        yield return new(180, 252, 180);
        yield return new(180, 252, 196);
        yield return new(180, 252, 216);
        yield return new(180, 252, 232);
        yield return new(180, 252, 252);
        yield return new(180, 232, 252);
        yield return new(180, 216, 252);
        yield return new(180, 196, 252);
        // The marker above labels index 0x60, so counting eight entries on places this one at
        // index 0x68. The markers label every sixteenth index only.
        yield return new(0, 0, 112);
        yield return new(28, 0, 112);
        yield return new(56, 0, 112);
        yield return new(84, 0, 112);
        yield return new(112, 0, 112);
        yield return new(112, 0, 84);
        yield return new(112, 0, 56);
        yield return new(112, 0, 28);

        // 0x70
        yield return new(112, 0, 0);
        yield return new(112, 28, 0);
        yield return new(112, 56, 0);
        yield return new(112, 84, 0);
        yield return new(112, 112, 0);
        yield return new(84, 112, 0);
        yield return new(56, 112, 0);
        yield return new(28, 112, 0);
        yield return new(0, 112, 0);
        yield return new(0, 112, 28);
        yield return new(0, 112, 56);
        yield return new(0, 112, 84);
        yield return new(0, 112, 112);
        yield return new(0, 84, 112);
        yield return new(0, 56, 112);
        yield return new(0, 28, 112);

        // 0x80
        yield return new(56, 56, 112);
        yield return new(68, 56, 112);
        yield return new(84, 56, 112);
        yield return new(96, 56, 112);
        yield return new(112, 56, 112);
        yield return new(112, 56, 96);
        yield return new(112, 56, 84);
        yield return new(112, 56, 68);
        yield return new(112, 56, 56);
        yield return new(112, 68, 56);
        yield return new(112, 84, 56);
        yield return new(112, 96, 56);
        yield return new(112, 112, 56);
        yield return new(96, 112, 56);
        yield return new(84, 112, 56);
        yield return new(68, 112, 56);

        // 0x90
        yield return new(56, 112, 56);
        yield return new(56, 112, 68);
        yield return new(56, 112, 84);
        yield return new(56, 112, 96);
        yield return new(56, 112, 112);
        yield return new(56, 96, 112);
        yield return new(56, 84, 112);
        yield return new(56, 68, 112);
        // Counting from the 0x90 marker puts this entry at index 0x98.
        yield return new(80, 80, 112);
        yield return new(88, 80, 112);
        yield return new(96, 80, 112);
        yield return new(104, 80, 112);
        yield return new(112, 80, 112);
        yield return new(112, 80, 104);
        yield return new(112, 80, 96);
        yield return new(112, 80, 88);

        // 0xA0
        yield return new(112, 80, 80);
        yield return new(112, 88, 80);
        yield return new(112, 96, 80);
        yield return new(112, 104, 80);
        yield return new(112, 112, 80);
        yield return new(104, 112, 80);
        yield return new(96, 112, 80);
        yield return new(88, 112, 80);
        yield return new(80, 112, 80);
        yield return new(80, 112, 88);
        yield return new(80, 112, 96);
        yield return new(80, 112, 104);
        yield return new(80, 112, 112);
        yield return new(80, 104, 112);
        yield return new(80, 96, 112);
        yield return new(80, 88, 112);

        // 0xB0
        yield return new(0, 0, 64);
        yield return new(16, 0, 64);
        yield return new(32, 0, 64);
        yield return new(48, 0, 64);
        yield return new(64, 0, 64);
        yield return new(64, 0, 48);
        yield return new(64, 0, 32);
        yield return new(64, 0, 16);
        yield return new(64, 0, 0);
        yield return new(64, 16, 0);
        yield return new(64, 32, 0);
        yield return new(64, 48, 0);
        yield return new(64, 64, 0);
        yield return new(48, 64, 0);
        yield return new(32, 64, 0);
        yield return new(16, 64, 0);

        // 0xC0
        yield return new(0, 64, 0);
        yield return new(0, 64, 16);
        yield return new(0, 64, 32);
        yield return new(0, 64, 48);
        yield return new(0, 64, 64);
        yield return new(0, 48, 64);
        yield return new(0, 32, 64);
        yield return new(0, 16, 64);
        yield return new(32, 32, 64);
        yield return new(40, 32, 64);
        yield return new(48, 32, 64);
        yield return new(56, 32, 64);
        yield return new(64, 32, 64);
        yield return new(64, 32, 56);
        yield return new(64, 32, 48);
        yield return new(64, 32, 40);

        // 0xD0
        yield return new(64, 32, 32);
        yield return new(64, 40, 32);
        yield return new(64, 48, 32);
        yield return new(64, 56, 32);
        yield return new(64, 64, 32);
        yield return new(56, 64, 32);
        yield return new(48, 64, 32);
        yield return new(40, 64, 32);
        yield return new(32, 64, 32);
        yield return new(32, 64, 40);
        yield return new(32, 64, 48);
        yield return new(32, 64, 56);
        yield return new(32, 64, 64);
        yield return new(32, 56, 64);
        yield return new(32, 48, 64);
        yield return new(32, 40, 64);

        // 0xE0
        yield return new(44, 44, 64);
        yield return new(48, 44, 64);
        yield return new(52, 44, 64);
        yield return new(60, 44, 64);
        yield return new(64, 44, 64);
        yield return new(64, 44, 60);
        yield return new(64, 44, 52);
        yield return new(64, 44, 48);
        yield return new(64, 44, 44);
        yield return new(64, 48, 44);
        yield return new(64, 52, 44);
        yield return new(64, 60, 44);
        yield return new(64, 64, 44);
        yield return new(60, 64, 44);
        yield return new(52, 64, 44);
        yield return new(48, 64, 44);

        // 0xF0
        yield return new(44, 64, 44);
        // The 0xF0 group stops after eight entries, at index 0xF7, leaving indices 0xF8 through
        // 0xFF to the loop below.
        yield return new(44, 64, 48);
        yield return new(44, 64, 52);
        yield return new(44, 64, 60);
        yield return new(44, 64, 64);
        yield return new(44, 60, 64);
        yield return new(44, 52, 64);
        yield return new(44, 48, 64);

        // Remaining entries are black.
        for (var index = 0xF8; index <= 0xFF; index++)
        {
            // The loop variable only counts iterations: 0xF8 to 0xFF inclusive is 8 passes, each
            // yielding the same black entry. Its bounds must stay in step with the table above to
            // keep the total at 256.
            yield return new(0, 0, 0);
        }
    }
}
