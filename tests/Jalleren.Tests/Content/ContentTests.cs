/*
 * Checks the content readers against small byte arrays built inside each test: executable name
 * tables and the version check, pictures, fonts, message files, world data, alchemy formulas,
 * sprite banks, creature animations, cabinets, prepared maps, world map runs, the config file and
 * the banner. Most tests write files into a game folder through ContentFiles and read them back
 * via GameFiles and GameAssets, which also exercises lookups whose case differs from the file's.
 * Others hand the bytes straight to a decoder. A closing theory feeds truncated or malformed
 * inputs and passes only when one of the listed exception types is thrown.
 */
using Jalleren.Content;
using Jalleren.Content.Formats.Battles;
using Jalleren.Content.Formats.Characters;
using Jalleren.Content.Formats.Config;
using Jalleren.Content.Formats.Exe;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Content.Formats.Maps;
using Jalleren.Content.Formats.Text;
using Jalleren.Content.Formats.World;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Content;

public class ContentTests
{
    /// <summary>
    /// Strings placed in the fake executable, keyed by offset; the name tables below point at these
    /// offsets.
    /// </summary>
    private static readonly Dictionary<int, string> NameStrings = new()
    {
        [0x2920] = "Adalbert", [0x2930] = "Enitharmon", [0x2940] = "Alveig", [0x2950] = "goods merchant", [0x2960] = "Ulm",
    };

    /// <summary>
    /// Each entry maps a table's offset to (entry count, where entry 0 points, where every other
    /// entry points). The assertions bear this out: the dragon table's entry 0 is the string at
    /// 0x2930, and the title table's last entry, index 30 of 31, is the one at 0x2960.
    /// </summary>
    private static readonly Dictionary<int, (int, int, int)> NameTables = new()
    {
        [0x235F] = (108, 0x2920, 0x2960), [0x2517] = (88, 0x2960, 0x2960), [0x267F] = (146, 0x2960, 0x2960),
        [0x28CB] = (16, 0x2960, 0x2960), [PersonalNamesDecoder.DragonTable] = (16, 0x2930, 0x2960),
        [PersonalNamesDecoder.DwarfTable] = (38, 0x2940, 0x2960), [PersonalNamesDecoder.TitleTable] = (31, 0x2950, 0x2960),
    };

    [Fact]
    public void TheExecutablesNameTablesAreReadThroughTheirPointers()
    {
        var names = PersonalNamesDecoder.Decode(Exe(NameStrings, NameTables));
        Assert.Equal("Enitharmon", names.Dragons[0]);
        Assert.Equal("Ulm", names.Titles[30]);
    }

    [Fact]
    public void AnExecutableOfAnotherVersionIsRefusedWithItsMessageAndTheSupportedOneAccepted()
    {
        // The name tables are where 483.07 has them; the character generator's are not.
        Assert.Equal(ExeVersion.NotSupported, ExeVersion.Problem(Exe(NameStrings, NameTables)));
        // With the generator's texts, occupations (first "Recruit") and backgrounds (first "Nobility")
        // in their places too, the generator, the name tables and the combat tables all read.
        var strings = new Dictionary<int, string>(NameStrings) { [0x2970] = "Nobility", [0x2980] = "Recruit" };
        // Sixty-five, 37 and 6 entries; the 37-entry table starts at Recruit and the 6-entry one
        // at Nobility.
        var tables = new Dictionary<int, (int, int, int)>(NameTables)
        {
            [0x1DDF] = (65, 0x2960, 0x2960), [0x1EE7] = (37, 0x2980, 0x2960), [0x20AB] = (6, 0x2970, 0x2960),
        };
        // Problem returns null only once all three generator tables sit where the supported
        // version expects them.
        Assert.Null(ExeVersion.Problem(Exe(strings, tables)));
    }

    [Fact]
    public void APictureWithItsPaletteIsFoundInThePicsFolderWhateverItsCase()
    {
        // The last three bytes, 63, 32, 0, are colour 1; the expected 255, 130, 0 matches scaling
        // a 0 to 63 range to 0 to 255 with rounding (32 × 255 / 63 ≈ 129.5 → 130).
        byte[] palette = [0, 1, 0, 0, 0, 63, 32, 0];
        // Three pixels in one row, LZW-packed, which must unpack back to 1, 0, 1.
        byte[] image = Join(Word(3), Word(1), [11], Lzw([1, 0, 1]));
        // Two chunks, each a tag word and a length word ahead of its bytes; the stored name's case
        // differs from the one requested below.
        using var game = new ContentFiles().With("pics/Banner.pic",
            Join(Word(0x304D), Word(palette.Length), palette, Word(0x3058), Word(image.Length), image));

        // Requested in upper case, without folder or extension, yet found under pics/ as
        // Banner.pic.
        Pic pic = new GameAssets(new GameFiles(game.Folder)).Picture("BANNER");
        Assert.Equal([1, 0, 1], pic.Image.Pixels.ToArray());
        Assert.Equal(new Rgb24(255, 130, 0), pic.Palette[1]);
    }

