using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Jalleren.Core;

namespace Jalleren.Persistence;

/// <summary>
/// The companion file a modded game's save gets beside it (<c>DKSAVEn.MODS.JSON</c>), so the .SAV
/// itself stays one the original game loads. There a card past the original's is stored as the card
/// it was drawn from; the companion keeps the four cards as they were, the mods the game was saved
/// with and every mod it has been played with, and a hash of the .SAV it was written with, so a .SAV
/// written over since (by the original game, say) does not take a stranger's companion for its own.
/// </summary>
public static class ModdedSaves
{
    /// <summary>
    /// The mods each game has been played with, kept beside the state, since Core knows nothing of
    /// saves.
    /// </summary>
    static readonly ConditionalWeakTable<GameState, List<ModMark>> Used = new();

    /// <summary>The companion file's contents.</summary>
    sealed record Companion(string Save, string Sha256, int[] Cards, ModMark[] Mods, ModMark[] Used);

    /// <summary>The companion's name: the save's own name with <c>.MODS.JSON</c> for its extension.</summary>
    public static string CompanionOf(string saveName)
        => $"{Path.GetFileNameWithoutExtension(saveName)}.MODS.JSON".ToUpperInvariant();

    /// <summary>Whether a companion was written with this very .SAV; one that cannot be read is not.</summary>
    public static bool IsCompanionOf(string companionText, byte[] sav)
    {
        try
        {
            return JsonSerializer.Deserialize<Companion>(companionText)?.Sha256 == Hash(sav);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies a companion to a game just loaded from its .SAV: the game is marked as played with
    /// the companion's mods, and a card the .SAV holds as the one it was drawn from is put back where
    /// the mods loaded now still have it. Returns the mods the game was saved with that are not loaded
    /// now, or the problem that leaves the game loaded plain.
    /// </summary>
    public static ModdedLoad Apply(string companionText, byte[] sav, GameState state, SaveMods? mods)
    {
        Companion? companion;
        try
        {
            companion = JsonSerializer.Deserialize<Companion>(companionText);
        }
        catch (JsonException e)
        {
            return new([], $"the companion file cannot be read ({e.Message}); the game loads as a plain saved game");
        }
        if (companion?.Sha256 != Hash(sav))
            return new([], "the companion file was written with another saved game; the game loads as a plain saved game");

        MarkUsed(state, companion.Used);
        var cards = CardsOf(state);
        for (var i = 0; i < cards.Length; i++)
            if (companion.Cards[i] != cards[i] && mods is not null && mods.HasCard(companion.Cards[i]))
                cards[i] = companion.Cards[i];
        (state.CurrentCard, state.SavedCard, state.SavedCard2, state.PreviousCard) = (cards[0], cards[1], cards[2], cards[3]);
        return new([.. companion.Mods.Where(m => mods is null || !mods.Active.Any(a => a.Id == m.Id))], null);
    }

    /// <summary>The four cards a save stores, in the order of <see cref="OriginalSaves.CardFieldOffsets"/>.</summary>
    public static int[] CardsOf(GameState state)
        => [state.CurrentCard, state.SavedCard, state.SavedCard2, state.PreviousCard];

    /// <summary>Marks a game as played with these mods, from now on in every save of it.</summary>
    public static void MarkUsed(GameState state, IReadOnlyList<ModMark> mods)
    {
        var used = Used.GetOrCreateValue(state);
        foreach (var mod in mods)
            if (!used.Contains(mod)) used.Add(mod);
    }

    /// <summary>Every mod the game has been played with.</summary>
    public static IReadOnlyCollection<ModMark> ModsUsed(GameState state)
        => Used.TryGetValue(state, out var used) ? used : [];

    /// <summary>The companion of a .SAV just written under a name, with the cards as they were before it was written.</summary>
    public static string Write(GameState state, byte[] record, string name, int[] cards, IReadOnlyList<ModMark> active)
        => JsonSerializer.Serialize(new Companion(name, Hash(record), cards, [.. active], [.. ModsUsed(state)]),
            new JsonSerializerOptions { WriteIndented = true });

    static string Hash(byte[] sav) => Convert.ToHexString(SHA256.HashData(sav));
}
