using Jalleren.Content.Formats.Graphics;
using Jalleren.Content.Formats.Text;
using Jalleren.Content.Formats.World;

namespace Jalleren.Content;

/// <summary>
/// The game folder's pictures (<c>PICS\*.PIC</c>), fonts (<c>FONTS.FNT</c>), card texts
/// (<c>MSGFILES\*.MSG</c>, and those mods add), saint descriptions (<c>DARKLAND.SNT</c>) and
/// common sprites (<c>COMMONSP.IMG</c>), each decoded once on first use and then kept.
/// </summary>
public sealed class GameAssets
{
    private readonly Dictionary<string, Pic> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MessageFile> _added = new(StringComparer.OrdinalIgnoreCase);
    private Fnt? _fonts;
    private Saints? _saints;
    private CommonSprites? _commonSprites;

    public GameAssets(GameFiles files) => Files = files;

    public GameFiles Files { get; }

    /// <summary>A picture by its name without folder or extension, e.g. <c>startscr</c>.</summary>
    public Pic Picture(string name)
    {
        if (!_pictures.TryGetValue(name, out var picture))
            _pictures[name] = picture = new PicDecoder().Decode(name, Files.Read(PicturePath(name)));
        return picture;
    }

    public bool PictureExists(string name) => Files.Exists(PicturePath(name));

    /// <summary>Font <paramref name="n"/> of FONTS.FNT.</summary>
    public FntFont Font(int n) => (_fonts ??= new FntDecoder().Decode("FONTS.FNT", Files.Read("FONTS.FNT"))).Fonts[n];

    /// <summary>
    /// A card's texts: those a mod added under that name, else the game's message file, else null
    /// when there is none.
    /// </summary>
    public MessageFile? Messages(string card)
    {
        if (_added.TryGetValue(card, out var added)) return added;
        if (!IsGameMessageFile(card)) return null;
        byte[] bytes = Files.Read(MessagePath(card));
        var blocks = MsgCardDocumentParser.ParseEntryPayload(bytes).Cards
            .Select(c => new MessageBlock(c.ScannerValues.BoundedTextX, c.ScannerValues.BoundedTextY,
                c.ScannerValues.TextMaxX - c.ScannerValues.BoundedTextX, c.RawTextBytes))
            .ToList();
        return new MessageFile(card, blocks) { Bytes = bytes };
    }

    /// <summary>A mod's card texts; they are found under their name before the game's.</summary>
    public void AddMessages(MessageFile file) => _added[file.Name] = file;

    /// <summary>Whether the game has a message file of that card name.</summary>
    public bool IsGameMessageFile(string name) => Files.Exists(MessagePath(name));

    public string SaintDescription(int saint)
        => (_saints ??= SaintsDecoder.DecodeBytes(Files.Read("DARKLAND.SNT"), "DARKLAND.SNT")).Descriptions[saint].Text;

    public CommonSprites CommonSprites => _commonSprites ??= CommonSprites.Decode(Files.Read("COMMONSP.IMG"));

    private static string PicturePath(string name) => $"PICS\\{name}.PIC";

    /// <summary>Card names mostly come without extension (<c>$Dunge03</c>), a few with it.</summary>
    private static string MessagePath(string card) => "MSGFILES\\" + (Path.HasExtension(card) ? card : card + ".MSG");
}
