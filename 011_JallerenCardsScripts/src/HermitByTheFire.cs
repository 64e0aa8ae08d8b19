/*
 * The hermit card opens with a two-option menu: meet him on a roll against the leader's skills, or
 * leave. A successful meeting rebuilds the same menu in place, hiding 0, 1 and 9 and enabling
 * faith, prayer, leave and one saint-lore option per party slot. It then sets Block 2 and re-runs
 * card 280. Each follow-up shows the hermit picture, applies its effect, passes time and returns
 * to the map.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class HermitByTheFire : Card
{
    private const int HermitPicture = 155;

    public override int Number => 280;

    public override int Run(CardContext c)
    {
        Show(c, 286);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1);
        NameTheHermit(c);
        // Chosen 0–3 are set to party slots 0–3, one for each of the four HearOfASaint options.
        c.Variables.Chosen[0] = 0;
        c.Variables.Chosen[1] = 1;
        c.Variables.Chosen[2] = 2;
        c.Variables.Chosen[3] = 3;
        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new(p => GoAndMeetHim(c, menu, p), () => MeetingHint(c)),
            new(_ => c.LeaveForTheMap(), () => OptionHint.Say("Success is assured.")),
            new(_ => LearnAboutTheFaith(c), NoRiskForAll),
            new(_ => PrayWithHim(c), NoRiskForAll),
            new(_ => HearOfASaint(c, 0), NoRiskForAll),
            new(_ => HearOfASaint(c, 1), NoRiskForAll),
            new(_ => HearOfASaint(c, 2), NoRiskForAll),
            new(_ => HearOfASaint(c, 3), NoRiskForAll),
            new(_ => c.Next = 12, NoRiskForAll),
            new(_ => { }));
    }

    private static OptionHint NoRiskForAll() => OptionHint.Say("No risk.");

    private static void NameTheHermit(CardContext c)
    {
        // The name is generated from the clock seed, or from 0 when no seed delegate exists.
        // Named[0] then gets the part before the first space, at most 9 characters, so "Jan Hus"
        // gives "Jan".
        c.RandomName((int)(c.State.ClockSeed?.Invoke() ?? 0), 0, 1);
        string fullName = c.Variables.Named[1];
        int space = fullName.IndexOf(' ');
        int length = Math.Clamp(space < 0 ? fullName.Length : space, 0, 9);
        c.Variables.Named[0] = fullName[..Math.Min(length, fullName.Length)];
    }

    private static OptionHint MeetingHint(CardContext c)
    {
        int member = c.Leader;
        // For skills 10, 9, 8 of 30, 30 and 40 and attribute 3 of 20, the chance is 10 + 10 + 10 +
        // 10 = 40, clamped to 0–99.
        int chance = Math.Clamp(c.Skill(member, 10) / 3 + c.Skill(member, 9) / 3
            + c.Skill(member, 8) / 4 + c.Attribute(member, 3) / 2, 0, 99);
        return OptionHint.ChanceOf(chance, member);
    }

    private static void GoAndMeetHim(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // Options 4–7 map to party slots 0–3. Empty slots are shown but not enabled.
            for (int i = 0; i < 4; i++)
                menu[4 + i] = c.Status(i) != CharacterStatus.Empty ? OptionState.Enabled : OptionState.Shown;

            menu.Set(OptionState.Enabled, 2, 3, 8);
            menu.Set(OptionState.Hidden, 0, 1, 9);
            ShowPicture(c, HermitPicture);
            // Block 2 together with Next 280 makes the card run again with the post-meeting menu.
            menu.Block = 2;
            c.Next = 280;
        }
        else
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
    }
    private static void LearnAboutTheFaith(CardContext c)
    {
        ShowPicture(c, HermitPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        // -2 is passed as the member argument for skill 8 practice.
        c.PracticeSkill(-2, 8, 1, 15, 1);
        c.PassHours(c.HoursUntil(12));
        c.LeaveForTheMap();
    }

    private static void PrayWithHim(CardContext c)
    {
        ShowPicture(c, HermitPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        c.AddAttribute(-2, 6, 25);
        c.PassHours(c.HoursUntil(12) + 24);
        c.LeaveForTheMap();
    }

    private static void HearOfASaint(CardContext c, int member)
    {
        int saint = c.Random(136);
        ShowPicture(c, HermitPicture);
        if (c.KnowsSaint(member, saint))
            c.Screen.Text(6, TextFrame.OnPicture);
        else
        {
            c.LearnSaint(member, saint);
            c.Screen.Text(5, TextFrame.OnPicture);
        }
        // The modulo keeps the wait below 25 hours. If HoursUntil(12) is 3, then 27 % 25 gives 2.
        // If it is 0, the wait is 24.
        c.PassHours((c.HoursUntil(12) + 24) % 25);
        c.LeaveForTheMap();
    }
}
