using System.Collections.Generic;
using Jalleren.Platform;

namespace Jalleren.Rendering;

public sealed class HdRenderer
{
    private HdPack _pack;
    private readonly RgbaImage _base;
    private readonly RgbaImage _overlay;
    private readonly Dictionary<int, RgbaImage?> _replacements = new();
    private readonly int[] _drawingAt = new int[320 * 200];
    private Dictionary<DrawingKey, Kept> _kept = new();

    public HdRenderer(HdPack pack)
    {
        _pack = pack;
        _base = new RgbaImage(320, 200);
        _overlay = new RgbaImage(320, 200);
    }
    public HdPack Pack => _pack;

    /// <summary>
    /// The screen as one frame: the screen itself, every replacement at its destination in the output,
    /// then the screen's pixels that no replacement covers.
    /// </summary>
    public HdFrame Render(Screen screen, DisplayRectangle output)
    {
        for (int i = 0; i < _base.Argb.Length; i++)
            _base.Argb[i] = screen.Palette[screen.Pixels[i]] | 0xFF000000u;
        _base.Changed();
        List<DrawItem> items = new() { new DrawItem(_base, output, DrawFilter.Nearest, null) };
        if (_pack.IsEmpty)
            return new HdFrame(output, items);

        List<Drawing> drawings = FindDrawings(screen);
        if (drawings.Count == 0)
        {
            // With no drawings, all kept textures are dropped rather than carried to a later
            // frame.
            _kept = new();
            return new HdFrame(output, items);
        }
        // Only drawings found this frame keep their state. A drawing that vanishes for one frame
        // starts over.
        Dictionary<DrawingKey, Kept> next = new();
        for (int d = 0; d < drawings.Count; d++)
        {
            Drawing drawing = drawings[d];
            Kept keep = _kept.GetValueOrDefault(drawing.Key) ?? new Kept();
            next[drawing.Key] = keep;
            PaletteEffect? effect = Effect(screen, drawing, keep);
            AssetPlacement placement = drawing.Placement with { Effect = effect };
            RgbaImage replacement = Exclusive(d, drawing.Placement)
                ? Whole(placement, drawing.Replacement!, keep)
                : Masked(placement, drawing.Replacement!, keep);
            items.Add(new DrawItem(replacement, Destination(placement, output), DrawFilter.Linear, placement));
        }
        _kept = next;

        // The screen's own pixels wherever no drawing was found, laid over the replacements.
        for (int i = 0; i < _overlay.Argb.Length; i++)
            _overlay.Argb[i] = _drawingAt[i] >= 0 ? 0 : _base.Argb[i];
        _overlay.Changed();
        items.Add(new DrawItem(_overlay, output, DrawFilter.Nearest, null));
        return new HdFrame(output, items);
    }

    /// <summary>
    /// The same frame laid out in another output rectangle: every image is kept, only where it lands changes.
    /// </summary>
    public static HdFrame Relayout(HdFrame frame, DisplayRectangle output) => new(output,
        [.. frame.Items.Select(item => item with
        {
            Destination = item.Placement is { } placement ? Destination(placement, output) : output
        })]);

    /// <summary>Where a drawing's 320×200 rectangle falls in the output — the same corner arithmetic as
    /// the base image, so the two never disagree by a column.</summary>
    public static DisplayRectangle Destination(AssetPlacement drawing, DisplayRectangle output)
    {
        // FloorDiv keeps negative corners rounding down. Width and height come from subtracting
        // edges, so drawings that touch on screen also touch in the output. For example, x 10 in a
        // 1280-wide output lands at 40.
        int left = Edge(drawing.X, output.X, output.Width, 320);
        int top = Edge(drawing.Y, output.Y, output.Height, 200);
        return new DisplayRectangle(left, top,
            Edge(drawing.X + drawing.Width, output.X, output.Width, 320) - left,
            Edge(drawing.Y + drawing.Height, output.Y, output.Height, 200) - top);
    }
    private static int Edge(int screen, int outputStart, int outputSize, int screenSize)
        => outputStart + (int)FrameCompositor.FloorDiv(screen * (long)outputSize, screenSize);

