using Jalleren.Core.World;

namespace Jalleren.Core.Items;

/// <summary>
/// The item caches the party keeps at inns, held as the one cache file a save carries: each
/// place's cache in turn, a count byte and then four bytes a line (code word, quality, count).
/// A place's <see cref="Location.CacheHandle"/> is where its cache starts in the file, or -1.
/// </summary>
public sealed class ItemStores
{
    /// <summary>The cache file's bytes, as a save holds them.</summary>
    public byte[] File { get; private set; } = [];

    /// <summary>Takes the cache file of a loaded save.</summary>
    public void Load(ReadOnlySpan<byte> file) => File = file.ToArray();

    /// <summary>Fills the table with the cache at a handle; a handle of -1 gives an empty table.</summary>
    public StoreTable Open(int handle, StoreTable table)
    {
        table.Clear();
        if (handle < 0 || handle >= File.Length) return table;
        for (int i = 0, at = handle + 1; i < File[handle]; i++, at += 4)
            table.Add(new StoredItem(File[at] | File[at + 1] << 8, File[at + 2], File[at + 3]));
        return table;
    }

    /// <summary>
    /// Writes a place's table back: its old cache leaves the file, the caches behind it move up
    /// (and their places' handles with them), and a table with lines goes at the end.
    /// </summary>
    public void Close(Location place, StoreTable table, OriginalBehaviour behaviour, List<Location> locations)
    {
        var file = new List<byte>(File);
        if (place.CacheHandle >= 0 && place.CacheHandle < File.Length)
        {
            int start = place.CacheHandle, length = 1 + File[start] * 4;
            file.RemoveRange(start, length);
            foreach (var other in locations)
                if (other.CacheHandle > start) other.CacheHandle -= length;
        }
        place.CacheHandle = -1;
        if (table.Count > 0)
        {
            place.CacheHandle = file.Count;
            file.Add((byte)table.Count);
            foreach (var line in table)
                file.AddRange([(byte)line.Code, (byte)(line.Code >> 8), (byte)line.Quality, (byte)line.Count]);
        }
        File = [.. file];
    }

    /// <summary>
    /// Whether an item can go into the open table: a line of its code and quality takes it, and a
    /// new line needs room under the count byte's 255 lines.
    /// </summary>
    public bool CanPut(Location place, List<Location> locations, StoreTable table, int code, int quality, OriginalBehaviour behaviour) =>
        table.Exists(e => e.Code == code && e.Quality == (byte)quality) || table.Count < byte.MaxValue;
}
