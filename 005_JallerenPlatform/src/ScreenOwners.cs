namespace Jalleren.Platform;

/// <summary>
/// Names the asset each screen pixel came from. Cheap for renderers, so <see cref="Screen.Owners"/>
/// can carry it per pixel. PBMDRV drew onto one 64000-byte array and kept no record of who;
/// the HD presenter needs that record to substitute art. An id is spent per distinct asset name.
/// </summary>
public static class ScreenOwners
{
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, int> Ids = new(StringComparer.Ordinal);
    /// <summary>
    /// Names and Sizes grow together and are indexed by id; slot 0 is reserved, so issued ids start
    /// at 1.
    /// </summary>
    private static readonly List<string?> Names = [null];        // index 0 = nobody; id n names Names[n]
    private static readonly List<(int Width, int Height)> Sizes = [(0, 0)];   // largest size each asset was drawn at
    private static readonly Dictionary<int, (byte[] Pixels, uint[] Palette)> OwnColors = new();

    /// <summary>The id for a drawing's asset name. Idempotent. Null means no asset (a fill).</summary>
    public static int IdOf(string? asset)
    {
        if (asset is null) return 0;
        // Lookup and add happen under one lock, so two threads meeting the same new name get the
        // same id.
        using (Gate.EnterScope())
        {
            if (!Ids.TryGetValue(asset, out int id))
            {
                // Ids are never freed or reused. Names compare ordinally, so "A" and "a" get
                // separate ids.
                id = Names.Count;
                Names.Add(asset);
                Sizes.Add((0, 0));
                Ids[asset] = id;
            }
            return id;
        }
    }

    /// <summary>The id for an asset, also remembering the largest size it was drawn at.</summary>
    public static int IdOf(string? asset, int width, int height)
    {
        // The lock is released between the two steps. That is harmless because Math.Max gives the
        // same result in any order.
        int id = IdOf(asset);
        if (id != 0)
        {
            using (Gate.EnterScope())
            {
                var (knownWidth, knownHeight) = Sizes[id];
                // Each dimension is maxed on its own: drawn at 16×32 and then 32×16 records 32×32.
                Sizes[id] = (Math.Max(knownWidth, width), Math.Max(knownHeight, height));
            }
        }
        return id;
    }

    /// <summary>The largest size an asset was drawn at; (0, 0) for no asset or an unknown id.</summary>
    public static (int Width, int Height) SizeOf(int id)
    {
        using (Gate.EnterScope())
        {
            // A negative id or one never issued gives (0, 0) instead of throwing.
            return id > 0 && id < Sizes.Count ? Sizes[id] : (0, 0);
        }
    }

    /// <summary>Keeps a copy of an asset's own pixels and palette. Nothing is kept for id 0.</summary>
    public static void SetOwnColors(int id, ReadOnlySpan<byte> pixels, uint[] palette)
    {
        if (id == 0) return;
        using (Gate.EnterScope())
        {
            // Identical content keeps the stored arrays, so no fresh copy is made.
            if (OwnColors.TryGetValue(id, out var known)
                && known.Pixels.AsSpan().SequenceEqual(pixels)
                && known.Palette.AsSpan().SequenceEqual(palette))
                return;
            // Copies are stored, so later writes to the caller's buffers do not alter what is
            // kept.
            OwnColors[id] = (pixels.ToArray(), (uint[])palette.Clone());
        }
    }

    /// <summary>The pixels and palette kept for an asset, or null when none were.</summary>
    public static (byte[] Pixels, uint[] Palette)? OwnColorsOf(int id)
    {
        using (Gate.EnterScope())
        {
            // The stored arrays themselves are returned, not copies.
            return OwnColors.TryGetValue(id, out var colors) ? colors : null;
        }
    }

    /// <summary>The asset name behind an id, or null for no asset or an unknown id.</summary>
    public static string? NameOf(int id)
    {
        using (Gate.EnterScope())
        {
            return id > 0 && id < Names.Count ? Names[id] : null;
        }
    }
}
