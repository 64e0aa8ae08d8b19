using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Tests.Core;

/// <summary>A small world the rule tests run in: an item table and a party of able members.</summary>
internal sealed class CoreWorld(params ItemDefinition[] items) : IGameData
{
    public IReadOnlyList<ItemDefinition> ItemDefinitions { get; } = items;

    public CityRecord LoadCity(int city) => new(city, new byte[CityRecord.Size]);

    /// <summary>A cities file of two cities, each record's size word set to its city number plus 3.</summary>
    public byte[] CityFileBytes(long offset, int length)
    {
        var file = new byte[1 + 2 * CityRecord.Size];
        file[0] = 2;
        for (int city = 0; city < 2; city++) file[1 + city * CityRecord.Size + 64] = (byte)(city + 3);
        return offset < 0 || offset >= file.Length ? [] : file.AsSpan((int)offset, (int)Math.Min(length, file.Length - offset)).ToArray();
    }

    /// <summary>A state with the given members (all able, attributes 20, maximums 20).</summary>
    public static GameState State(IRandomSource random, int members = 1, params ItemDefinition[] items)
    {
        var state = new GameState(random) { Data = new CoreWorld(items), Date = new GameDate(12, 10, 0, 1400) };
        for (int i = 0; i < members; i++)
        {
            var c = new Character { Name = $"M{i}", ShortName = $"M{i}", Status = CharacterStatus.Able };
            Array.Fill(c.Attributes, 20);
            Array.Fill(c.AttributeMaximums, 20);
            state.Party.Members.Add(c);
        }
        state.Roster.Reset(state.Party);
        return state;
    }

    /// <summary>An item row with a worth and a weight.</summary>
    public static ItemDefinition Item(int code, int value = 40, int type = 1) =>
        new(code, $"item {code}", $"i{code}", type, 0, 1, 25, value);
}

/// <summary>A random source that always gives the same share of its range.</summary>
internal sealed class FixedRandom(bool high) : IRandomSource
{
    public int Below(int n) => high ? Math.Max(n, 2) - 1 : 0;
    public void Seed(uint seed) { }
    public int Scaled(int n) => high ? Math.Max(n - 1, 0) : 0;
    public int NextRaw() => high ? 32767 : 0;
}
