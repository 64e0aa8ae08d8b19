using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>The bear's cave.</summary>
public sealed class BearCave : Card
{
    public override int Number { get { return 240; } }

    public override int Run(CardContext c)
    {
        const int cavePicture = 331;
        const int bearPicture = 199;
        const int battlePicture = 232;
        const int chestPicture = 195;
        const int chestFallsBlock = 10;
        const int tunnelBlock = 17;

        Show(c, cavePicture);
        // The arrival card is set only when the context has a current place.
        if (c.State.Here is not null) c.State.Here.ArrivalCard = 98;
        c.Next = Number;

        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 4, 5);
        if (c.IsDaylight) menu[4] = OptionState.Hidden;
        c.SetCardSaints(0, 89, 97, 128);

        c.PartyMaxSkill(18);
        // Chosen[0] and Chosen[1] hold the best members for skills 18 and 15, each read right
        // after its own PartyMaxSkill call.
        c.Variables.Chosen[0] = c.BestMember;
        c.PartyMaxSkill(15);
        c.Variables.Chosen[1] = c.BestMember;
        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.SaintBox = c.SaintPopupHint;

        static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);
        static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

        void SearchForTracks(int chance)
        {
            menu[0] = OptionState.Shown;
            // Text 1 when the roll is below the chance, text 2 otherwise.
            c.Screen.Text(c.Random(100) < chance ? 1 : 2);
        }

        void SneakIntoTheCave(int chance)
        {
            menu[1] = OptionState.Shown;
            // With chance 30, a first roll under 30 succeeds. Otherwise a fresh roll under 60
            // gives text 3 without a fight, and only if both fail is the bear fought. A chance of
            // 50 or more makes the second test always pass for rolls below 100.
            if (c.Random(100) < chance)
            {
                c.Screen.Text(5);
                menu[3] = OptionState.Enabled;
                return;
            }
            if (c.Random(100) < chance * 2) { c.Screen.Text(3); return; }
            ShowPicture(c, bearPicture);
            c.Screen.Text(4);
            ShowPicture(c, battlePicture);
            FightTheBear(15);
            c.LeaveForTheMap();
        }

        void CarryOffTheChest(int chance)
        {
            if (c.Random(100) < chance)
            {
                ShowPicture(c, chestPicture);
                c.Screen.Text(9);
                return;
            }
            // A failed carry-off uses the chest-falls block and puts the party in front of the
            // bear.
            FaceTheBear(chestFallsBlock);
        }

        void FaceTheBear(int block)
        {
            ShowPicture(c, bearPicture);
            menu.Block = block;
            menu.Set(OptionState.Hidden, 0, 1, 2, 3, 4, 5);
            menu[6] = c.SaintsUsable();
            menu.Set(OptionState.Enabled, 7, 8);
        }

        void WaitForDaylight()
        {
            // Picks a random member index below PartySize. The member survives when their
            // attribute 3 exceeds a roll; an attribute of 60 wins on rolls 0 to 59.
            int member = c.Random(c.PartySize);
            c.Variables.Chosen[0] = member;
            if (c.Attribute(member, 3) > c.Random(100))
            {
                ShowPicture(c, bearPicture);
                c.Screen.Text(6);
                ShowPicture(c, battlePicture);
                FightTheBear(15);
                c.PartyMaxSkill(18);
                // After the fight, Chosen[0] is reset to the best member for skill 18.
                c.Variables.Chosen[0] = c.BestMember;
                return;
            }
            ShowPicture(c, bearPicture);
            c.Screen.Text(7);
            // On the failed test the chosen member is set Dead before the fight starts.
            c.SetStatus(member, CharacterStatus.Dead);
            ShowPicture(c, battlePicture);
            FightTheBear(15);
        }

        void PrayToASaint()
        {
            // The saint comes from the card's saint list at the chosen menu slot. An outcome of -1
            // returns at once without leaving the map.
            int saint = c.CardSaints[c.MenuEntrySlot];
            int outcome = c.InvokeSaint(c.MenuMember, saint);
            if (outcome == -1) return;
            c.NameToSlot(1, saint);
            if (outcome != 0)
            {
                ShowPicture(c, chestPicture);
                c.Screen.Text(14);
            }
            else
            {
                ShowPicture(c, bearPicture);
                c.Screen.Text(11);
                // The party's best attribute 2 is the chance for text 12 over text 13; the fight
                // follows either way.
                int chance = c.PartyMaxAttribute(2);
                if (c.Random(100) < chance)
                {
                    c.Variables.Chosen[0] = c.BestMember;
                    c.Screen.Text(12);
                }
                else c.Screen.Text(13);
                ShowPicture(c, chestPicture);
                FightTheBear(16);
            }
            c.LeaveForTheMap();
        }

        void Flee(int chance)
        {
            c.Random(100);
            c.LeaveForTheMap();
        }

        void FightTheBear(int victoryText)
        {
            // Roll 2 with lore level 12 gives 2 + 12 / 5 + 1 = 5.
            int condition = c.Random(3) + c.PartyLoreLevel() / 5 + 1;
            // Result 0 is victory with the given text; 1 and 2 drop the party away; 3 and 4 injure
            // with block 10. Any other result does nothing here.
            switch (c.RunBattle(104, -1, 58, condition, 1, -1, 0, 0, -1, 0, 0))
            {
                case 0:
                    c.Screen.Text(victoryText);
                    c.PassHours(1);
                    c.LeaveForTheMap();
                    break;
                case 1:
                case 2:
                    c.DropAway();
                    c.LeaveForTheMap();
                    break;
                case 3:
                case 4:
                    c.Injure(-2, 1, 1, chestFallsBlock);
                    c.LeaveForTheMap();
                    break;
            }
        }

        int result = menu.Run(
            new MenuLine(p => SearchForTracks(p), delegate
            {
                // Skill 90 gives 105, clamped to 99.
                int chance = Math.Clamp(c.PartyMaxSkill(18) + 15, 0, 99);
                return OptionHint.ChanceOf(chance, c.BestMember);
            }),
            new MenuLine(p => SneakIntoTheCave(p), delegate
            {
                // Unlike tracking, this chance is not clamped.
                int chance = c.PartyMaxSkill(15);
                return OptionHint.ChanceOf(chance, c.BestMember);
            }),
            new MenuLine(_ => FaceTheBear(tunnelBlock), Unknown),
            new MenuLine(p => CarryOffTheChest(p), delegate
            {
                int chance = c.PartyAverageSkill(15);
                return OptionHint.ChanceOf(chance, -2);
            }),
            new MenuLine(_ => WaitForDaylight(), Unknown),
            new MenuLine(_ =>
            {
                c.Screen.Text(8);
                c.LeaveForTheMap();
            }, Assured),
            new MenuLine(_ => PrayToASaint(), OptionHint.Saying("Select a person and a saint.", -2)),
            new MenuLine(_ =>
            {
                ShowPicture(c, chestPicture);
                FightTheBear(16);
                c.LeaveForTheMap();
            }, Assured),
            new MenuLine(p => Flee(p), delegate
            {
                int chance = c.PartyAverageAttribute(2);
                return OptionHint.ChanceOf(chance, -2);
            }),
            new MenuLine(_ => c.PassHours(0), Assured));
        return result;
    }
}
