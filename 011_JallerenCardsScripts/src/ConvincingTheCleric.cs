using System;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 111: ConvincingTheCleric.</summary>
public sealed class ConvincingTheCleric : Card
{
    private const int ClergySide = 0x400;
    private const int PoliticsQuest = 2;
    /// <summary>Fact code that quests file their key sites under.</summary>
    private const int FactKind = 28;
    private const int WildernessCard = 98;

    public override int Number => (int)CardCode.ConvincingTheCleric;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Enable(0, 1, 2, 3, 4, 5);
        // Support[0] holds the side for the clergy flag 0x400.
        c.Support[0] = c.SideOf(ClergySide);
        // The standing is read once here, and the prayer line updates it through ref.
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardSaints(new[] { 61, 36, 112, 125 });
        // The state of the prayer option depends on whether the saints just set are usable.
        menu[4] = c.SaintsUsable();

        return menu.Run(
            new MenuLine((chance) => Persuade(c, chance), () => new OptionHint(100, "", c.Leader)),
            new MenuLine((chance) => Reason(c, chance), () => new OptionHint(100, "", 0)),
            new MenuLine((chance) => Donate(c, chance), () => new OptionHint(100, "", -2)),
            new MenuLine((_) => Threaten(c), () => new OptionHint(-1, "Success is assured.", c.Leader)),
            new MenuLine((_) => Pray(c, ref standing), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupChanceHint),
            new MenuLine((_) => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => Dormant(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => Dormant(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => Dormant(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine((_) => Dormant(c), OptionHint.Saying("Success is assured.", -2)));
    }

    private void Persuade(CardContext c, int chance)
    {
        c.PassHours(1);
        // A roll no greater than the chance succeeds. For example, with a chance of 100, every
        // roll of 0 to 100 succeeds.
        int roll = c.Random(100);
        if (roll <= chance)
        {
            // When the politics quest's fact 0 here is 1, the update adds +1 under the guild code.
            // Otherwise it adds -1.
            if (c.Events.FactValue(PoliticsQuest, 0, c.Here) == 1)
            {
                c.Events.Update(-2, c.Here, FactKind, c.GuildCode, 1, PoliticsQuest, EventUpdate.Add);
            }
            else
            {
                c.Events.Update(-2, c.Here, FactKind, c.GuildCode, -1, PoliticsQuest, EventUpdate.Add);
            }
            c.Screen.Text(1, TextFrame.OnPicture);
            // Skill 10 is practised with mode 7 on success and mode 0 on failure.
            c.PracticeSkill(c.Leader, 10, 7, 7, -1);
        }
        else
        {
            if (chance / 3 >= roll)
            {
                c.AdjustReputation(c.Here, -5, -5);
                c.Screen.Text(3, TextFrame.OnPicture);
            }
            else
            {
                c.AdjustReputation(c.Here, -1, -1);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            c.PracticeSkill(c.Leader, 10, 0, 7, -1);
        }
        c.Next = Number;
    }

    private void Reason(CardContext c, int chance)
    {
        c.PassHours(1);
        int roll = c.Random(100);
        if (roll <= chance)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            PracticeAll(c, 7, 3);
        }
        else
        {
            c.Screen.Text(chance / 3 >= roll ? 3 : 2, TextFrame.OnPicture);
            PracticeAll(c, 0, 3);
        }
        c.Next = Number;
    }

    /// <summary>
    /// Practises skills 9, 8 and 11 for member 0, with the same mode and percent for each.
    /// </summary>
    private static void PracticeAll(CardContext c, int mode, int percent)
    {
        c.PracticeSkill(0, 9, mode, percent, -1);
        c.PracticeSkill(0, 8, mode, percent, -1);
        c.PracticeSkill(0, 11, mode, percent, -1);
    }

    private void Donate(CardContext c, int chance)
    {
        c.PassHours(1);
        c.Screen.Text(c.Random(100) <= chance ? 4 : 5, TextFrame.BlankPage);
        c.Next = Number;
    }

    private void Threaten(CardContext c)
    {
        c.PassHours(1);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.Next = c.SavedCard;
    }

    private void Pray(CardContext c, ref int standing)
    {
        c.PassHours(1);
        int blessing = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 ends the action at once. No text is shown and Next stays on this card.
        if (blessing == -1)
        {
            return;
        }
        if (blessing == 1)
        {
            // A blessing raises the standing by five and stores it in location field 0. For
            // example, 12 becomes 17.
            standing += 5;
            c.LocationSet(c.Here, 0, standing);
            // Slots 0 and 1 show text 7, and slots 2 and 3 show text 8. Any other slot shows no
            // text.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    c.Screen.Text(7, TextFrame.BlankPage);
                    break;
                case 2:
                case 3:
                    c.Screen.Text(8, TextFrame.BlankPage);
                    break;
            }
        }
        else
        {
            c.Screen.Text(9, TextFrame.BlankPage);
        }
        c.Next = c.SavedCard;
    }

    private void Leave(CardContext c)
    {
        c.PassHours(0);
        c.Next = c.SavedCard;
    }

    private static void Dormant(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = WildernessCard;
    }
}
