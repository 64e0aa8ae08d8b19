using System.Text;
using Jalleren.Content;
using Jalleren.Content.Formats.Characters;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

/// <summary>
/// A game folder with the few files the screens under test read, in the formats 001 decodes:
/// fonts, the common sprites, small pictures, the start-up files, and a world of 90 cities.
/// </summary>
internal static class GameFolder
{
    /// <summary>The start-up's files: the overlays, the banner (rows 1-10, memory lines 15-18) and the sprites.</summary>
    public static ContentFiles StartUpFiles(this ContentFiles game) => game
        .With("misc.exe", [0]).With("mgraphic.exe", [0]).With("nsound.dlc", [0])
        .With("banner.dat", Banner(i => i switch
        {
            1 => "Jalleren",
            15 => "Need %ld (%d KB)\n",
            16 => "Have %ld\n",
            17 => "Left %ld\n",
            18 => "Short!\n",
            _ => $"row {i}",
        }))
        .Screens();

    /// <summary>The fonts and the common sprites every box and window draws with.</summary>
    public static ContentFiles Screens(this ContentFiles game) => game
        .With("FONTS.FNT", Fonts(4))
        // Fourteen images, all the same 2x1 sprite.
        .With("COMMONSP.IMG", Join([Word(6), .. Enumerable.Repeat(Word(0), 14), [1, 1, 2, 0, 5, 6]]));

    /// <summary>A picture of one colour and a palette that makes colour 1 white.</summary>
    public static ContentFiles Picture(this ContentFiles game, string name, int width, int height, byte color)
    {
        byte[] palette = [1, 1, 63, 63, 63];
        byte[] image = Join(Word(width), Word(height), [11], Lzw(Enumerable.Repeat(color, width * height).ToArray()));
        return game.With($"PICS/{name}.PIC", Join(Word(0x304D), Word(palette.Length), palette, Word(0x3058), Word(image.Length), image));
    }

    /// <summary>
    /// The world files of 90 cities (the quickstart draws among 90) and the executable with its name
    /// tables, the character generator's (every background, career and figure entry zero) and the
    /// weapons' animation codes.
    /// </summary>
    public static ContentFiles World(this ContentFiles game)
    {
        byte[] location = new byte[58];
        Text("Wald", 20).CopyTo(location, 38);
        // The name tables' first entries are what the executable's version check looks for.
        Dictionary<int, string> strings = new()
        {
            [0x2920] = "Adalbert", [0x2930] = "Enitharmon", [0x2940] = "Alveig", [0x2950] = "goods merchant", [0x2960] = "Ulm",
            [0x2970] = "Nobility", [0x2980] = "Recruit",
            // The weapons' animation codes (at 20A5:75EB), every one SW.
            [0x20A50 + 0x75EB - 0x290E0] = string.Concat(Enumerable.Repeat("SW", 63)),
        };
        Dictionary<int, (int, int, int)> tables = new()
        {
            [0x235F] = (108, 0x2920, 0x2960), [0x2517] = (88, 0x2960, 0x2960), [0x267F] = (146, 0x2960, 0x2960),
            [0x28CB] = (16, 0x2960, 0x2960), [PersonalNamesDecoder.DragonTable] = (16, 0x2930, 0x2960),
            [PersonalNamesDecoder.DwarfTable] = (38, 0x2940, 0x2960), [PersonalNamesDecoder.TitleTable] = (31, 0x2950, 0x2960),
            // The generator's texts, careers and backgrounds.
            [0x1DDF] = (65, 0x2960, 0x2960), [0x1EE7] = (37, 0x2980, 0x2960), [0x20AB] = (6, 0x2970, 0x2960),
        };
        return game
            .With("DARKLAND.CTY", Join([[90], .. Enumerable.Repeat(Text("Koeln", 622), 90)]))
            .With("DARKLAND.LOC", Join([Word(90), .. Enumerable.Repeat(location, 90)]))
            .With("DARKLAND.LST", Join([1, 1, 0], Text("Dagger", 46), "St. Anne\0Anne\0"u8.ToArray()))
            .With("DARKLAND.DSC", Join([[90], .. Enumerable.Repeat(Text("A big city.", 80), 90)]))
            .With("DARKLAND.SNT", Join([1], Text("Patron of miners.", 360)))
            .With("DARKLAND.ALC", [0])
            .With("DARKLAND.EXE", Exe(strings, tables));
    }

    /// <summary>
    /// DARKLAND.LST of 200 items (a stock scan walks codes 0-199, and the quickstart packs hold codes
    /// up to 115), none in any shop's category but item 1, a rope of type 64 in category 1 and the
    /// stables' 8192, worth 40, which every shop of those categories stocks; and one saint.
    /// </summary>
    public static ContentFiles Goods(this ContentFiles game)
    {
        byte[] Item(int code)
        {
            var item = Text(code == 1 ? "Rope" : $"Thing {code}", 46);
            if (code == 1) { item[30] = 64; item[32] = 1; item[33] = 0x20; item[37] = 2; item[38] = 20; Word(40).CopyTo(item, 44); }
            return item;
        }
        return game.With("DARKLAND.LST", Join([[200, 1, 0], .. Enumerable.Range(0, 200).Select(Item), "St. Anne\0Anne\0"u8.ToArray()]));
    }

    /// <summary>Ten option lines, as a card's menu block holds them.</summary>
    public static readonly string Menu = string.Concat(Enumerable.Range(0, 10).Select(i => $"\x15Line {i}\n"));

    /// <summary>
    /// A card's message file (MSGFILES/name.MSG): each block's text in the card window from (20, 10)
    /// to x 200.
    /// </summary>
    public static ContentFiles Card(this ContentFiles game, string name, params string[] blocks)
        => game.With($"MSGFILES/{name}.MSG", Join([[(byte)blocks.Length], .. blocks.Select(b => Join([10], Word(20), Word(200), Encoding.Latin1.GetBytes(b + "\0")))]));

    /// <summary>BANNER.DAT: twenty zero-ended entries after the offset table.</summary>
    public static byte[] Banner(Func<int, string> entry)
    {
        var texts = Enumerable.Range(0, 20).Select(i => Encoding.Latin1.GetBytes(entry(i) + "\0")).ToArray();
        var offsets = new List<byte>();
        int at = 40;
        foreach (var text in texts) { offsets.AddRange(Word(at)); at += text.Length; }
        return Join([[.. offsets], .. texts]);
    }

    /// <summary>Fonts of the printable characters, each glyph 8 pixels wide and 8 high, all ink.</summary>
    private static byte[] Fonts(int count)
    {
        const int first = 32, last = 126, glyphs = last - first + 1, size = glyphs + 8 + glyphs * 8;
        var fonts = new List<byte>(Word(count));
        for (int i = 0; i < count; i++) fonts.AddRange(Word(2 + 2 * count + i * size + glyphs + 8));
        for (int i = 0; i < count; i++)
            fonts.AddRange(Join(Enumerable.Repeat((byte)8, glyphs).ToArray(), [first, last, 1, 0, 8, 1, 1, 0],
                Enumerable.Repeat((byte)0xFF, glyphs * 8).ToArray()));
        return [.. fonts];
    }

    public static GameFiles Files(this ContentFiles game) => new(game.Folder);
}
