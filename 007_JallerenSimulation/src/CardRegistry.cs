using System.Reflection;
using Jalleren.Cards;

namespace Jalleren.Simulation;

/// <summary>Where a card came from. <see cref="Game"/> is the game's own, named by nothing.</summary>
public sealed record CardSource(string Id, string Name, string Version)
{
    public static readonly CardSource Game = new("", "the game", "");

    public bool IsGame => Id.Length == 0;

    public override string ToString() => IsGame ? Name
        : Version.Length > 0 ? $"mod \"{Name}\" {Version} ({Id})"
        : $"mod \"{Name}\" ({Id})";
}

/// <summary>A card a mod added or replaced: the card itself, whose it is, and the original number a save names for it.</summary>
public sealed record RegisteredCard(Card Card, CardSource Source, int SavesAs);

/// <summary>
/// The cards: the game's own, found in its script assemblies, and those mods register. A mod's card
/// is found in the original's place where one is registered; new cards live above <see cref="LastOriginalCard"/>,
/// and a save names <see cref="SavedNumberOf"/> in such a card's place. What registration decided lives in <see cref="Log"/>.
/// </summary>
public sealed class CardRegistry
{
    public const int LastOriginalCard = 365;
    public const int LastModCard = 32767;

    public CardRegistry(params Assembly[] scriptAssemblies)
    {
        // Without assemblies the Card assembly is scanned. Only concrete Card subclasses with a
        // parameterless constructor count, and ToDictionary throws if two share a Number.
        _original = (scriptAssemblies.Length > 0 ? scriptAssemblies : [typeof(Card).Assembly])
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(Card)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (Card)Activator.CreateInstance(t)!)
            .ToDictionary(c => c.Number);
    }

    public CardRegistry(IReadOnlyDictionary<int, Card> original)
    {
        // A copy, so later changes to the caller's dictionary do not reach the registry.
        _original = original.ToDictionary();
    }

    private readonly Dictionary<int, Card> _original;
    private readonly Dictionary<int, RegisteredCard> _mods = [];
    private readonly List<string> _log = [];

    /// <summary>One line per registration decision, taken as the loader takes it. Set before anything registers.</summary>
    public Action<string>? Logger { get; set; }

    public IReadOnlyList<string> Log => _log;

    public IReadOnlyDictionary<int, Card> Original => _original;

    public IReadOnlyDictionary<int, RegisteredCard> ModCards => _mods;

    public bool HasModCards => _mods.Count > 0;

    /// <summary>
    /// Distinct by record equality, so a mod with several cards is listed once.
    /// </summary>
    public IReadOnlyList<CardSource> Mods => _mods.Values.Select(r => r.Source).Distinct().ToList();

    /// <summary>
    /// The union counts an override once: 300 originals, 2 overrides and 1 new card give 301.
    /// </summary>
    public int Count => _original.Keys.Union(_mods.Keys).Count();

    public Card? Find(int number)
    {
        // A mod's card at a number always wins over the game's own.
        return _mods.TryGetValue(number, out RegisteredCard? mod) ? mod.Card : _original.GetValueOrDefault(number);
    }

    public bool Contains(int number) => _mods.ContainsKey(number) || _original.ContainsKey(number);

    public Card? OriginalOf(int number) => _original.GetValueOrDefault(number);

    /// <summary>The number a save names for the game's code where <paramref name="number"/> is a mod's: itself, or the slot it borrows.</summary>
    public int? SavedNumberOf(int number)
    {
        // Numbers up to 365, negatives included, are saved as they are. Above that, only a
        // registered mod card has a saved number; others give null.
        if (number > LastOriginalCard)
        {
            return _mods.TryGetValue(number, out RegisteredCard? mod) ? mod.SavesAs : null;
        }

        return number;
    }

    /// <summary>
    /// Negative numbers include QuitGame and every battle code.
    /// </summary>
    public static bool IsReserved(int number) => number == CardDispatcher.OverlandMap
        || number == CardDispatcher.QuitGame
        || number == CardDispatcher.EndOfGame
        || number < 0; // battles are decided by the action, never by a card at their number

    public bool Register(Card card, CardSource source, bool overrideOriginal = false, int? savesAs = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(source);

        int number = card.Number;

        // Checks run in this order and the first failure is the one logged. Every call writes
        // exactly one line.
        if (source.IsGame)
        {
            return Refuse(number, source, "only a mod registers cards (the game's own are found in its scripts)");
        }

        if (IsReserved(number))
        {
            return Refuse(number,
                source,
                $"{Show(number)} is not a card the game runs (the map, the end of the game or a battle or quit code)");
        }

        if (number > LastModCard)
        {
            return Refuse(number,
                source,
                $"card numbers stop at {LastModCard}");
        }

        int saves;

        if (number <= LastOriginalCard)
        {
            if (!overrideOriginal)
            {
                return Refuse(number,
                    source,
                    $"{Show(number)} is one of the game's cards: a mod replaces it only as an override (\"overrides\": true)");
            }

            if (!_original.ContainsKey(number))
            {
                return Refuse(number, source, $"the game has no card {Show(number)} to override");
            }

            saves = number;
        }
        else
        {
            if (overrideOriginal)
            {
                return Refuse(number,
                    source,
                    $"{Show(number)} is a new card (above {LastOriginalCard}), not one of the game's: it cannot be an override");
            }

            // savesAs must be 0..365 and not 98, and must be a game card. The map (12) is also
            // accepted though it is never in _original, since registering at 12 is refused but
            // saving as 12 is not.
            if (savesAs is not int s || s > LastOriginalCard || s < 0 || s == CardDispatcher.EndOfGame
                || s != CardDispatcher.OverlandMap && !_original.ContainsKey(s))
            {
                return Refuse(number,
                    source,
                    $"a new card needs \"savesAs\": one of the game's cards (0..{LastOriginalCard}, the map {CardDispatcher.OverlandMap} included) a saved game names in its place");
            }

            saves = s;
        }

        // Re-registering a number replaces the earlier mod's card, so the mod loaded last wins.
        // Refusals return before this, leaving _mods unchanged.
        RegisteredCard? replaced = _mods.TryGetValue(number, out RegisteredCard? earlier) ? earlier : null;
        _mods[number] = new RegisteredCard(card, source, saves);

        if (replaced != null)
        {
            Write($"card {Show(number)}: {source} replaces the card of {replaced.Source} (the mod loaded later wins)");
        }
        else if (number <= LastOriginalCard)
        {
            // A number missing from CardTable logs an empty name.
            Write($"card {Show(number)}: {source} overrides the game's card {CardTable.Find(number)?.Name}");
        }
        else
        {
            Write($"card {Show(number)}: added by {source} (saved games name card {Show(saves)} in its place)");
        }

        return true;
    }

    private bool Refuse(int number, CardSource source, string why)
    {
        Write($"card {Show(number)} of {source} refused: {why}");
        return false;
    }

    private void Write(string line)
    {
        _log.Add(line);
        // Log keeps every line; Logger only sees lines written after it is set.
        Logger?.Invoke(line);
    }

    /// <summary>
    /// For example, 400 shows as "400 (0x190)".
    /// </summary>
    private static string Show(int number) => number >= 0
        ? $"{number} (0x{number:X})"
        : number.ToString(); // a negative number is a battle
}
