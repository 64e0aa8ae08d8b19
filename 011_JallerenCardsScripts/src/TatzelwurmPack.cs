/*
 * Runs the tatzelwurm card as a small state machine held in menu.Block: 0 while the pack is still
 * ahead on the road, 1 once the wurms attack, 2 after a successful scout. Run rolls whether the
 * party is ambushed at once, TheWurmsStrike moves later failures into the attack state, and the
 * handlers then escape to the map or fall into FightTheWurms. Reload records each picture it shows
 * in _cardPicture so a failed prayer can briefly show another picture and put the current one
 * back.
 */
using System; // Math.Clamp

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Tatzelwurm Pack (ordinal 273): the party meets a pack of tatzelwurms and can fight,
/// throw a potion, pray, sneak around, scout them out or ride for it.
/// </summary>
public sealed class TatzelwurmPack : Card
{
    /// <summary>Picture of every wurm attack.</summary>
    private const int AttackPicture = 358;

    /// <summary>Picture of the road itself.</summary>
    private const int RoadPicture = 286;

    /// <summary>Picture shown after scouting the pack and after a won fight.</summary>
    private const int WurmPicture = 331;

    /// <summary>The picture the card last loaded.</summary>
    private int _cardPicture;

    /// <inheritdoc />
    public override int Number => 273;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        c.Next = Number;

        var menu = Menu(c, 0, true);

        c.PartyMaxAttributePlusSkill(3, 18);
        int leader = c.BestMember;
        c.Variables.Chosen[0] = leader;

