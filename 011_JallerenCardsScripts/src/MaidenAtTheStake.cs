
/*
 * Runs the maiden-at-the-stake encounter. Run redirects the dragon lair's arrival card, fills
 * Chosen with the stealth and speed leaders, sets menu and item state, and offers six actions.
 * Each rescue ends in SheIsSaved, which records the rescue in the dragon quest, and GoOn, which
 * leaves through 12. A failed speech or a failed distraction sets Next back to this card, a failed
 * cut-loose becomes a Fight with no ambush, and a failed sneak still leaves.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Quest encounter where a maiden is being burned at the stake.
/// </summary>
public sealed class MaidenAtTheStake : Card
{
    public const int CardNumber = 162;

    /// <summary>
    /// Success percentages for the four distraction slots, indexed by MenuSlot in DistractHint;
    /// there are as many as the item numbers passed to SetCardItems and the MenuSlot cases in
    /// DistractThem.
    /// </summary>
    private static readonly int[] PotionChances = { 27, 48, 54, 90 };

    private const string MsgName = "$Drago12";
    private const int Picture = 237;
    private const int SpeechPicture = 53;
    private const int SavedPicture = 229;
    private const int LostPicture = 121;
    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));
        c.Next = CardNumber;
        int lair = c.DragonLair();
        // The lair index is checked against the location list, so a negative or too-large result
        // from DragonLair changes no location.
        if (lair >= 0 && lair < c.State.Locations.Count)
        {
            c.State.Locations[lair].ArrivalCard = 159;
        }

        // The PartyMaxSkill and PartyMaxAttribute results are discarded here; only BestMember,
        // read right after each call, is kept for Chosen[0] and Chosen[1].
        c.PartyMaxSkill(15);
        c.Variables.Chosen[0] = c.BestMember;

        c.PartyMaxAttribute(2);
        c.Variables.Chosen[1] = c.BestMember;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(1, 2, 3, 4, 5);
        // Once dragon-quest fact 11 exists, which a failed Oratory creates, the speech option is
        // set to Shown instead of Enabled.
        menu[0] = c.Events.FactAnywhere(DragonQuest, 11) ? OptionState.Shown : OptionState.Enabled;

        c.SetCardSaints();
        c.SetCardItems(95, 96, 101, 97);
        // ItemsUsable's result is narrowed to a byte for option flag 6.
        c.State.OptionFlags[6] = (byte)c.ItemsUsable();
        // The first line recomputes OratoryChance when it runs and passes its Chance; a failed
        // speech also sets that option to Shown.
        return menu.Run(
            new MenuLine(
                () => { if (!Oratory(c, OratoryChance(c).Chance)) { menu[0] = OptionState.Shown; } },
                () => OratoryChance(c)),
            new MenuLine(
                () => Fight(c, 1),
                OptionHint.Saying("Enter Combat")),
            new MenuLine(
                chance => SneakHerAway(c, chance),
                () => StealthChance(c)),
            new MenuLine(
                chance => CutHerLoose(c, chance),
                () => SpeedChance(c)),
            new MenuLine(
                chance => DistractThem(c, chance),
                OptionHint.Saying("Select a person and a potion."),
                () => DistractHint(c)),
            new MenuLine(
                () => { ShowPicture(c, 228); c.Screen.Text(15, TextFrame.OnPicture); c.PassHours(2); GoOn(c); },
                OptionHint.Saying("Leaving her to die is hardly heroic")));

    }

    static void GoOn(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    static void SheIsSaved(CardContext c) => c.Events.Update(-1, -1, 28, 6, 1, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);

    static OptionHint OratoryChance(CardContext c)
    {
        // Integer division truncates: skill 45 plus attribute 30 gives 75 / 3 = 25 percent.
        // Evaluating this hint also overwrites Chosen[0] with the leader.
        int chance = (c.Skill(-1, 10) + c.Attribute(-1, 5)) / 3;
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    static bool Oratory(CardContext c, int chance)
    {
        ShowPicture(c, SpeechPicture);
        // The test uses <=, so a roll equal to chance still succeeds.
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PracticeSkill(-1, 10, 1, 10);
            c.PracticeSkill(-2, 9, 1, 10);
            SheIsSaved(c);
            c.PassHours(3);
            GoOn(c);
            return true;
        }

        c.Screen.Text(2, TextFrame.OnPicture);
        // Records fact 11 for the dragon quest, which Run reads to keep the speech option from
        // being Enabled again.
        c.Events.Create(-2, c.Here, 0, 28, 11, 0, 0, 26280, 0, DragonQuest);
        c.PassHours(1);
        ShowPicture(c, Picture);
        c.Next = CardNumber;
        return false;
    }

    static void Fight(CardContext c, int ambush)
    {
        int acolytes = c.Random(3) + 2;
        // The monk count grows with party lore: lore level 9 adds 9 / 4 = 2 on top of the random
        // draw plus 1.
        int monks = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        // ambush is 1 from the menu and 0 when a failed CutHerLoose forces the fight.
        int count = c.RunBattle(67, -1, 53, monks, acolytes, -1, 0, 0, -1, ambush, 0);
        // Result 0 saves her, 1 or 2 calls DropAway, and 3 or 4 costs the party its items; any
        // other result matches no case and leaves Next as it was.
        switch (count)
        {
            case 0:
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                SheIsSaved(c);
                c.PracticeSkill(-2, 9, 1, 10);
                GoOn(c);
                break;
            case 1:
            case 2:
                c.DropAway();
                ShowPicture(c, LostPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.PassHours(2);
                GoOn(c);

                break;
            case 3:
            case 4:
                ShowPicture(c, LostPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.PassHours(2);
                c.LoseItems(-2);
                GoOn(c);
                break;
        }
    }

    static OptionHint StealthChance(CardContext c)
    {
        int chance = c.PartyMaxSkill(15);
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    static void SneakHerAway(CardContext c, int chance)
    {
        // Success and failure both pass two hours and leave, so a failed sneak does not return to
        // the menu.
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-1, 15, 1, 10);
            c.PracticeSkill(-2, 9, 1, 10);
            ShowPicture(c, SavedPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            SheIsSaved(c);
        }
        else
        {
            ShowPicture(c, Picture);
            c.Screen.Text(7, TextFrame.OnPicture);
        }

        c.PassHours(2);
        GoOn(c);
    }

    static OptionHint SpeedChance(CardContext c)
    {
        int chance = c.PartyMaxAttribute(2);
        c.Variables.Chosen[1] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    static void CutHerLoose(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, SavedPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            SheIsSaved(c);
            c.PracticeSkill(-2, 9, 1, 10);
            c.PassHours(2);
            GoOn(c);
        }
        else
        {
            ShowPicture(c, Picture);
            c.Screen.Text(9, TextFrame.OnPicture);
            // On failure Fight decides the outcome, with ambush 0.
            Fight(c, 0);
        }
    }

    static void DistractThem(CardContext c, int chance)
    {
        // The chosen potion is taken before the roll, so it is used up even when the distraction
        // fails.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        // This roll uses <, unlike the other rescue rolls, so a roll equal to chance fails.
        if (c.Random(100) < chance)
        {
            // Slots outside 0 to 3 show no picture or text but still save her.
            switch (c.MenuSlot)
            {
                case 0:
                    ShowPicture(c, 20);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    break;
                case 1:
                    ShowPicture(c, 189);
                    c.Screen.Text(11, TextFrame.OnPicture);
                    break;
                case 2:
                    ShowPicture(c, 189);
                    c.Screen.Text(12, TextFrame.OnPicture);
                    break;
                case 3:
                    ShowPicture(c, 16);
                    c.Screen.Text(13, TextFrame.OnPicture);
                    break;
            }

            SheIsSaved(c);
            c.PracticeSkill(-2, 9, 1, 10);
            c.PassHours(2);
            GoOn(c);
            return;
        }

        // Failure sets Next back to this card instead of leaving.
        ShowPicture(c, Picture);
        c.Screen.Text(14, TextFrame.OnPicture);
        c.Next = CardNumber;
    }

    static OptionHint DistractHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int slot = c.MenuSlot;
        // Slot 2 gives 54, and a slot outside the table gives -1 instead of indexing the array.
        return OptionHint.ChanceOf(slot >= 0 && slot < PotionChances.Length ? PotionChances[c.MenuSlot] : -1, c.MenuMember);
    }
}
