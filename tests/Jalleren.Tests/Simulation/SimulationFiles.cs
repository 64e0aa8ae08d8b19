using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Content.Formats.Maps;

namespace Jalleren.Tests.Simulation;

/// <summary>A game folder the tests write: a world of 90 blank places, and the screens a card is run on.</summary>
internal sealed class SimulationFiles : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("jalleren-simulation-").FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Writes a file; folders in the name (slash-separated) are made as needed.</summary>
    public SimulationFiles With(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return this;
    }

    /// <summary>One blank city, 90 blank 58-byte places, no items, saints or formulas.</summary>
    public WorldData World()
    {
        File.WriteAllBytes(Path.Combine(Folder, "DARKLAND.CTY"), [1, .. new byte[622]]);
        File.WriteAllBytes(Path.Combine(Folder, "DARKLAND.LOC"), [90, 0, .. new byte[90 * 58]]);
        File.WriteAllBytes(Path.Combine(Folder, "DARKLAND.LST"), [0, 0, 0]);
        return WorldData.Load(new GameFiles(Folder));
    }

    /// <summary>A DARKLAND.MAP of the rows given, each row a list of run bytes (run &lt;&lt; 5 | cell).</summary>
    public static WorldMapData Map(int width, params byte[][] rows)
    {
        var file = new List<byte> { (byte)width, (byte)(width >> 8), (byte)rows.Length, (byte)(rows.Length >> 8) };
        int at = 4 + 4 * rows.Length;
        foreach (byte[] row in rows)
        {
            file.AddRange(BitConverter.GetBytes(at));
            at += row.Length;
        }
        return WorldMapData.Decode([.. file, .. rows.SelectMany(r => r)]);
    }

    /// <summary>A card screen that logs what it is told and picks the given lines in turn.</summary>
    internal sealed class Screen(params int[] picks) : ICardScreen
    {
        public List<string> Log { get; } = [];
        private int _chooses;
        public void Show(string cardName, string picture) => Log.Add("Show " + cardName);
        public void ShowPicture(string picture) { }
        public void Text(int block, TextFrame frame = TextFrame.OnPicture) => Log.Add("Text " + block);
        public int Choose(int block, IReadOnlyList<OptionState> options, Func<int, OptionHint>? hint = null) => picks[_chooses++];
        public void Tell(string message, int member = -2) => Log.Add(message);
        public void PassTime(int hours) { }
    }
}
