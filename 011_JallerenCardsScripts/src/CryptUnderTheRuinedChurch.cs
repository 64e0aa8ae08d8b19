
/*
 * Runs the ruined-church card, which plays only while quest 10 is active here; otherwise it shows
 * a notice and returns 12. The menu has two layouts. Outside, options 0–2 try to get into the
 * crypt; InTheCrypt switches to options 3–5 with a new item and saint set and a nonzero Block.
 * Handlers leave for the map, finish the quest, or set c.Next to 256 so the card runs again with
 * the layout they left. _cardPicture holds the backdrop to restore after a failure picture.
 */
namespace Jalleren.Cards.Scripts;

public sealed class CryptUnderTheRuinedChurch : Card
{
    private const int RuinPicture = 286;
    private const int CryptPicture = 354;
    private const int SkeletonsPicture = 174;

    /// <summary>
    /// Current backdrop; ShowCardPicture keeps it in step with the picture shown.
    /// </summary>
    private int _cardPicture;

    public override int Number => 256;

    public override int Run(CardContext c)
    {
        _cardPicture = RuinPicture;
        Show(c, RuinPicture);
        c.Next = Number;
        if (!c.Events.QuestAt(10, c.Here))
        {
            c.Screen.Text(18, TextFrame.OnPicture);
            return 12;
        }
        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 9);
        // Finds the quest event here and copies its detail into name slot 0.
        c.Events.Find(8, -1, c.Here, -1, 10);
        c.NameToSlot(0, c.EventDetail(c.LastEvent));
        // Event 85 is placed by a failed MoveTheRubble; while it is present, option 1 is
        // downgraded to Shown.
        if (c.EventAtHere(85))
        {
            menu[1] = OptionState.Shown;
        }
        c.SetCardItems([102]);
        c.SetCardSaints([17, 53, 68]);
        menu[2] = c.ItemsUsable();
        menu[0] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        // The item box uses the potion hint only for slot 0, the single item in the outside set.
        menu.ItemBox = () => c.MenuSlot == 0 ? PotionHint(c, menu) : c.EmptyBoxHandler();
        return menu.Run
        (
            new MenuLine(_ => PrayForInsight(c), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(p => MoveTheRubble(c, menu, p), () => RubbleHint(c)),
            new MenuLine(p => BlastAWayIn(c, menu, p), () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c, menu)),
            new MenuLine(_ => TakeTheItem(c, menu), () => OptionHint.Say("You can always encounter the unknown")),
            new MenuLine(_ => AskASaintToPurify(c, menu), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(p => PurifyWithAPotion(c, menu, p), () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c, menu)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => c.LeaveForTheMap(), () => OptionHint.Say("Success is assured."))
        );
    }

    private static OptionHint PotionHint(CardContext c, CardMenu menu)
    {
        int member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        int chance = c.ItemQuality(member, c.CardItems[c.MenuEntrySlot]);
        // Any nonzero Block means the crypt layout, since the crypt paths set only 3, 4 or 12.
        // Example: quality 10 gives (10 + 5) * 2 = 30 inside; outside, with skill 8, it gives 10 +
        // 8 + 10 = 28.
        chance = menu.Block != 0 ? (chance + 5) * 2 : chance + c.Skill(member, 14) + 10;
        return OptionHint.ChanceOf(chance, member);
    }

    private static OptionHint RubbleHint(CardContext c) =>
        OptionHint.ChanceOf(c.PartyAverageAttribute(1) + c.PartyMaxSkill(14) / 2);

    private void ShowCardPicture(CardContext c, int picture)
    {
        _cardPicture = picture;
        ShowPicture(c, picture);
    }

    /// <summary>
    /// Switches to the crypt layout: options 3–5 and 9, items [110] and saints [15, 111, 43].
    /// Options 5 and 4 are then narrowed by what the party can use.
    /// </summary>
    private static void InTheCrypt(CardContext c, CardMenu menu, int block)
    {
        menu.Set(OptionState.Hidden, 0, 1, 2, 6, 7, 8);
        menu.Set(OptionState.Enabled, 3, 4, 5, 9);
        c.SetCardItems([110]);
        c.SetCardSaints([15, 111, 43]);
        menu[5] = c.ItemsUsable();
        menu[4] = c.SaintsUsable();
        menu.Block = block;
    }

    private void PrayForInsight(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }
        // Any result other than -1 and 0 counts as granted here; the menu is kept and the card
        // re-queued either way.
        if (result != 0)
        {
            ShowPicture(c, 232);
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 16);
            c.Screen.Text(1, TextFrame.OnPicture);
        }
        ShowPicture(c, _cardPicture);
        c.Next = 256;
    }

    private void MoveTheRubble(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // A success passes two hours and overrides InTheCrypt's Block 12 with 4; a failure
            // records event 85 until hour 5 and passes one hour.
            InTheCrypt(c, menu, 12);
            ShowCardPicture(c, 164);
            menu.Block = 4;
            c.PassHours(2);
        }
        else
        {
            menu[1] = OptionState.Shown;
            c.EventHere(85, c.HoursUntil(5));
            c.PassHours(1);
            ShowPicture(c, RuinPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            ShowPicture(c, _cardPicture);
        }
        c.Next = 256;
    }

    private void BlastAWayIn(CardContext c, CardMenu menu, int chance)
    {
        // The potion is consumed before the roll; on failure the party stays outside with the same
        // options.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            InTheCrypt(c, menu, 3);
            ShowCardPicture(c, 20);
        }
        else
        {
            ShowPicture(c, 19);
            c.Screen.Text(14, TextFrame.OnPicture);
            ShowPicture(c, _cardPicture);
        }
        c.Next = 256;
    }

    private void TakeTheItem(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.Leader;
        ShowPicture(c, SkeletonsPicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        // FinishQuest10 runs after the fight whatever the outcome, including outcomes that set
        // c.Next back to this card.
        FightTheSkeletons(c, menu);
        c.FinishQuest10(c.Here);
    }

    private void AskASaintToPurify(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];
        int result = c.InvokeSaint(c.MenuMember, saint);
        if (result == -1)
        {
            return;
        }
        if (result == 1)
        {
            c.FinishQuest10(c.Here);
            // Saint 43 is offered only in the crypt layout. Its outcome turns on the least agile
            // member: 10 or less shows picture 92, higher injures BestMember, read after
            // PartyMinEffectiveAgility.
            if (saint == 43)
            {
                int agile = c.PartyMinEffectiveAgility();
                c.Variables.Chosen[1] = c.BestMember;
                if (agile <= 10)
                {
                    ShowPicture(c, 92);
                    c.Screen.Text(9, TextFrame.OnPicture);
                }
                else
                {
                    c.Injure(c.BestMember, 4, 8, 12);
                    ShowPicture(c, 93);
                    c.Screen.Text(16, TextFrame.OnPicture);
                }
            }
            else
            {
                ShowPicture(c, 63);
                c.Screen.Text(6, TextFrame.OnPicture);
            }
            c.PracticeSkill(c.MenuMember, 9, 7);
            c.LeaveForTheMap();
        }
        else
        {
            // Any result other than 1 or -1 restores the crypt layout with Block 12 and re-queues
            // the card.
            InTheCrypt(c, menu, 12);
            ShowPicture(c, 16);
            c.Screen.Text(1, TextFrame.OnPicture);
            ShowCardPicture(c, CryptPicture);
            c.Next = 256;
        }
    }

    private void PurifyWithAPotion(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        if (c.Random(100) <= chance)
        {
            c.FinishQuest10(c.Here);
            ShowPicture(c, 63);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PracticeSkill(c.MenuMember, 9, 1);
            // A success queues card 12, the same value Run returns when the quest is absent,
            // rather than leaving for the map.
            c.Next = 12;
        }
        else
        {
            InTheCrypt(c, menu, 12);
            ShowPicture(c, 333);
            c.Screen.Text(15, TextFrame.OnPicture);
            ShowCardPicture(c, CryptPicture);
            c.Next = 256;
        }
    }

    private void FightTheSkeletons(CardContext c, CardMenu menu)
    {
        const int enemies = 5;

        int picture = c.Random(enemies) + 3;
        // Outcomes 0–2 leave for the map; 3 and 4 cost three hours and keep the party in the crypt
        // with Block 12.
        switch (c.RunBattle(95, -1, [45, 1, picture, -1, 0, 0, -1, 0, 0]))
        {
            case 0:
                c.PassHours(1);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case 1 or 2:
                c.PassHours(1);
                ShowPicture(c, 287);
                // Text 17 is used when DropAway returns nonzero, 10 otherwise.
                c.Screen.Text(c.DropAway() != 0 ? 17 : 10, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case 3:
                c.PassHours(3);
                InTheCrypt(c, menu, 12);
                ShowCardPicture(c, CryptPicture);
                c.Next = 256;
                break;
            case 4:
                c.PassHours(3);
                InTheCrypt(c, menu, 12);
                // Outcome 4 sets the backdrop without showing it, so the skeleton picture and text
                // appear before the crypt.
                _cardPicture = CryptPicture;
                ShowPicture(c, SkeletonsPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                ShowPicture(c, _cardPicture);
                c.Next = 256;
                break;
        }
    }
}