    [Fact]
    public void AFontsGlyphWidthsAndRowsAreRead()
    {
        // Characters A and B, one byte wide and two rows high; the table points past the header.
        byte[] fnt = Join(Word(1), Word(14), [5, 7], [65, 66, 1, 0, 2, 0, 0, 0], [0x80, 0x40, 0x20, 0x10]);
        // The glyph data begins at offset 14, right after the 14 header bytes, so A takes 0x80,
        // 0x40 and B takes 0x20, 0x10; B's row 1 is therefore 0x10.
        using var game = new ContentFiles().With("FONTS.FNT", fnt);

        FntFont font = new GameAssets(new GameFiles(game.Folder)).Font(0);
        Assert.Equal(7, font.GetCharacterWidth((byte)'B'));
        Assert.Equal([0x10], font.GetGlyphRow((byte)'B', 1).ToArray());
    }

    [Fact]
    public void ACardsTextBlocksComeFromItsMessageFile()
    {
        // X is 20 and the next word is 200, so Width comes out as 200 − 20 = 180; Y is the single
        // byte 10, and the text runs up to its NUL.
        byte[] msg = Join([1], [10], Word(20), Word(200), "Hello"u8.ToArray(), [0]);
        using var game = new ContentFiles().With("MSGFILES/$TEST00.MSG", msg);
        var assets = new GameAssets(new GameFiles(game.Folder));

        MessageFile file = assets.Messages("$Test00")!;
        var block = Assert.Single(file.Blocks);
        Assert.Equal((20, 10, 180, "Hello"), (block.X, block.Y, block.Width, System.Text.Encoding.Latin1.GetString(block.Text)));
        // Bytes holds the file exactly as it was read.
        Assert.Equal(msg, file.Bytes);
        // The lookup ignores case, and the name is given without the .MSG extension.
        Assert.True(assets.IsGameMessageFile("$test00"));
    }

    [Fact]
    public void TheWorldsCitiesLocationsItemsDescriptionsAndSaintsAreJoined()
    {
        // A 58-byte location record whose 20-byte name field starts at offset 38.
        byte[] location = new byte[58];
        Text("Wald", 20).CopyTo(location, 38);
        // The LST file holds one 46-byte item record, followed by the saint's full and short
        // names, each NUL-ended.
        using var game = new ContentFiles()
            .With("DARKLAND.CTY", Join([1], Text("Koeln", 622)))
            .With("DARKLAND.LOC", Join(Word(1), location))
            .With("DARKLAND.LST", Join([1, 1, 0], Text("Dagger", 46), "St. Anne\0Anne\0"u8.ToArray()))
            .With("DARKLAND.DSC", Join([1], Text("A big city.", 80)))
            .With("DARKLAND.SNT", Join([1], Text("Patron of miners.", 360)));

        // WorldData.Load reads the five files together, while the saint description comes through
        // GameAssets instead.
        var world = WorldData.Load(new GameFiles(game.Folder));
        Assert.Equal("Koeln", world.Cities.Cities[0].ShortName);
        Assert.Equal("Wald", world.CreateLocations()[0].Name);
        Assert.Equal(("Dagger", "St. Anne"), (world.ItemName(0), world.Items.Saints[0].FullName));
        Assert.Equal("A big city.", world.CityDescription(0));
        Assert.Equal("Patron of miners.", new GameAssets(new GameFiles(game.Folder)).SaintDescription(0));
    }