    /// <summary>Every drawing of a replaceable owner on screen, with the texels of it the screen shows.</summary>
    private List<Drawing> FindDrawings(Screen screen)
    {
        Dictionary<DrawingKey, int> seen = new();
        List<Drawing> found = new();
        Dictionary<int, Asset?> owners = new();
        // Minus one marks a pixel that belongs to no drawing.
        Array.Fill(_drawingAt, -1);
        // Owner 0 is always skipped, so the first real owner always triggers a lookup.
        int currentOwner = 0; Asset? current = null;
        DrawingKey currentKey = default; int currentIndex = -1;
        for (int pixel = 0; pixel < _drawingAt.Length; pixel++)
        {
            int owner = screen.Owners[pixel];
            int texel = screen.Texels[pixel];
            // Owner 0 or texel -1 marks a pixel that did not come from an asset.
            if (owner == 0 || texel == -1) continue;
            if (owner != currentOwner)
            {
                if (!owners.TryGetValue(owner, out current))
                {
                    RgbaImage? replacement = Replacement(owner);
                    // Own colours are used only when there is one index per texel. Otherwise the
                    // drawing gets no palette effect.
                    current = replacement == null ? null
                        : new Asset(ScreenOwners.NameOf(owner)!, ScreenOwners.SizeOf(owner).Width,
                                    ScreenOwners.SizeOf(owner).Height, replacement,
                                    ScreenOwners.OwnColorsOf(owner) is { } c && c.Pixels.Length
                                        == ScreenOwners.SizeOf(owner).Width * ScreenOwners.SizeOf(owner).Height
                                        ? c : null);
                    owners[owner] = current;
                }
                currentOwner = owner;
            }
            if (current == null) continue;
            (int u, int v, bool textureFlipX, bool textureFlipY) = ScreenTexel.Unpack(texel);
            // Texels outside the asset's size are ignored.
            if (u >= current.Width || v >= current.Height) continue;
            // Unflip the texel into the drawing's screen-facing coordinates, then subtract it from
            // the pixel to get the drawing's top-left corner. For example, pixel x 105 with texel
            // u 5 gives left 100; with FlipX and width 16, u 5 becomes x 10 and left 95.
            int x = textureFlipX ? current.Width - 1 - u : u, y = textureFlipY ? current.Height - 1 - v : v;
            DrawingKey key = new(owner, pixel % 320 - x, pixel / 320 - y,
                textureFlipX, textureFlipY);
            // Pixels of one drawing mostly come in runs, so the last drawing is tried before the map.
            int index = key == currentKey ? currentIndex : -1;
            if (index < 0 && !seen.TryGetValue(key, out index))
            {
                index = found.Count;
                seen[key] = index;
                AssetPlacement placement = new(current.Name, key.X, key.Y, current.Width, current.Height,
                    textureFlipX, textureFlipY, new bool[current.Width * current.Height]);
                int[] screenAt = new int[current.Width * current.Height];
                Array.Fill(screenAt, -1);
                found.Add(new Drawing(key, placement, current.Replacement, current.OwnColors, screenAt));
            }
            currentKey = key; currentIndex = index;
            int slot = y * current.Width + x;
            // If two pixels hit the same slot, the later one in scan order wins.
            found[index].Placement.Owned[slot] = true;
            found[index].ScreenAt[slot] = pixel;
            _drawingAt[pixel] = index;
        }
        return found;
    }
    private RgbaImage? Replacement(int owner)
    {
        if (!_replacements.TryGetValue(owner, out RgbaImage? image))
        {
            string? name = ScreenOwners.NameOf(owner);
            (int width, int height) = name != null ? ScreenOwners.SizeOf(owner) : default;
            // A missing result is cached as null too, so an owner without art is looked up only
            // once.
            image = name == null || width <= 0 || height <= 0 ? null : _pack.Find(name);
            // A zero-texel rectangle has no meaning; the image falls back to the asset's own art.
            if (image is { Width: 0 } or { Height: 0 })
                image = null;
            _replacements[owner] = image;
        }
        return image;
    }
    /// <summary>True when no other drawing on screen touches the rectangle; then the replacement is drawn
    /// whole, with no mask.</summary>
    private bool Exclusive(int index, AssetPlacement drawing)
    {
        // The rectangle is clipped to the screen, because a drawing may start off-screen.
        int right = Math.Min(320, drawing.X + drawing.Width);
        int bottom = Math.Min(200, drawing.Y + drawing.Height);
        for (int y = Math.Max(0, drawing.Y); y < bottom; y++)
            for (int x = Math.Max(0, drawing.X); x < right; x++)
            {
                int hit = _drawingAt[y * 320 + x];
                // Uncovered pixels do not count; only another drawing's pixels force masking.
                if (hit >= 0 && hit != index) return false;
            }
        return true;
    }
    /// <summary>What the screen made of this drawing's colours: a colour-line fit and the line each texel
    /// is drawn by. Null when the screen kept the asset's own colours.</summary>
    private static PaletteEffect? Effect(Screen screen, Drawing drawing, Kept keep)
    {
        if (drawing.OwnColors is not { } ownColors) return null;
        (byte[] own, uint[] ownPalette) = ownColors;
        AssetPlacement asset = drawing.Placement;
        int width = asset.Width, height = asset.Height, total = width * height;
        // The asset's own indices depend on what it is and which way it turns, not on the screen, so they
        // are read once and kept; a frame then only looks up which colour each is shown as.
        if (keep.OwnIndex == null || keep.OwnColors is not { } kept
            || kept.Indices != own || kept.Palette != ownPalette)
        {
            // Own indices are stored in screen orientation, so slot i lines up with ScreenAt[i]
            // and Owned[i]. Clearing ShownIndex forces the effect to be worked out again.
            keep.OwnIndex = new byte[total]; keep.OwnColors = (own, ownPalette);
            for (int y = 0; y < height; y++)
            {
                int source = asset.FlipY ? height - 1 - y : y;
                for (int x = 0; x < width; x++)
                    keep.OwnIndex[y * width + x] = own[source * width + (asset.FlipX ? width - 1 - x : x)];
            }
            keep.ShownIndex = null;
        }
        byte[] shownIndex = new byte[total];
        for (int i = 0; i < shownIndex.Length; i++)
        {
            int pixel = drawing.ScreenAt[i];
            // A texel the screen does not show is taken as shown at its own index, so it follows
            // whatever the screen palette holds there.
            shownIndex[i] = pixel >= 0 ? screen.Pixels[pixel] : keep.OwnIndex[i];
        }
        // While the shown indices and the palette stand still, the last answer is kept whole.
        if (keep.ShownIndex != null && keep.ShownPalette != null
            && keep.ShownIndex.AsSpan().SequenceEqual(shownIndex)
            && keep.ShownPalette.AsSpan().SequenceEqual(screen.Palette))
            return keep.Effect;
        (keep.ShownIndex, keep.ShownPalette) = (shownIndex, (uint[])screen.Palette.Clone());

        // Counts are indexed by own index times 256 plus shown index. For example, own 3 shown as
        // 200 gives slot 968.
        int[] counts = keep.Counts ??= new int[1 << 16];
        Array.Clear(counts);
        uint[] colors = ownPalette;
        bool any = false;
        for (int i = 0; i < shownIndex.Length; i++)
        {
            byte oldIndex = keep.OwnIndex[i];
            byte newIndex = shownIndex[i];
            // Only RGB is compared, so an index pair whose colours match apart from alpha counts
            // as unchanged.
            if (((colors[oldIndex] ^ screen.Palette[newIndex]) & 0xFFFFFF) == 0) continue;
            counts[(oldIndex << 8) | newIndex]++; any = true;
        }
        if (!any) { keep.Effect = null; return null; }

        // Sorted, so the pair keys come in a fixed order and one frame's array can be compared
        // with the next. Index pairs with equal colours merge into one group.
        SortedDictionary<ulong, int> groups = new();
        for (int pair = 0; pair < counts.Length; pair++)
        {
            if (counts[pair] <= 0) continue;
            ulong key = Pair(colors[pair >> 8], screen.Palette[pair & 0xFF]);
            groups[key] = groups.GetValueOrDefault(key) + counts[pair];
        }
        ulong[] pairs = groups.Keys.ToArray();
        // The fit is redone only when the set of colour pairs changes.
        if (keep.Lines == null || keep.Pairs == null || !keep.Pairs.AsSpan().SequenceEqual(pairs))
        {
            // Every colour pair goes in with its texel count, together with the drawing's texel
            // total.
            keep.Lines = ColorLines.Fit([.. groups.Select(p => (((uint)(p.Key >> 32), (uint)p.Key), p.Value))], total);
            keep.Pairs = pairs;
        }
        ColorLines lines = keep.Lines;
        // Each changed pair is drawn by the line its colours fall on; a texel shown in its own colour
        // keeps the unchanged line.
        int[] lineOf = new int[1 << 16];
        for (int pair = 0; pair < counts.Length; pair++)
            if (counts[pair] > 0)
                lineOf[pair] = lines.LineOf((colors[pair >> 8] & 0xFFFFFF) | 0xFF000000, (screen.Palette[pair & 0xFF] & 0xFFFFFF) | 0xFF000000);
        int[] lineEach = new int[total];
        for (int i = 0; i < lineEach.Length; i++)
        {
            int pair = (keep.OwnIndex[i] << 8) | shownIndex[i];
            // Pairs that kept their colour have zero count and are drawn by the unchanged line.
            lineEach[i] = counts[pair] > 0 ? lineOf[pair] : lines.Unchanged;
        }
        keep.Effect = new PaletteEffect(lines, lineEach);
        return keep.Effect;
    }
    /// <summary>
    /// The whole replacement as one texture: the pack's own image when it needs neither flip nor
    /// recolouring, otherwise a flipped, recoloured copy that is kept and repainted only where it changed.
    /// </summary>
    private static RgbaImage Whole(AssetPlacement drawing, RgbaImage replacement, Kept keep)
    {
        // The pack image is returned as is. Dropping the kept texture makes a later flipped or
        // recoloured frame paint a fresh one.
        if (!drawing.FlipX && !drawing.FlipY && drawing.Effect == null)
        {
            // Nothing to repaint: the art's own texels are exactly the replacement's texels.
            keep.Texture = null;
            return replacement;
        }
        ColorLines? lines = drawing.Effect?.Lines;
        int[]? lineOf = drawing.Effect?.LineOf;
        // Reuse needs a texture that was painted whole, not masked, and the very same Lines
        // object. Otherwise the table indices in it mean something else.
        if (keep.Texture is { } existing && keep.Mask == null && ReferenceEquals(keep.TextureLines, lines))
        {
            // The texture was painted whole with these lines, so only the texels whose line changed
            // are repainted.
            if (lineOf == null || keep.LineOf == null || ReferenceEquals(lineOf, keep.LineOf)) return existing;
            // Bounding box, in drawing texels, of every slot whose line changed.
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int i = 0; i < lineOf.Length; i++)
            {
                if (lineOf[i] == keep.LineOf[i]) continue;
                int x = i % drawing.Width, y = i / drawing.Width;
                left = Math.Min(left, x); top = Math.Min(top, y);
                right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
            if (right >= 0)
            {
                var (x0, y0, w, h) = Paint(existing, drawing, replacement, null, left, top, right + 1, bottom + 1);
                existing.Changed(x0, y0, w, h);
                // The kept line map is moved on only when something was repainted.
                keep.LineOf = lineOf;
            }
            return existing;
        }
        // The texture takes the replacement's size, which may differ from the drawing's.
        RgbaImage result = new(replacement.Width, replacement.Height);
        Paint(result, drawing, replacement, null, 0, 0, drawing.Width, drawing.Height);
        (keep.Texture, keep.Mask, keep.TextureLines, keep.LineOf) = (result, null, lines, lineOf);
        return result;
    }
    /// <summary>
    /// The replacement painted only where the screen shows the drawing; the rest is left transparent.
    /// </summary>
    private static RgbaImage Masked(AssetPlacement drawing, RgbaImage replacement, Kept keep)
    {
        ColorLines? lines = drawing.Effect?.Lines;
        int[]? lineOf = drawing.Effect?.LineOf;
        // Reuse needs exactly the same owned mask and the same Lines object.
        if (keep.Texture is { } existing && keep.Mask is { } mask
            && mask.AsSpan().SequenceEqual(drawing.Owned) && ReferenceEquals(keep.TextureLines, lines))
        {
            // Same mask and same lines: the texture stands unless a texel's line changed.
            if (lineOf == null || lineOf.AsSpan().SequenceEqual(keep.LineOf)) return existing;
        }
        RgbaImage result = new(replacement.Width, replacement.Height);
        Paint(result, drawing, replacement, drawing.Owned, 0, 0, drawing.Width, drawing.Height);
        (keep.Texture, keep.Mask, keep.TextureLines, keep.LineOf) = (result, (bool[])drawing.Owned.Clone(), lines, lineOf);
        return result;
    }

