using Jalleren.Launcher;
using Jalleren.Platform;

namespace Jalleren.Tests.Launcher;

/// <summary>
/// The launcher as the program runs it: <see cref="ILauncher.Run"/> on a surface the test drives,
/// at 1280x720 (the design size: Play is at 1016,624 212x56, Save and quit at 802,632 160x40).
/// </summary>
public sealed class LauncherTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("launcher").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A folder holding the given files.</summary>
    private string Folder(string name, params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), "");
        return folder;
    }

    private static LauncherContext Context(GameSettings settings, Func<string, IReadOnlyList<string>>? packs = null) =>
        new(settings, new Dictionary<string, string>(), "1.0", LauncherReason.Setup, null,
            folder => File.Exists(Path.Combine(folder, "DARKLAND.EXE")) ? folder : null!,
            () => [], folder => new RomStatus(folder, false, false), null!, "", _ => { },
            FindPacks: packs);

    private static (LauncherResult Result, Surface Surface) Run(LauncherContext context, int width, int height,
        params LauncherInput[][] batches)
    {
        var surface = new Surface((width, height), batches);
        return (new global::Jalleren.Launcher.Launcher().Run(context, surface), surface);
    }

    private static LauncherInput[] Click(int x, int y) => [new PointerMoved(x, y), new PointerPressed(x, y), new PointerReleased(x, y)];

    [Fact]
    public void PlayWaitsForAFolderWithTheGame()
    {
        var empty = Folder("empty");
        var game = Folder("game", "DARKLAND.EXE");
        var (result, surface) = Run(Context(new GameSettings { GameFolder = empty }), 1280, 720,
            Click(1120, 650),
            [new TextTyped(game), new KeyPressed(LauncherKey.Enter), new KeyPressed(LauncherKey.Enter)]);
        // The first Play was refused: the launcher went on to the typing.
        Assert.Equal(LauncherChoice.Play, result.Choice);
        Assert.Equal(game, result.Changes["gameFolder"]!.GetValue<string>());
        Assert.Equal([true, false], surface.TextInputs);
    }

    [Fact]
    public void ASizeThatDoesNotParseLeavesTheScale()
    {
        var settings = new GameSettings { GameFolder = Folder("game", "DARKLAND.EXE"), Resolution = "1280 x 720", Scale = 2 };
        var (result, _) = Run(Context(settings), 1280, 720, [new KeyPressed(LauncherKey.Enter)]);
        Assert.Equal((2, (string?)null), (result.Settings.Scale, result.Settings.Resolution));
        Assert.DoesNotContain("display.resolution", result.Changes.Keys);
    }

    [Fact]
    public void TheArrowsSkipAPackFolderThatHoldsNoPictures()
    {
        var notAPack = Folder("notes", "readme.txt");
        var pack = Folder("hd", "TITLE.png");
        var down = new KeyPressed(LauncherKey.Down);
        // No game, so the focus starts on the folder; five down is the HD pack's row.
        var (result, _) = Run(Context(new GameSettings(), _ => [notAPack, pack]), 1280, 720,
            [down, down, down, down, down, new KeyPressed(LauncherKey.Right), new KeyPressed(LauncherKey.Escape)]);
        Assert.Equal(pack, result.Changes["display.hdPack"]!.GetValue<string>());
    }

    [Fact]
    public void TheScreenIsDrawnAtTheWindowSize()
    {
        // 1920x1200 is the design at 1.5, 60 pixels down: the settings panel spans 1152..1893, 129..1119.
        var (_, surface) = Run(Context(new GameSettings()), 1920, 1200, [new CloseRequested()]);
        var frame = surface.Frame!;
        Assert.Equal(1920 * 1200, frame.Length);
        uint At(int x, int y) => frame[(y * 1920) + x];
        // Parchment in the middle of the panel, the painting's dark gradient left of it.
        Assert.True((At(1800, 877) >> 16 & 0xff) > 0x90);
        Assert.True((At(1000, 640) >> 16 & 0xff) < 0x70);
        // The "Settings" title's ink at its top left.
        var ink = 0;
        for (var y = 150; y < 230; y++)
            for (var x = 1200; x < 1450; x++)
                ink += (At(x, y) >> 16 & 0xff) < 0x40 ? 1 : 0;
        Assert.True(ink > 300, $"{ink} ink pixels");
        Assert.Contains(surface.Areas!, a => a.X >= 1152 && a.X + a.W <= 1893 && a.Y >= 129 && a.Y + a.H <= 1119);
    }

    [Fact]
    public void KeysMoveToARowAndThePointerPressesPlay()
    {
        var settings = new GameSettings { GameFolder = Folder("game", "DARKLAND.EXE") };
        var down = new KeyPressed(LauncherKey.Down);
        // From Play: Discord, the game folder, Change, the window size, Fullscreen.
        var (result, _) = Run(Context(settings), 1280, 720,
            [down, down, down, down, down, new KeyPressed(LauncherKey.Enter)], Click(1120, 650));
        Assert.Equal(LauncherChoice.Play, result.Choice);
        Assert.True(result.Changes["display.fullscreen"]!.GetValue<bool>());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SaveAndQuitOrEscapeQuitsWithTheChanges(bool pointer)
    {
        var settings = new GameSettings { GameFolder = Folder("game", "DARKLAND.EXE") };
        // From Play, up is Save and quit, up again the card menu keys; Enter turns them off.
        LauncherInput[] quit = pointer ? Click(880, 650) : [new KeyPressed(LauncherKey.Escape)];
        var (result, _) = Run(Context(settings), 1280, 720,
            [new KeyPressed(LauncherKey.Up), new KeyPressed(LauncherKey.Up), new KeyPressed(LauncherKey.Enter)], quit);
        Assert.Equal(LauncherChoice.Quit, result.Choice);
        Assert.False(result.Changes["input.cardMenuKeys"]!.GetValue<bool>());
    }

    /// <summary>A window the test drives: each Wait hands on the next batch of inputs.</summary>
    private sealed class Surface((int, int) size, LauncherInput[][] batches) : ILauncherSurface
    {
        private readonly Queue<LauncherInput[]> _batches = new(batches);
        public uint[]? Frame;
        public IReadOnlyList<(int X, int Y, int W, int H)>? Areas;
        public readonly List<bool> TextInputs = [];

        public (int Width, int Height) Size => size;
        public (int Width, int Height)? DisplaySize => null;
        public void Present(ReadOnlySpan<uint> pixels) => Frame = pixels.ToArray();
        public IReadOnlyList<LauncherInput> Wait() => _batches.Dequeue();
        public void TextInput(bool on) => TextInputs.Add(on);
        public string? Clipboard() => null;
        public Func<string, string, string?>? PickFolder => null;
        public void Controls(IReadOnlyList<(int X, int Y, int W, int H)> areas) => Areas = areas;
    }
}
