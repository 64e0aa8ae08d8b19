using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jalleren.Cards;
using Jalleren.Content.Formats.Executable;
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Presentation.Battles;

namespace Jalleren.Presentation;

// Runs battles for the game and keeps what the battle package remembers
// between them: the last field, where it was viewed from, and what was
// learned about it.
public sealed class BattleScreens(GameUi ui, Func<GameState> state,
    Action<IList<ItemStack>, Money> loot = null)
{
    public const int FinishedText = 0xfd8;

    readonly GameUi _ui = ui;
    readonly Func<GameState> _state = state;
    readonly Action<IList<ItemStack>, Money> _loot = loot;  // the payout of a battle
    BattleAssets _assets;

    public GenerationProcessMemory GenerationMemory { get; init; } = new GenerationProcessMemory();
    public int LastFieldLocation { get; internal set; } = -1;
    public CursorKeyState CursorKeys { get; internal set; } = new CursorKeyState();

    public BattleScreen Current { get; private set; }

    // True while a battle is running.
    public bool Fighting { get; private set; }

    public Func<int> WorldTerrain { get; set; }

    // What the last battle paid out.
    public (IList<ItemStack> Items, Money Money)? LastLoot { get; private set; }

    // Everything the battle generator has learned about its field.
    public BattlefieldMemory Memory => _state().Battlefield;

    // Runs one battle. JALLEREN_BATTLE_REQUEST overrides the request with
    // comma separated numbers.
    public int Battle(BattleRequest request)
    {
        string mock = Environment.GetEnvironmentVariable("JALLEREN_BATTLE_REQUEST");
        if (!string.IsNullOrEmpty(mock))
        {
            // At least twelve numbers are needed. Fewer throw IndexOutOfRangeException, and a
            // non-number throws from int.Parse. For example, "1,2,3,…" gives mode 1, battlefield 2
            // and seed 3, and the next nine fill the three groups in threes.
            int[] values = mock.Split(',')
                .Select(t => int.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            request = request with
            {
                Mode = values[0],
                Battlefield = values[1],
                Seed = values[2],
                Groups = [(values[3], values[4], values[5]),
                    (values[6], values[7], values[8]), (values[9], values[10], values[11])],
            };
        }

        using var selections = _ui.UseSelectionList(() => true);

        var screen = Current = new BattleScreen(_ui, Assets, _state(), this);

        // The count goes up before the battle runs, so a battle that throws is still counted.
        Memory.BattlesFought++;
        Fighting = true;
        int result;
        try { result = screen.Run(request); }
        finally { Fighting = false; }
        LastResultCard = screen.ResultCard;

        // This clears bits 4 to 11 of the order flags after every battle. For example, 0x1FF5
        // becomes 0x1005.
        _state().BattleOrders.Flags &= ~0xff0;
        return result;
    }

    // Calls out to the rest of the game, set by the caller.
    public Action<int> CharacterSheet { get; set; }
    public Action PartyInfo { get; set; }
    public Action<TacticalBattle> Save { get; set; }
    public Action Load { get; set; }

    // A member on floor -99 of the running battle cannot be viewed; the
    // player is told so.
    public bool CannotViewMember(int member)
    {
        TacticalBattle tb;
        // This is false outside a battle, with no tactics, or for a slot outside 0 to 4. The
        // assignment to tb happens before it is indexed.
        if (!Fighting || (tb = Current?.Tactics) is null || member < 0 || member >= 5
            || tb.Battle[member].Floor != -99)
            return false;
        TellCannotView(tb, member);
        return true;
    }

    // A slot that loot skips in the running battle; the player is told so.
    public bool LootSkipsMember(int slot)
    {
        TacticalBattle tb;
        if (!Fighting || (tb = Current?.Tactics) is null
            || !BattleEnd.LootSkips(tb.Battle, slot))
            return false;
        TellCannotView(tb, slot);
        return true;
    }

    // The message shared by the two.
    void TellCannotView(TacticalBattle tb, int who)
        => new MessageBox(_ui).Show(
            CannotView(tb.Battle[who].Member?.Name ?? ""), 2500);

    // The name between two of the executable's strings.
    internal string CannotView(string name) => FarText(0x212) + name + FarText(0x222);

    internal string SurrenderQuestion => Assets.Executable.String(0x23B2);

    // "Select " and the ordinal word, read through the executable's table.
    internal string SelectOrdinal(int k)
    {
        // The table has four bytes per ordinal. The first two are a little-endian far offset, so k
        // = 1 reads at 0x26B, and bytes 0x34, 0x12 give 0x1234.
        var word = Assets.Executable.Far(0x286B, 0x267 + 4 * k, 4);
        return "Select " + FarText(word[0] | (word[1] << 8));
    }

    // "BattleResults - " and the outcome's word; anything else prints
    // nothing after the dash.
    internal static string ResultText(int result) => "BattleResults - " + result switch
    {
        0 => "victory",
        2 => "retreat",
        3 => "defeat",
        4 => "surrender",
        5 => "all dead",
        8 => "leave",
        _ => "",
    };

    // A NUL terminated string from the executable's far data.
    internal string FarText(int offset)
    {
        // At most 60 bytes are read. A string with no NUL in them is taken as all 60 bytes.
        var data = Assets.Executable.Far(0x286B, offset, 60);
        int nul = data.IndexOf((byte)0);
        return Encoding.Latin1.GetString(nul < 0 ? data : data[..nul]);
    }

    /// <summary>
    /// The assets are built on first use and kept.
    /// </summary>
    internal BattleAssets Assets => _assets ??= new BattleAssets(_ui.Assets.Files);

    // The last field generated, the view centre it was last looked at
    // from, and the positions seen.
    public GeneratedBattlefield LastField { get; internal set; }
    public (int X, int Y) ViewCentre { get; internal set; }
    public MapPoint[][] SeenPositions { get; internal set; }

    // The open battle's own view centre while one is open.
    public (int X, int Y) CurrentViewCentre => Current?.ViewCentre ?? ViewCentre;

    // The result card of the last battle. Set by Battle.
    public int LastResultCard { get; private set; }
    internal void TakeLoot(IList<ItemStack> items, Money money)
    {
        LastLoot = (items, money);
        // LastLoot is set even when no loot callback was given.
        _loot?.Invoke(items, money);
    }
}
