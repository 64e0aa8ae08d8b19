using System.Reflection;
using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core;

namespace Jalleren.Simulation.Mods;

/// <summary>The mods being played: the registry of the game's cards together with every card of every mod folder played.</summary>
public sealed class ModSet
{
    public CardRegistry Cards { get; }

    /// <summary>
    /// Every folder read, including those not played.
    /// </summary>
    public IReadOnlyList<ModFolder> Mods => _mods;
    public IReadOnlyList<ModFolder> Played => _played;
    public IReadOnlyList<MessageFile> Texts => _texts;
    public IReadOnlyList<string> Log => _log;

    private readonly List<ModFolder> _mods    = new();
    private readonly List<ModFolder> _played  = new();
    private readonly List<MessageFile> _texts = new();
    private readonly List<string> _log        = new();

    private ModSet(CardRegistry cards) => Cards = cards;

    /// <summary>The game without any mod.</summary>
    public static ModSet None() => new(new CardRegistry(Array.Empty<Assembly>()));

    /// <param name="manifests">The manifests found in the mods folder, in order of arrival.</param>
    /// <param name="log">Receives a line for every manifest and every card refused or left out; <see cref="Log"/> keeps them as well.</param>
    /// <param name="isGameMessageFile">Tells whether a file name is one of the game's message files, so no card may take that name.</param>
    public static ModSet Load(IEnumerable<ModManifest> manifests, Action<string>? log = null, Func<string, bool>? isGameMessageFile = null)
    {
        var set = new ModSet(new CardRegistry(Array.Empty<Assembly>()));

        void Line(string line) { set._log.Add(line); log?.Invoke(line); }

        var candidates = new List<ModFolder>();
        foreach (var manifest in manifests)
        {
            var folder = ModFolder.From(manifest);
            set._mods.Add(folder);
            if (folder.Problems.Count > 0)
            {
                foreach (var problem in folder.Problems) Line(problem);
                Line($"{folder.Source} is not played: {folder.Problems.Count} problem(s) above");
            }
            else if (folder.Cards.Count == 0) Line($"{folder.Source} has no cards: nothing to play");
            else candidates.Add(folder);
        }

        // A mod with any card that cannot be played is left out as a whole, and the rest are checked again.
        while (true)
        {
            // Each pass starts from a new registry holding only the game's own cards, so cards of
            // mods dropped in an earlier pass cannot satisfy links or claim numbers.
            var fresh = new CardRegistry(set.Cards.Original);
            var refused = new List<string>();
            fresh.Logger = line =>
            {
                // Refusals are recognised only by this text in the registry's log line; a line
                // without it is ignored and the card is not charged.
                if (line.Contains(" refused: ", StringComparison.Ordinal)) refused.Add(line);
            };

            var bad = new Dictionary<ModFolder, List<string>>();
            void Fault(ModFolder mod, string why)
            {
                if (!bad.TryGetValue(mod, out var list)) bad[mod] = list = new();
                list.Add(why);
            }

            // Names are compared without regard to case.
            var names = new Dictionary<string, ModFolder>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in candidates)
            {
                foreach (var definition in mod.Cards)
                {
                    // Cleared per card so that only this card's refusals are charged to its mod.
                    refused.Clear();
                    if (!fresh.Register(Card(definition, fresh), mod.Source,
                            definition.Overrides, definition.SavesAs))
                        refused.ForEach(r => Fault(mod, r));

                    if (isGameMessageFile?.Invoke(definition.Name) == true)
                        Fault(mod, $"card {definition.Number}: the name \"{definition.Name}\" is a message file of the game; give the card a name of its own");

                    // A name belongs to the first mod that uses it; two cards of one mod may carry it.
                    if (names.TryGetValue(definition.Name, out var owner) && owner != mod)
                        Fault(mod, $"card {definition.Number}: the name \"{definition.Name}\" is already a card name of {owner.Source}");
                    // TryAdd keeps the first mod as the owner.
                    names.TryAdd(definition.Name, mod);
                }
            }

            // Links are checked after every candidate is registered, so a card may lead into a
            // card of a later mod. Targets 12 and 98 are never reported.
            foreach (var mod in candidates)
                foreach (var definition in mod.Cards)
                foreach (var to in Links(definition.Pages))
                    if (!fresh.Contains(to) && to != 12 && to != 98)
                        Fault(mod, $"card {definition.Number} leads to card {to}, which no script of the game and no played mod defines");

            // Every pass either ends here or removes at least one mod, so there are at most as
            // many passes as candidates; with none left, the loop ends.
            if (bad.Count == 0) break;

            foreach (var (mod, reasons) in bad)
            {
                foreach (var reason in reasons.Distinct()) Line($"{mod.Source}: {reason}");
                // Counted after Distinct, so it matches the lines written above.
                Line($"{mod.Source} is not played: {reasons.Distinct().Count()} problem(s) above");
                candidates.Remove(mod);
            }
        }

        // The logger is attached only now, so lines from the trial passes never reach the log.
        set.Cards.Logger = Line;
        foreach (var mod in candidates)
        {
            foreach (var definition in mod.Cards)
            {
                // The last trial pass accepted these same cards in this same order.
                set.Cards.Register(Card(definition, set.Cards), mod.Source, definition.Overrides, definition.SavesAs);
                set._texts.Add(definition.Texts);
            }
            set._played.Add(mod);
        }
        return set;
    }

    private static DataCard Card(DataCardDefinition definition, CardRegistry registry)
        => new(definition.Number,
               definition.Name,
               definition.Picture,
               definition.Pages,
               definition.Texts,
               // Resolved now, against the registry as it stands.
               definition.Overrides ? registry.OriginalOf(definition.Number) : null);

    /// <summary>The card number each page or option leads into.</summary>
    private static IEnumerable<int> Links(IEnumerable<DataPage> pages)
        => pages.SelectMany(p => p.Options.Select(o => o.Next).Concat(new[] { p.Next, p.Otherwise }.OfType<CardTarget>()))
                .OfType<CardTarget.Card>()
                .Select(c => c.Number)
                .Distinct();

    /// <summary>The file name of the music each played card asks for, in the order the mods are played.</summary>
    public IEnumerable<(int Card, string File)> Music
        => _played.SelectMany(m => m.Cards.Where(c => c.MusicPath != null).Select(c => (c.Number, c.MusicPath!)));

    /// <summary>Id, name and version of every mod registered with the cards.</summary>
    public IReadOnlyList<ModMark> Marks
        => Cards.Mods.Select(m => new ModMark(m.Id, m.Name, m.Version)).ToList();
}
