/*
 * Runs card 252, where the party stands below a cliff while the dwarf's quest is active and must
 * climb or pray its way up, then pay whatever price the dwarf names. Run builds a ten-option menu,
 * makes the most agile member the default climber and calls SetThePrice, which stores the price
 * kind in State.SavedCard and any item in State.SavedCard2. A successful climb or the right prayer
 * calls FaceTheDwarf, which swaps in the payment options and copies SavedCard into menu.Block; a
 * failed climb goes through AfterTheFall instead. PayThePrice reads SavedCard back, so SetThePrice
 * must run first. Most branches set c.Next to 252 to stay here; paying or refusing moves to card
 * 12.
 */
using System;
using Jalleren.Content.Formats.World;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 252: DwarfInTheCliff.</summary>
public sealed class DwarfInTheCliff : Card
{
    private const int CliffPicture = 331;
    // Large cavernous chamber with a trapdoor.
    private const int ChamberPicture = 248;
    // Fall
    private const int FallPicture = 65;

    // price variants
    private const int PriceRope = 7, PriceGold = 8, PricePotions = 9,
                      PriceBestItem = 10, PriceBeauty = 15;

    private const string UnknownText = "You can always encounter the unknown";

    public override int Number => 252;

    public override int Run(CardContext c)
    {
        this.Show(c, CliffPicture);
        // Defaults to staying on this card; handlers overwrite c.Next when the party moves on.
        c.Next = this.Number;

        // Without the dwarf's quest there is nothing more for us to learn.
        if (!c.Events.QuestAt(PriceBestItem, c.Here)) { c.Screen.Text(21, TextFrame.OnPicture); return 12; }

        var menu = Menu(c, 0, true);
        // Options 0 to 3 are waiting, the rope climb, the group climb and prayer, and 9 is
        // refusing; 4 to 6 stay off until FaceTheDwarf enables them.
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 9);

        // Fills name slot 0 from the detail of the event that Events.Find returns for this place,
        // with 10 passed through the PriceBestItem constant.
        c.NameToSlot(0, c.EventDetail(c.Events.Find(8, -1, c.Here, -1, PriceBestItem)), 1);
        // PartyMaxEffectiveAgility sets BestMember, and that member becomes the default climber
        // whose chance the rope hint shows.
        c.PartyMaxEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;
        // When the count of item 59 for target -2 is zero, the rope option drops from Enabled to
        // Shown.
        if (c.CountItems(-2, 59) == 0) menu[1] = OptionState.Shown;          // no rope at all
        // SetThePrice may overwrite Chosen[0] with the member who holds the best item.
        SetThePrice(c);