    /// <summary>Writes the block of the texture a changed area falls in — the whole texture on a first run — and says
    /// where that block is.</summary>
    private static (int, int, int, int) Paint(RgbaImage texture, AssetPlacement drawing,
        RgbaImage replacement, bool[]? mask, int left, int top, int right, int bottom)
    {
        int width = texture.Width, height = texture.Height;
        // Start maps a drawing texel to the first texture pixel that samples it, which is a
        // ceiling. For example, with drawing width 16 and texture width 50, texel 3 gives 10, and
        // pixel 10 samples back floor(160/50) = 3.
        int x0 = Start(left, width, drawing.Width), x1 = Start(right, width, drawing.Width);
        int y0 = Start(top, height, drawing.Height), y1 = Start(bottom, height, drawing.Height);
        IReadOnlyList<byte[]>? tables = drawing.Effect?.Lines.Tables;
        int[]? lineOf = drawing.Effect?.LineOf;
        int[] columns = new int[x1 - x0];
        for (int x = x0; x < x1; x++) columns[x - x0] = (int)((long)x * drawing.Width / width);
        void Row(int py)
        {
            int sy = (int)((long)py * drawing.Height / height);
            // Only the replacement row is mirrored. sy stays unflipped because Owned and lineOf
            // are already in screen orientation.
            int ry = (drawing.FlipY ? height - 1 - py : py) * width;
            for (int x = x0; x < x1; x++)
            {
                int slot = sy * drawing.Width + columns[x - x0];
                uint value = mask == null || mask[slot]
                    ? replacement.Argb[ry + (drawing.FlipX ? width - 1 - x : x)] : 0;
                // A transparent texel stays transparent; any other is recoloured by its slot's line.
                texture.Argb[py * width + x] = value != 0 && lineOf != null
                    ? PaletteEffect.Apply(tables!, lineOf[slot], value) : value;
            }
        }
        // Large areas are split across threads; a small one costs less to paint than to split.
        if ((long)(x1 - x0) * (y1 - y0) >= 1L << 18) Parallel.For(y0, y1, Row);
        else for (int py = y0; py < y1; py++) Row(py);
        return (x0, y0, x1 - x0, y1 - y0);
    }
    private static int Start(int texel, int textureSize, int size)
        => (int)(((long)texel * textureSize + size - 1) / size);
    /// <summary>An own colour and the colour it is shown as, both made opaque, as one key.</summary>
    private static ulong Pair(uint own, uint shown) => ((ulong)(own | 0xFF000000u) << 32) | (shown | 0xFF000000u);

    private sealed record Asset(string Name, int Width, int Height, RgbaImage Replacement, (byte[] Indices, uint[] Palette)? OwnColors);
    private sealed record Drawing(DrawingKey Key, AssetPlacement Placement, RgbaImage? Replacement,
        (byte[] Indices, uint[] Palette)? OwnColors, int[] ScreenAt);

    /// <summary>
    /// Per-drawing state carried between frames for as long as the same key is found.
    /// </summary>
    private sealed class Kept
    {
        public (byte[] Indices, uint[] Palette)? OwnColors; public byte[]? OwnIndex;
        public byte[]? ShownIndex; public uint[]? ShownPalette; public int[]? Counts;
        public PaletteEffect? Effect; public ulong[]? Pairs; public ColorLines? Lines;
        public RgbaImage? Texture; public bool[]? Mask; public ColorLines? TextureLines; public int[]? LineOf;
    }

    /// <summary>
    /// The same owner at the same corner with the same flips is one drawing.
    /// </summary>
    private readonly record struct DrawingKey(int Owner, int X, int Y, bool FlipX, bool FlipY);
}