        // The check adds the leader's attribute 3, Random(10) and half of skill 18; a Random(100)
        // above it triggers the ambush unless event 79 has started. Attribute 40 and skill 20 with
        // a roll of 5 give 55.
        int check = c.Attribute(leader, 3) + c.Random(10) + c.Skill(leader, 18) / 2;
        if (c.Random(100) > check && !c.Events.Started(79))
        {
            menu.Set(OptionState.Enabled, 2, 3, 6, 8);
            c.PartyMinMountedAgility();
            c.Variables.Chosen[0] = c.BestMember;
            Reload(c, AttackPicture);
            menu.Block = 1;
        }
        else
        {
            Reload(c, RoadPicture);
            menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5, 7);
            menu.Block = 0;
        }

        c.SetCardItems(101, 102);
        // ItemsUsable and SaintsUsable overwrite whatever state options 2 and 3 were just given.
        menu[2] = c.ItemsUsable();

        c.SetCardSaints(54, 61, 131, 3);
        menu[3] = c.SaintsUsable();

        menu.Popup = () => c.SaintPopupChanceHint();
        // The item box shows the potion chance for the two potion slots and defers to
        // EmptyBoxHandler otherwise.
        menu.ItemBox = () => c.MenuSlot < 2 ? PotionHint(c) : c.EmptyBoxHandler();

        // Slots 0, 1 and 4 switch to the attack state, slot 4 leaving the potion option only
        // shown; the fight slot treats any Block other than 0, including the scouted state, as an
        // ambush. The scout hint is average skill 18 plus two thirds of average effective agility,
        // clamped to 1 to 89, so 30 and 45 give 60.
        return menu.Run(
            new MenuLine(_ =>
            {
                TheWurmsStrike(c, menu, potionLine: OptionState.Enabled);
                c.Next = 273;
            }, Unknown),
            new MenuLine(_ =>
            {
                TheWurmsStrike(c, menu, potionLine: OptionState.Enabled);
                c.Next = 273;
            }, Unknown),
            new MenuLine(p => ThrowAPotion(c, menu, p), () => OptionHint.Say("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(_ => PrayForDeliverance(c, menu), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ =>
            {
                TheWurmsStrike(c, menu, potionLine: OptionState.Shown);
                c.Next = 273;
            }, () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(p => SneakAround(c, menu, p), Unknown),
            new MenuLine(_ => FightTheWurms(c, menu.Block != 0), () => OptionHint.Say("Enter Combat", -2)),
            new MenuLine(p => ScoutItOut(c, menu, p), () => OptionHint.ChanceOf(Math.Clamp(c.PartyAverageSkill(18) + c.PartyAverageEffectiveAgility() * 2 / 3, 1, 89), -2)),
            new MenuLine(p => RideForIt(c, p), () => RideHint(c)),
            new MenuLine(_ => { })
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    private void Reload(CardContext c, int picture)
    {
        _cardPicture = picture;
        Show(c, picture);
    }

    private static OptionHint PotionHint(CardContext c)
    {
        int member = c.MenuMember;
        // Producing the hint also sets Chosen[0] to the hovered member.
        c.Variables.Chosen[0] = member;
        // Attribute 40 and skill 20 with the second potion give 40 + 10 + 21 = 71.
        return OptionHint.ChanceOf(Math.Clamp(c.Attribute(member, 3)
            + c.Skill(member, 18) / 2 + (c.MenuSlot == 0 ? 13 : 21), 1, 99), member);
    }

    private static OptionHint RideHint(CardContext c) =>
        OptionHint.ChanceOf(c.PartyGet(5) != 0 ? Math.Clamp(c.PartyMinSkill(17) * 2, 25, 99) : 0, -2);

    private void TheWurmsStrike(CardContext c, CardMenu menu, OptionState potionLine)
    {
        menu[2] = potionLine;
        menu.Set(OptionState.Enabled, 3, 6, 8);
        // Every option except 2, 3, 6 and 8 is hidden, and a second set of four saints replaces
        // the first.
        menu.Set(OptionState.Hidden, 0, 1, 4, 5, 7, 9);
        c.SetCardSaints(74, 103, 107, 121);
        menu[3] = c.SaintsUsable();
        c.PartyMinMountedAgility();
        c.Variables.Chosen[0] = c.BestMember;
        Reload(c, AttackPicture);
        menu.Block = 1;
    }

    private void ThrowAPotion(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The potion is taken before the roll, so it is spent whether or not the throw works.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            Reload(c, 189);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else if (menu.Block == 1)
        {
            c.Screen.Text(15, TextFrame.OnPicture);
            FightTheWurms(c, ambushed: true);
        }
        else
        {
            TheWurmsStrike(c, menu, potionLine: OptionState.Shown);
            c.Next = 273;
        }
    }

    private void PrayForDeliverance(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int answer = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (answer == -1)
            return;

        if (answer == 1)
        {
            Reload(c, 289);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else if (menu.Block == 1)
        {
            Reload(c, 16);
            c.Screen.Text(5, TextFrame.OnPicture);
            FightTheWurms(c, ambushed: true);
        }
        else
        {
            // Show rather than Reload is used so _cardPicture keeps the picture to restore after
            // the refusal.
            Show(c, 16);
            c.Screen.Text(5, TextFrame.OnPicture);
            Show(c, _cardPicture);
            c.Next = 273;
        }
    }

    private void SneakAround(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Success waits until hour 18 and practises skill 18 with 7 where failure passes 0.
            c.PassHours(c.HoursUntil(18));
            Reload(c, 61);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.LeaveForTheMap();
        }
        else
        {
            c.PassHours(1);
            TheWurmsStrike(c, menu, potionLine: OptionState.Shown);
            c.PracticeSkill(-2, 18, 0, 10, 0);
            c.Next = 273;
        }
    }

    private void ScoutItOut(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-2, 18, 7, 10, 0);
            c.PartyMaxSkill(18);
            c.Variables.Chosen[0] = c.BestMember;
            Reload(c, WurmPicture);
            // Next stays on this card from Run and the scouted state opens, with the party's best
            // skill 18 member as Chosen[0].
            menu.Block = 2;
            menu.Set(OptionState.Enabled, 2, 3, 5, 6, 8);
            menu.Set(OptionState.Hidden, 0, 1, 4, 7, 9);
        }
        else
        {
            TheWurmsStrike(c, menu, potionLine: OptionState.Shown);
            c.PracticeSkill(-2, 18, 0, 10, 0);
        }
    }

    private void RideForIt(CardContext c, int chance)
    {
        int roll = c.Random(100);

        // A chance of 0 skips the roll, shows the attack text and goes straight to the ambush
        // fight below.
        if (chance == 0)
        {
            Reload(c, AttackPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
        }
        else if (chance >= roll)
        {
            Reload(c, 356);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PracticeSkill(-2, 17, 1, 10, 0);
            c.LeaveForTheMap();
            return;
        }
        else
        {
            c.PartyMinSkill(17);
            c.Variables.Chosen[0] = c.BestMember;
            c.AddAttribute(c.Variables.Chosen[0], 0, -4);
            c.AddAttribute(c.Variables.Chosen[0], 1, -2);

            // Here roll is above chance; with chance 40 a roll of 45 escapes at the cost of items
            // flagged 8192, while 70 leads to the fight.
            if (roll <= 50)
            {
                c.RemoveItemsWithFlags(-2, 8192u);
                c.PassHours(2);
                Reload(c, AttackPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.PracticeSkill(-2, 17, 0, 10, 0);
                c.LeaveForTheMap();
                return;
            }

            Reload(c, AttackPicture);
            c.Screen.Text(13, TextFrame.OnPicture);
            c.PracticeSkill(-2, 17, 0, 10, 0);
        }

        FightTheWurms(c, ambushed: true);
    }

    private void FightTheWurms(CardContext c, bool ambushed)
    {
        // The battle id is 46 when ambushed and 47 otherwise; the third array value grows with
        // lore, so PartyLoreLevel 7 gives 3.
        switch (c.RunBattle(
            ambushed ? 46 : 47,
            -1,
            [59, 1, c.PartyLoreLevel() / 3 + 1, -1, 0, 0, -1, 0, 0]))
        {
            // Result 0 raises reputation at the city nearest the party's map position and gives a
            // reward.
            case 0:
                Reload(c, WurmPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(1);
                c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 1, 1);
                c.GiveReward(1);
                c.LeaveForTheMap();
                break;

            case 1:
            case 2:
                c.DropAway();
                Reload(c, 61);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;

            // Results 3 and 4 remove the member with the lowest attribute 1 and pass 3 plus
            // Random(3) hours.
            case 3:
            case 4:
                c.PartyMinAttribute(1);
                int survivor = c.BestMember;
                c.Variables.Chosen[0] = survivor;
                Reload(c, AttackPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.DeleteMember(survivor);
                c.SetStatus(survivor, default);
                c.PassHours(c.Random(3) + 3);
                c.LeaveForTheMap();
                break;
        }
    }
}
