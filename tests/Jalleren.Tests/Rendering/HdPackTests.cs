/*
 * Checks that HdPack finds replacement PNGs by asset name and through a JSON manifest, reports
 * faulty files as problems instead of failing, and that HdRenderer places the art where the screen
 * drew the asset. Each test builds a temporary folder with NewPack and deletes it in a finally
 * block. Showing fakes a 320-wide screen whose pixels record the asset that owns them and the
 * texel drawn there, and Render turns that into scaled, masked draw items.
 */
using Jalleren.Platform;
using Jalleren.Rendering;

namespace Jalleren.Tests.Rendering;

public class HdPackTests
{
    /// <summary>
    /// Writes each PNG at its relative path, creating any subfolders the path names; the caller
    /// owns the returned temporary folder and must delete it.
    /// </summary>
    private static string NewPack(params (string File, RgbaImage Image)[] images)
    {
        string folder = Directory.CreateTempSubdirectory("jalleren-hdpack-").FullName;
        foreach (var (file, image) in images)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            PngCodec.Write(image, Path.Combine(folder, file));
        }
        return folder;
    }

    [Fact]
    public void ReplacementsAreFoundByAssetNameAndTheManifestRepointsKeys()
    {
        string folder = NewPack(("WPN/SWAT.PAK_SWAT.WPN.png", new RgbaImage(2, 2)), ("art/other.png", new RgbaImage(3, 1)));
        try
        {
            // The raw string keeps the doubled backslash, so the JSON key is pics\hero.pic.
            // Exactly three problems are expected: gone.pic names a missing file, bad holds a
            // number instead of a path, and colours is an unknown key. The comment, the trailing
            // comma and soundfont add none.
            File.WriteAllText(Path.Combine(folder, HdPack.ManifestName), """
                // keys the file names cannot express
                { "assets": { "pics\\hero.pic": "art/other.png", "gone.pic": "art/none.png", "bad": 3, },
                  "soundfont": "x.sf2", "colours": {} }
                """);
            HdPack pack = HdPack.Load(folder);

            // The lookup is expected to ignore case and to match the backslash and colon against
            // the file name's slash and underscore.
            Assert.Equal(2, pack.Find(@"wpn\swat.pak:swat.wpn")!.Width);
            Assert.Equal(3, pack.Find("PICS/HERO.PIC")!.Width);
            Assert.True(pack.Has("art/other"));
            Assert.Null(pack.Find("gone.pic"));
            Assert.Equal(3, pack.Problems.Count);
            Assert.Contains(pack.Problems, p => p.Contains("unknown key \"colours\""));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task BrokenOrMissingArtIsAnnouncedOnceAndNeverFatal()
    {
        string folder = NewPack();
        try
        {
            File.WriteAllText(Path.Combine(folder, "broken.png"), "not a picture");
            // A truncated manifest and an unreadable PNG give the two expected problems. The
            // broken image is both preloaded and looked up but counted once, and nothing throws.
            File.WriteAllText(Path.Combine(folder, HdPack.ManifestName), "{ \"assets\": ");
            HdPack pack = HdPack.Load(folder);
            await pack.PreloadAsync();

            Assert.Null(pack.Find("broken"));
            Assert.Equal(2, pack.Problems.Count);
            Assert.True(HdPack.Load(Path.Combine(folder, "none")) is { IsEmpty: true, Problems.Count: 1 });
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>A screen showing one asset of the given size at (x, y), each texel as given.</summary>
    private static Screen Showing(int owner, int x, int y, params (int Column, int Row, bool FlipX)[] texels)
    {
        var screen = new Screen();
        screen.Palette[1] = 0x00FF0000;
        for (int i = 0; i < texels.Length; i++)
        {
            int at = y * 320 + x + i;
            screen.Pixels[at] = 1;
            screen.Owners[at] = owner;
            screen.Texels[at] = ScreenTexel.Pack(texels[i].Column, texels[i].Row, texels[i].FlipX);
        }
        return screen;
    }

    [Fact]
    public void RendererLaysTheReplacementOverTheScreenWhereTheAssetWasDrawn()
    {
        string name = "hd/" + Guid.NewGuid().ToString("N") + ".pic";
        var art = new RgbaImage(4, 2, [1, 2, 3, 4, 5, 6, 7, 8]);
        string folder = NewPack((HdPack.Key(name) + ".png", art));
        try
        {
            int owner = ScreenOwners.IdOf(name, 2, 1);
            var renderer = new HdRenderer(HdPack.Load(folder));

            // 1280 × 800 is four times 320 × 200, so the 2 × 1 asset at (10, 5) lands at (40, 20)
            // as 8 × 4, filled by the 4 × 2 art.
            HdFrame frame = renderer.Render(Showing(owner, 10, 5, (0, 0, false), (1, 0, false)), new DisplayRectangle(0, 0, 1280, 800));

            // The palette entry has zero alpha, yet the base layer is expected to show it opaque.
            Assert.Equal(0xFFFF0000u, frame.Base.Texture.Argb[5 * 320 + 10]);
            DrawItem replacement = frame.Items[1];
            Assert.Equal(art.Argb, replacement.Texture.Argb);
            Assert.Equal(new DisplayRectangle(40, 20, 8, 4), replacement.Destination);
            Assert.Equal((DrawFilter.Linear, 10, 5), (replacement.Filter, replacement.Placement!.X, replacement.Placement.Y));
            Assert.Equal(0u, frame.Items[2].Texture.Argb[5 * 320 + 11]);
            Assert.Equal(0xFF000000u, frame.Items[2].Texture.Argb[0]);

            // At 640 × 400 the scale is 2, and Relayout rescales every destination without
            // rendering again.
            HdFrame moved = HdRenderer.Relayout(frame, new DisplayRectangle(0, 0, 640, 400));
            Assert.Equal(new DisplayRectangle(20, 10, 4, 2), moved.Items[1].Destination);
            Assert.Equal(new DisplayRectangle(0, 0, 640, 400), moved.Base.Destination);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void MirroredDrawingGetsAMirroredCopyOfTheReplacement()
    {
        string name = "hd/" + Guid.NewGuid().ToString("N") + ".pic";
        string folder = NewPack((HdPack.Key(name) + ".png", new RgbaImage(2, 1, [0xFF0000AA, 0xFF0000BB])));
        try
        {
            int owner = ScreenOwners.IdOf(name, 2, 1);
            // Both texels are drawn flipped, column 1 first, so the art's columns are expected
            // swapped.
            HdFrame frame = new HdRenderer(HdPack.Load(folder))
                .Render(Showing(owner, 0, 0, (1, 0, true), (0, 0, true)), new DisplayRectangle(0, 0, 320, 200));

            Assert.Equal(new uint[] { 0xFF0000BB, 0xFF0000AA }, frame.Items[1].Texture.Argb);
            Assert.True(frame.Items[1].Placement!.FlipX);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void DrawingPartlyCoveredByAnotherIsMaskedToWhatTheScreenShows()
    {
        string wide = "hd/" + Guid.NewGuid().ToString("N") + ".pic", dot = "hd/" + Guid.NewGuid().ToString("N") + ".pic";
        string folder = NewPack((HdPack.Key(wide) + ".png", new RgbaImage(2, 1, [0xFF000001, 0xFF000002])),
                                (HdPack.Key(dot) + ".png", new RgbaImage(1, 1, [0xFF000003])));
        try
        {
            Screen screen = Showing(ScreenOwners.IdOf(wide, 2, 1), 0, 0, (0, 0, false), (0, 0, false));
            // Pixel 1 now belongs to the dot, so the wide asset's second texel is masked to
            // transparent while the dot keeps its own.
            screen.Owners[1] = ScreenOwners.IdOf(dot, 1, 1);

            HdFrame frame = new HdRenderer(HdPack.Load(folder)).Render(screen, new DisplayRectangle(0, 0, 320, 200));

            Assert.Equal(new uint[] { 0xFF000001, 0 }, frame.Items[1].Texture.Argb);
            Assert.Equal(new uint[] { 0xFF000003 }, frame.Items[2].Texture.Argb);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData(-1, 2, 1000, -4, 7)]
    [InlineData(0, 320, 1000, 0, 1000)]
    [InlineData(1, 1, 1000, 3, 3)]
    public void CornersLeftOfTheScreenRoundDownSoDrawingsStillTouch(int x, int width, int outputWidth, int left, int shown)
    {
        var placement = new AssetPlacement("a", x, 0, width, 1, false, false, []);

        // At output width 1000 one screen pixel is 3.125 wide, and each edge rounds down on its
        // own. For x = -1, width 2, the span is -3.125 to 3.125, which becomes -4 to 3, width 7.
        // For x = 1, width 1, the span is 3.125 to 6.25, which becomes 3 to 6, width 3. Adjacent
        // drawings therefore share their edge.
        DisplayRectangle destination = HdRenderer.Destination(placement, new DisplayRectangle(0, 0, outputWidth, 200));

        Assert.Equal((left, shown), (destination.X, destination.Width));
    }
}