    [Fact]
    public void AnAlchemyFormulaKeepsItsIngredientsInTheirSlots()
    {
        // An 80-byte description, mystical number 7 and risk factor 3, then the words 2, 40, 0, 0,
        // 1, 41 and eight zero bytes; only item codes 40 and 41 come out as ingredients, in that
        // order.
        byte[] record = Join(Text("Fire", 80), Word(7), Word(3), Word(2), Word(40), Word(0), Word(0), Word(1), Word(41), new byte[8]);
        var formula = Assert.Single(AlchemyDecoder.DecodeBytes(Join([1], record), "DARKLAND.ALC").Formulas);
        Assert.Equal(("Fire", 7, 3), (formula.Description, formula.MysticalNumber, formula.RiskFactor));
        Assert.Equal([40, 41], formula.Ingredients.Select(i => i.ItemCode));
    }

    [Fact]
    public void ABanksImagesAreRowRunSprites()
    {
        // Two images: the first at paragraph 0, the second past the data (empty).
        byte[] sprite = [1, 1, 2, 0, 5, 6];
        // Words 0 and 9, after the data length 6, are the two images' paragraph offsets. Paragraph
        // 9 is byte 144, well past the six data bytes, so image 1 is empty.
        var bank = ImageBank.Decode(Join(Word(sprite.Length), Word(0), Word(9), sprite), 2);
        Assert.Equal((2, 1, 0), (bank[0].Width, bank[0].Height, bank[0].Row(0).StartColumn));
        Assert.Equal([5, 6], bank[0].Row(0).Pixels);
        Assert.True(bank[1].IsEmpty);
    }

    [Fact]
    public void ACreaturesAnimationIsUnpackedFromItsCabinet()
    {
        // An IMC without step tables: 13 header words (the last -1), height, 8 widths, 8 foot
        // offsets, one frame, the payload size, eight table words, then one 2x1 sprite.
        byte[] header = Join(Word(4), new byte[22], Word(0xFFFF));
        byte[] sprite = [1, 1, 2, 0, 5, 6];
        byte[] imc = Join(header, Word(30), new byte[32], [1, 0], Word(sprite.Length), new byte[16], sprite);
        using var game = new ContentFiles().With("a00c.cat", Cat(("A00ST1.IMC", Member(imc))));

        // The member name A00ST1.IMC is built from the three parts and read from a00c.cat; a WK
        // request finds no member and gives null rather than an error.
        var animation = new CombatAnimations(new GameFiles(game.Folder)).Load("A00", "ST", "1")!;
        Assert.Equal((4, 30, 1), (animation.HalfWidth, animation.Height, animation.FrameCount));
        Assert.Equal([5, 6], animation.Frame(0, 7).Row(0).Pixels);
        Assert.Null(new CombatAnimations(new GameFiles(game.Folder)).Load("A00", "WK", "1"));
    }

    [Fact]
    public void APreparedMapIsUnpackedAndPaddedToALevel()
    {
        // The member is stored in lower case and requested in upper case.
        using var game = new ContentFiles().With("IMAPS.CAT", Cat(("level1", Member([7, 0x90, 8]))));
        var level = PreparedMaps.Load(new GameFiles(game.Folder)).Load("LEVEL1");
        // The three stored bytes come out unchanged at the front, and the rest of the 13308-byte
        // level is zero.
        Assert.Equal(13308, level.Image.Length);
        Assert.Equal([7, 0x90, 8, 0], level.Image[..4]);
    }

    [Fact]
    public void ACabinetsMembersAreFoundWithoutRegardToCase()
    {
        // Member names are stored in upper case and requested in lower and mixed case.
        using var game = new ContentFiles().With("LCASTLE", Cat(("KEEP.DAT", Member([1, 2, 3])), ("GATE.DAT", Member([4]))));
        var citadel = CitadelFiles.Load(new GameFiles(game.Folder));
        Assert.Equal([4], citadel.Read("gate.dat"));
        Assert.Equal([1, 2, 3], citadel.Read("Keep.dat"));
    }

    [Fact]
    public void TheWorldMapsCellsAreReadFromItsRuns()
    {
        // 5 columns, 2 rows; row 0: two of 3, three of 4; row 1: five of 1.
        byte[] map = Join(Word(5), Word(2), Dword(12), Dword(14), [0x43, 0x64, 0xA1]);
        // The row offsets 12 and 14 point just past the 12-byte header (two words, two dwords);
        // row 0 has two run bytes and row 1 has one.
        var data = WorldMapData.Decode(map);
        Assert.Equal((5, 2), (data.Width, data.Height));
        Assert.Equal([3, 3, 4, 4, 4], Enumerable.Range(0, 5).Select(c => data.ReadTile(c, 0)));
        Assert.Equal(1, data.ReadTile(4, 1));
    }

