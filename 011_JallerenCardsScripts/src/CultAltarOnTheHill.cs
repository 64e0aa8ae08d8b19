using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class CultAltarOnTheHill : Card
{
    public new const int CardNumber = 142;

    /// <summary>The hilltop altar: blood, candles, and the congregation.</summary>
    private const int Picture = 176;

    /// <summary>The place cleansed of the taint.</summary>
    private const int PurgedPicture = 189;

    /// <summary>A rite that fails or turns back upon itself.</summary>
    private const int FailurePicture = 16;

    /// <summary>Party bound and left on the altar.</summary>
    private const int BoundPicture = 144;

    /// <summary>Card 136 — the abandoned hamlet, where the place of cult activity is left.</summary>
    private const int AbandonedHamlet = 136;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        var menu = Menu(c, 0, true);
        menu.Enable(4, 5);
        menu[0] = c.EventAtHere(88) ? OptionState.Shown : OptionState.Enabled; // already defaced — can't try again
        // Counts across the whole party (-2). One item carrying DryTaint is enough to enable the
        // relic option.
        menu[3] = c.CountItemsWithFlags(-2, (uint)LootItemFlag.DryTaint) != 0
            ? OptionState.Enabled : OptionState.Shown;

        c.SetCardItems([102, 103, 110]);
        c.SetCardSaints([15, 111]);
        menu[1] = c.ItemsUsable();
        menu[2] = c.SaintsUsable();

        return menu.Run([
            new MenuLine(choose: () =>
            {
                // A failed defacing leaves the option shown but not selectable for the rest of
                // this visit.
                if (!DefaceTheAltar(c, DefaceChance(c).Chance)) menu[0] = OptionState.Shown;
            }, hint: () => DefaceChance(c)),
            new MenuLine(choose: (int chance) => BurnOutTheTaint(c, chance),
                hint: OptionHint.Saying("Select a person and a potion."),
                popup: () => PotionHint(c, c.MenuMember, c.MenuSlot)),
            new MenuLine(choose: () => CallASaint(c), hint: OptionHint.Saying("Select a person and a saint."),
                popup: c.SaintPopupHint),
            new MenuLine(choose: () =>
            {
                // Disabled before the roll, so the relic can be tried only once per visit,
                // whatever the result.
                menu[3] = OptionState.Shown;
                LayARelic(c, RelicChance(c).Chance);
            }, hint: () => RelicChance(c)),
            new MenuLine(choose: () =>
            {
                if (!CallForthTheDemon(c, DemonChance(c).Chance))
                {
                    menu[4] = OptionState.Shown;
                }
            }, hint: () => DemonChance(c)),
            new MenuLine(choose: () =>
            {
                c.Next = 12;
            }, hint: OptionHint.Saying("Success is assured.")),
        ]);
    }

    /// <summary>
    /// The place is cleansed: arriving here now leads to the abandoned hamlet, and the party goes there.
    /// </summary>
    private static void ThePlaceIsCleansed(CardContext c)
    {
        var homed   = c.State.Locations[c.Here];

        // Later arrivals at this location open the abandoned hamlet instead of the altar.
        homed.ArrivalCard = AbandonedHamlet;
        // |= keeps any flag bits already set on the location.
        homed.Flags      |= 4;

        c.Next = AbandonedHamlet;
    }

    /// <summary>The demon summoned upon the party, after defacing or calling upon it.</summary>
    private static void FightTheDemon(CardContext c)
    {
        var minimumLuminance = c.Random(3) + 1;
        var demonLuminance   = c.Random(5) + 4;
        // Integer division: at party lore level 8 the demon size is Random(3) + 3. Demon luminance
        // is always at least 4.
        var demonSize        = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        var result = c.RunBattle(54, c.Here + 111,
            [11, demonSize, demonLuminance, 53, minimumLuminance, 1, -1, 0, 0]);
        switch (result)
        {
            case 0: // victorious — the place purged
                ShowPicture(c, PurgedPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 1, 20, 1);
                ThePlaceIsCleansed(c);
                // Set after ThePlaceIsCleansed, so only a victory over the demon changes the icon
                // here.
                c.State.Locations[c.Here].Icon = 9;
                break;
            case 1: // the party fled
            case 2:
                c.DropAway();
                ShowPicture(c, 286);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 3: // overcome — taken for the sacrifice
                ShowPicture(c, BoundPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.WaitUntilHour(0);
                c.Next = 143; // CultistSacrifice
                break;
            case 4: // overcome — taken for the sacrifice
                ShowPicture(c, BoundPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.PracticeSkill(-2, 9, 0, -c.Random(7), 0);
                c.WaitUntilHour(0);
                c.Next = 143; // CultistSacrifice
                break;
        }
    }

    /// <summary>The chance of defacing the altar.</summary>
    private static OptionHint DefaceChance(CardContext c)
    {
        var chance = c.PartyMaxSkill(8);
        // The hint records the best member in Chosen[0] every time the chance is shown.
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    /// <summary>Defacing the altar; a famous party may draw the demon upon itself either way.</summary>
    /// <returns>Whether the attempt succeeded</returns>
    private static bool DefaceTheAltar(CardContext c, int chance)
    {
        // The 8 hours pass whether or not the defacing works.
        c.PassHours(8);

        var currentFame = c.State.Party.Fame;
        // The attempt succeeds when the roll is at or below the chance.
        if (c.Random(100) > chance)
        {
            // At fame 200 or less the demon never appears. Above that, the higher the fame, the
            // more rolls fall at or below it. The same test applies on success and on failure.
            if (currentFame > 200 && c.Random(1200) <= currentFame)
            {
                ShowPicture(c, 235);
                c.Screen.Text(1, TextFrame.OnPicture);
                FightTheDemon(c);
            }
            else
            {
                c.Screen.Text(2, TextFrame.OnPicture);
            }

            // Event 88 is created only on failure. Through the check at the start of Run, it keeps
            // option 0 shown but not selectable on later visits.
            c.Events.Create(-2, c.Here, 0, 88, 1, 99, 0, 96, 0, 0);
            return false;
        }

        if (currentFame > 200 && c.Random(1200) <= currentFame)
        {
            ShowPicture(c, 232);
            c.Screen.Text(3, TextFrame.OnPicture);
            FightTheDemon(c);
        }
        else
        {
            ShowPicture(c, PurgedPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PracticeSkill(-2, 9, 1, 10, 0);
            ThePlaceIsCleansed(c);
        }

        return true;
    }

    private static OptionHint PotionHint(CardContext c, int member, int slot)
    {
        // BurnOutTheTaint practises skill for Chosen[0], so the popup must record the member
        // before the action runs.
        c.Variables.Chosen[0] = member;
        return slot switch
        {
            0 => OptionHint.ChanceOf(System.Math.Clamp(c.Skill(member, 7) / 2 + 15, 1, 99), member),
            1 => OptionHint.ChanceOf(System.Math.Clamp(c.Skill(member, 7), 1, 99), member),
            _ => OptionHint.Say("Success is assured.", member),
        };
    }

    /// <summary>
    /// Burning out the taint with a potion: the first two potions work by chance, the third always does.
    /// </summary>
    /// <param name="c">The card context.</param>
    /// <param name="chance">The chance of the potion working</param>
    private static void BurnOutTheTaint(CardContext c, int chance)
    {
        c.PassHours(1);
        // The potion is used up before the roll, so a failed attempt still costs it.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                if (c.Random(100) <= chance)
                {
                    ShowPicture(c, PurgedPicture);
                    c.Screen.Text(11, TextFrame.OnPicture);
                    c.PracticeSkill(c.Variables.Chosen[0], 9, 1, 10, 0);
                    c.State.Locations[c.Here].ArrivalCard = 138;
                    ThePlaceIsCleansed(c);
                    break;
                }

                ShowPicture(c, 20); // it only burned fiercely
                c.Screen.Text(13, TextFrame.OnPicture);
                ShowPicture(c, Picture);
                c.Next = CardNumber;
                break;
            case 2:
                c.NameToSlot(0, 110, 0);
                ShowPicture(c, 197);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PracticeSkill(c.Variables.Chosen[0], 9, 1, 10, 0);
                ThePlaceIsCleansed(c);
                break;
        }
    }

    private static void CallASaint(CardContext c)
    {
        var target = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);

        if (target == -1)
        {
            return;
        }

        // Set here because this option has no popup to record the member.
        c.Variables.Chosen[0] = c.MenuMember;

        switch (c.MenuSlot)
        {
            case 0:
                c.NameToSlot(1, 15, 0);
                break;
            case 1:
                c.NameToSlot(1, 111, 0);
                break;
        }

        if (target != 0)
        {
            ShowPicture(c, PurgedPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(0);
            c.PracticeSkill(c.Variables.Chosen[0], 9, 1, 10, 0);
            ThePlaceIsCleansed(c);
            return;
        }

        ShowPicture(c, FailurePicture);
        c.Screen.Text(10, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(1);
        c.Next = CardNumber;
    }

    private static OptionHint RelicChance(CardContext c)
    {
        var chance = c.PartyMaxSkill(9);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    /// <summary>
    /// Laying a relic on the altar: on success skill practice and the place cleansed, on failure
    /// back out to the altar.
    /// </summary>
    private static void LayARelic(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, PurgedPicture);
            c.Screen.Text(16, TextFrame.OnPicture);
            c.PassHours(1);
            c.PracticeSkill(-2, 9, 1, 10, 0);
            ThePlaceIsCleansed(c);
            return;
        }

        ShowPicture(c, FailurePicture);
        c.Screen.Text(17, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(1);
        c.Next = CardNumber;
    }

    private static OptionHint DemonChance(CardContext c)
    {
        // Skills 60 and 50 sum to 110, which is clamped to 99.
        var chance = System.Math.Clamp(c.PartyMaxSkillSum(8, 9), 0, 99);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    /// <summary>Calling forth the demon; on success fight the demon, on failure back out to the altar.</summary>
    private static bool CallForthTheDemon(CardContext c, int chance)
    {
        // The 4 hours pass even when the calling fails.
        c.PassHours(4);

        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 234);
            c.Screen.Text(14, TextFrame.OnPicture);
            FightTheDemon(c);
            return true;
        }

        ShowPicture(c, FailurePicture);
        c.Screen.Text(15, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Next = CardNumber;
        return false;
    }
}