        // Event 83 is set here by options 5 and 6 for 720. Once it is present, the climbing
        // options are hidden and the beauty price applies: the member with the highest attribute 5
        // is chosen, and Block and SavedCard both become 15, replacing the price SetThePrice just
        // stored.
        if (c.EventAtHere(83))
        {
            c.PartyMaxAttribute(5);
            c.Variables.Chosen[0] = c.BestMember;
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 7, 8);
            menu.Set(OptionState.Enabled, 4, 5, 6, 9);
            menu.Block = PriceBeauty;
            c.State.SavedCard = PriceBeauty;
        }

        c.SetCardItems(95, 96, 101, 102);
        c.SetCardSaints(17, 68);
        // Option 3's state is replaced only when its value is nonzero, so a zero state set earlier
        // stays as it is.
        if ((byte)menu[3] != 0) menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // Entries are in option order 0 to 9. Option 6 takes the item in the selected card-item
        // slot and, like option 5, moves to card 253.
        return menu.Run(new[]
        {
            new MenuLine(_ => { c.Screen.Text(3, TextFrame.OnPicture); c.PassHours(3); c.Next = 252; }, () => OptionHint.Say("No risk."), null),
            new MenuLine(p => ClimbWithTheRope(c, menu, p), () => OptionHint.ChanceOf(Math.Clamp(c.EffectiveAgility(c.Variables.Chosen[0]) * 2, 1, 99), c.Variables.Chosen[0]), null),
            new MenuLine(p => AllClimb(c, menu, p), () => WorstClimberHint(c), null),
            new MenuLine(_ => PrayForHelp(c, menu), () => OptionHint.Say("Select a person and a saint."), null),
            new MenuLine(_ => PayThePrice(c), Unknown, null),
            new MenuLine(_ => { c.EventHere(83, 720); c.Next = 253; }, Unknown, null),
            new MenuLine(_ => { c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]); c.EventHere(83, 720); c.Next = 253; }, Unknown, () => OptionHint.Say(UnknownText)),
            new MenuLine(_ => c.PassHours(0), () => OptionHint.Say("Success is assured."), null),
            new MenuLine(_ => c.PassHours(0), () => OptionHint.Say("Success is assured."), null),
            new MenuLine(_ => RefuseAndLeave(c, menu), Unknown, null),
        });
    }

    /// <summary>"You can always encounter the unknown".</summary>
    private static OptionHint Unknown() => OptionHint.Say(UnknownText);

    /// <summary>Picks the price the dwarf asks.</summary>
    private static void SetThePrice(CardContext c)
    {
        // The three checks overlap, so a remainder of 0, 1 or 2 reaches the gold branch last and
        // leaves SavedCard at PriceGold, whatever the first two branches stored.
        int chance = c.Here % 3;
        if (chance == 0) { c.State.SavedCard = PriceRope; c.State.SavedCard2 = 0; c.NameToSlot(0, 0, 0); }   // a 40-foot rope
        if (chance >= 0 && chance <= 1) { c.State.SavedCard2 = 0; c.NameToSlot(0, 0, 0); c.State.SavedCard = PricePotions; }
        if (chance >= 0 && chance <= 2)                     // gold
        {
            c.State.SavedCard = PriceGold;
            c.Variables.Money[0] = Money.From((int)c.State.Party.Purse.Florins);
            c.Variables.Named[0] = "gold coins";
            // More than 3 florins keeps the gold price, with the whole purse as the amount. With 3
            // or fewer, control falls through to the item price.
            if (c.State.Party.Purse.Florins > 3) return;
        }

        // Otherwise the price is the item with the highest quality times rarity.
        int best = 0, worst = 0;
        // Keeps the held item with the highest Quality times Rarity among items 0 to 66. For
        // example, quality 3 and rarity 4 give 12, which beats a 10. A score of 0 never wins, so
        // best stays 0 when nothing scores.
        for (int item = 0; item < 67; item++) if (c.CountItems(-2, item) != 0)
        {
            var def = c.World.Items.Items[item];
            int score = def.Quality * def.Rarity;
            if (score > worst) { worst = score; best = item; }
        }
        // Of the living members who hold that item, the last in order becomes Chosen[0].
        for (int m = 0; m < 5; m++) if (c.Status(m) != 0 && c.CountItems(m, best) != 0) c.Variables.Chosen[0] = m;
        c.State.SavedCard2 = best;
        c.NameToSlot(0, best, 0);
        c.State.SavedCard = PriceBestItem;
    }

    /// <summary>Facing the dwarf, who names his price.</summary>
    private static void FaceTheDwarf(CardContext c, CardMenu menu)
    {
        menu.Set(OptionState.Hidden, 0, 1, 2, 3, 7, 8);
        menu.Set(OptionState.Enabled, 4, 5, 9);
        menu[6] = c.ItemsUsable();
        // Block carries the price kind (7 to 10, or 15) forward, and RefuseAndLeave treats any
        // nonzero Block as having met the dwarf.
        menu.Block = c.State.SavedCard;
    }

    private static void AfterTheFall(CardContext c, CardMenu menu)
    {
        c.Screen.Text(17, TextFrame.OnPicture);
        // Passes the number of hours HoursUntil(5) returns, then offers saints 89 and 97, which
        // PrayForHelp treats as the way to reach the dwarf.
        c.PassHours(c.HoursUntil(5));
        c.SetCardSaints(89, 97);
        menu[3] = c.SaintsUsable();
    }

    private static void ClimbWithTheRope(CardContext c, CardMenu menu, int chance)
    {
        int hero = c.Variables.Chosen[0];
        // Succeeds when the roll is at most chance, the value the rope hint shows as agility times
        // 2 clamped to 1 to 99.
        if (c.Random(100) <= chance)
        {
            c.PassHours(2);
            ShowPicture(c, ChamberPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            ShowPicture(c, CliffPicture);
            FaceTheDwarf(c, menu);
        }
        else
        {
            ShowPicture(c, FallPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            ShowPicture(c, CliffPicture);
            // Halves attribute 0, so 25 loses 12 and becomes 13.
            c.AddAttribute(hero, 0, -(c.Attribute(hero, 0) / 2));
            // Adding Random(4) minus the current value plus 1 leaves attribute 1 at Random(4) + 1.
            // For example, 40 with a roll of 2 gains -37 and becomes 3.
            c.AddAttribute(hero, 1, c.Random(4) - c.Attribute(hero, 1) + 1);
            c.PassHours(1);
            AfterTheFall(c, menu);
        }
        c.Next = 252;
    }

    private static OptionHint WorstClimberHint(CardContext c)
    {
        // Besides building the hint, this makes the least agile member Chosen[0], so the group
        // chance is the worst climber's agility times 2, clamped.
        c.PartyMinEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;
        int chance = Math.Clamp(c.EffectiveAgility(c.BestMember) * 2, 1, 99);
        return OptionHint.ChanceOf(chance);
    }

    private static void AllClimb(CardContext c, CardMenu menu, int chance)
    {
        int roll = c.Random(100);
        c.PassHours(1);
        // A single roll decides the whole group: when it is at most chance, everyone reaches the
        // dwarf.
        if (chance >= roll) { c.Screen.Text(16, TextFrame.OnPicture); FaceTheDwarf(c, menu); c.Next = 252; return; }

        // Otherwise each living member is tested against the same roll. With a roll of 50, agility
        // 20 gives 40 and that member falls, while agility 30 gives 60 and that member holds.
        // Fallers end with attribute 1 at Random(6) + 1.
        for (int p = 0; p < 5; p++) if (c.Status(p) is var hp and not 0)
        {
            if (c.EffectiveAgility(p) * 2 >= roll) continue;
            c.Variables.Chosen[0] = p;
            ShowPicture(c, FallPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            ShowPicture(c, CliffPicture);
            c.AddAttribute(p, 0, -(c.Attribute(p, 0) / 2));
            c.AddAttribute(p, 1, c.Random(6) - c.Attribute(p, 1) + 1);
        }
        AfterTheFall(c, menu);
        c.Next = 252;
    }

    private static void PrayForHelp(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // SavedCard is saved before InvokeSaint and restored after it, so the price chosen by
        // SetThePrice survives the invocation.
        int saved = c.State.SavedCard;
        int saint = c.CardSaints[c.MenuEntrySlot];
        int outcome = c.InvokeSaint(c.Variables.Chosen[0], saint);
        c.State.SavedCard = saved;

        // An outcome of -1 returns without touching c.Next and only resets the default climber.
        if (outcome == -1) { c.PartyMaxEffectiveAgility(); c.Variables.Chosen[0] = c.BestMember; return; }
        if (outcome != 0)
        {
            // Success with saint 89 or 97 brings the party to the dwarf; success with any other
            // saint shows text 1 and leaves the menu as it was.
            if (saint is 89 or 97) { c.Screen.Text(18, TextFrame.OnPicture); FaceTheDwarf(c, menu); }
            else c.Screen.Text(1, TextFrame.OnPicture);
        }
        else
        {
            // After a failure, the saints switch to 89 and 97, and Block becomes 20.
            c.Screen.Text(2, TextFrame.OnPicture);
            c.SetCardSaints(89, 97);
            menu.Block = 20;
            menu[3] = c.SaintsUsable();
        }
        c.Next = 252;
        c.PartyMaxEffectiveAgility();
        c.Variables.Chosen[0] = c.BestMember;
    }

    /// <summary>Pays the price set by <see cref="SetThePrice"/>; the dwarf opens his trapdoor.</summary>
    private static void PayThePrice(CardContext c)
    {
        // Each price kind removes its payment and finishes the quest. A SavedCard value outside
        // these five cases pays nothing, but still reaches the chamber below.
        switch (c.State.SavedCard)
        {
            case PriceRope:                                  // parting with a 40-foot rope
                c.RemoveItemStack(-2, c.State.SavedCard2);
                c.FinishQuest10(c.Here);
                c.Screen.Text(13, TextFrame.OnPicture);
                break;
            case PriceGold:                                 // parting with money
                c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
                c.FinishQuest10(c.Here);
                c.Screen.Text(12, TextFrame.OnPicture);
                break;
            case PricePotions:                              // parting with potions
                c.PartyMaxSkill(7);
                // PartyMaxSkill(7) selects BestMember, and that member's stack of SavedCard2 is
                // removed.
                c.RemoveItemStack(c.BestMember, c.State.SavedCard2);
                c.FinishQuest10(c.Here);
                c.Screen.Text(12, TextFrame.OnPicture);
                break;
            case PriceBestItem:                             // parting with the best item
                c.TakeItem(-2, c.State.SavedCard2);
                c.FinishQuest10(c.Here);
                c.Screen.Text(13, TextFrame.OnPicture);
                break;
            case PriceBeauty:                               // a beautiful woman
                c.FinishQuest10(c.Here);
                c.Screen.Text(19, TextFrame.OnPicture);
                c.PartyMaxAttribute(5);
                int him = c.BestMember;
                c.Variables.Chosen[0] = him;
                // The beauty price sets the chosen member's attribute 5 maximum to Random(4) + 4
                // and fills the current value to it.
                c.SetAttributeMaximum(him, 5, c.Random(4) + 4);
                c.SetAttribute(him, 5, c.AttributeMaximum(him, 5));
                break;
        }
        ShowPicture(c, ChamberPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.PassHours(1);
        c.Next = 12;
    }

    private static void RefuseAndLeave(CardContext c, CardMenu menu)
    {
        // The hour and text 14 are spent only after Block has been set, by FaceTheDwarf or the
        // beauty case.
        if (menu.Block != 0) { c.PassHours(1); c.Screen.Text(14, TextFrame.OnPicture); }
        c.Next = 12;
    }
}