    [Fact]
    public void TheSettingsOverrideOfConfigDrkReadsAsIfTheFileHeldIt()
    {
        using var game = new ContentFiles().With("config.drk", Join(Word(7), Word(0x330), Word(2), Word(1)));
        var files = new GameFiles(game.Folder);
        // A null leaves that word as the file has it, while 2 and 5 replace words 0 and 2; Read
        // then returns the changed bytes to the decoder.
        files.OverrideConfig(2, null, 5, null);

        var config = StartupConfigDecoder.DecodeBytes(files.Read("CONFIG.DRK"));
        Assert.Equal([2, 0x330, 5, 1], config.Words);
        Assert.Equal(("asound.dlc", "asound.dlb"), (config.SelectedSoundDriver, config.SelectedSoundBank));
    }

    [Fact]
    public void TheBannersRowsCarryTheirColours()
    {
        // Entry 1 begins with 0xFF and the attribute 0x1F, and its text shows as Hi without the
        // trailing dollar sign; every other entry is a lone x.
        var entries = Enumerable.Range(0, 20).Select(i => i == 1 ? new byte[] { 0xFF, 0x1F, (byte)'H', (byte)'i', (byte)'$', 0 } : [(byte)'x', 0]).ToArray();
        var offsets = new List<byte>();
        // The 20 offset words take 40 bytes, so the first entry starts at 40 and each later one
        // right after the previous entry's bytes.
        int at = 40;
        foreach (var entry in entries) { offsets.AddRange(Word(at)); at += entry.Length; }
        var banner = new BannerDecoder().Decode([.. offsets, .. entries.SelectMany(e => e)]);
        Assert.Equal(("Hi", (byte?)0x1F), (banner.Entries[1].DisplayText, banner.Entries[1].InitialAttribute));
        // The twenty entries yield ten rows under this property.
        Assert.Equal(10, banner.Current48307StartupBannerRows.Count);
    }

    /// <summary>
    /// Each case pairs a label with a read of damaged input: an SNT count of 2 with room for one
    /// 360-byte record, a MAP height of 3 with a single row offset, an FNT with a font count of 0,
    /// BANNER offsets that are all equal, and an IMC payload size of 99 with nothing after it.
    /// </summary>
    public static TheoryData<string, Action> BrokenFiles => new()
    {
        { "PIC chunk past the end", () => new PicDecoder().Decode("X", Join(Word(0x3058), Word(10), [1, 0])) },
        { "PIC without an image", () => new PicDecoder().Decode("X", Join(Word(0x304D), Word(2), [0, 0])) },
        { "CAT directory past the end", () => CatArchive.Decode(Join(Word(2), new byte[24])) },
        { "CAT member past the end", () => CatArchive.Decode(Join(Word(1), Text("A", 12), Dword(0), Dword(5), Dword(26))) },
        { "MSG text without its end", () => MsgCardDocumentParser.ParseEntryPayload(Join([1], [0], Word(0), Word(9), [65])) },
        { "CONFIG.DRK of 7 bytes", () => StartupConfigDecoder.DecodeBytes(new byte[7]) },
        { "SNT shorter than its count", () => SaintsDecoder.DecodeBytes(Join([2], new byte[360]), "DARKLAND.SNT") },
        { "MAP row table past the end", () => WorldMapData.Decode(Join(Word(5), Word(3), Dword(16))) },
        { "FNT with no fonts", () => new FntDecoder().Decode("FONTS.FNT", Word(0)) },
        { "BANNER.DAT offsets out of order", () => new BannerDecoder().Decode(Join(Enumerable.Repeat(Word(40), 20).SelectMany(w => w).ToArray(), [0])) },
        { "IMC payload size wrong", () => CombatAnimation.Decode(Join(Word(1), new byte[22], Word(0xFFFF), new byte[34], [1, 0], Word(99), new byte[16])) },
        { "missing file", () => new GameFiles(Path.GetTempPath()).Read("NO-SUCH.FILE") },
    };

    [Theory]
    [MemberData(nameof(BrokenFiles))]
    public void ATruncatedOrWrongFileIsRefused(string what, Action read)
    {
        // Record.Exception returns null when the read does not throw, and the failure message then
        // reports no error.
        var error = Record.Exception(read);
        Assert.True(error is InvalidDataException or IOException or PicDecodeException or StartupConfigDecodeException
            or FntDecodeException or BannerDecodeException, $"{what}: {error?.GetType().Name ?? "no error"}");
    }
}
