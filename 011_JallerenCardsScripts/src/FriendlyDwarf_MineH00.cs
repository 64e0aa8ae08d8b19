/*
 * Picks one scene based on the card the party came from, and every matched scene ends in a retreat
 * battle with Next -3. The ranges of previous cards choose between a mine-detail text, a weapon
 * gift, healing, a one-time random item gift guarded by a quest fact, and a crowd text. An
 * unmatched previous card shows nothing and returns this card's number, 231.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Items;


namespace Jalleren.Cards.Scripts;


public sealed class FriendlyDwarf_MineH00 : Card
{
    const int Picture = 207;
    const int DoorPicture = 200;
    const int CrowdPicture = 203;

    const int MineQuestTag = 12;
    const int GiftGiven = 7;   // fact kind

    public override int Number => 231;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        int from = c.State.PreviousCard;
        // 'and' binds tighter than 'or', so this matches 91 to 92, 113, or 197 to 201.
        if (from is >= 91 and <= 92 or 113 or >= 197 and <= 201)
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            // MineDetail() % 3 picks one of texts 1 to 3. A negative remainder matches no case and
            // shows none.
            switch (c.MineDetail() % 3)
            {
                case 0: c.Screen.Text (1, TextFrame.OnPicture); break;
                case 1: c.Screen.Text (2, TextFrame.OnPicture); break;
                case 2: c.Screen.Text (3, TextFrame.OnPicture); break;
            }
            Attack(c);
        }

        else if (from is >= 202 and <= 208) { GiveAWeapon(c); Attack(c); }
        else if (from is >= 209 and <= 215) { Heal(c);        Attack(c); }
        else if (from is >= 216 and <= 222)
        {
            if (!c.Events.Fact(MineQuestTag, GiftGiven, c.Here))
            {
                // The do-while draws at most ten items (tries goes from 9 down to 0) and stops
                // early at one the party has none of. If all ten draws are already owned, the last
                // one is still given.
                int tries = 9;
                int item;
                do
                {
                    item = c.RandomItemWithFlags(0x1000);
                    if (c.CountItems(-2, item) == 0) break;
                } while (tries-- != 0);
                c.AddItem(c.Leader, item);
                // Recording GiftGiven at this place under the quest tag matches the Fact check
                // above, which sends later visits to the door text instead.
                c.Events.Create(-2, c.Here, 90, 28, GiftGiven, 99, 0, 9999, 0, MineQuestTag);
                c.Screen.Text(7, TextFrame.OnPicture);
            }
            else
            {
                ShowPicture(c, DoorPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
            }
            Attack(c);
        }
        else if (from is >= 223 and <= 226 or >= 339 and <= 342)
        {
            ShowPicture(c, CrowdPicture);
            switch (c.MineDetail() % 3)
            {
                case 0: c.Screen.Text (9, TextFrame.OnPicture); break;
                case 1: c.Screen.Text (10, TextFrame.OnPicture); break;
                case 2: c.Screen.Text (11, TextFrame.OnPicture); break;
            }
            Attack(c);
        }

        return c.Next;
    }

    static void Attack(CardContext c)
    {
        c.BattleMode = BattleMode.Retreat; c.Next = -3;
    }

    /// <summary>
    /// Scans slots 0 to 4 for the first living member below the maximum of attribute 0. Finding one
    /// shows text 5 and calls AddAttribute(-2, 0, 99) once; if the loop runs out, m is 5 and text 6
    /// is shown.
    /// </summary>
    static void Heal(CardContext c)
    {
        int m = 0;
        for (; m < 5; m++)
            if (c.Status (m) is not CharacterStatus.Dead && c.Attribute(m, 0) < c.AttributeMaximum(m, 0))
            { c.Screen.Text (5, TextFrame.OnPicture); c.AddAttribute(-2, 0, 99); break; }

        if (m >= 5) c.Screen.Text (6, TextFrame.OnPicture);
    }

    /// <summary>
    /// Maps BestSkillFound to a skill flag and a weapon code. A party that already owns an item
    /// with that flag at quality 35 or more gets Heal instead. Otherwise the leader gets the weapon
    /// at quality 45 plus c.Random(10), with a count of 20 only for flag 16, and flag 32 adds two
    /// stacks of item 34 at quality 25.
    /// </summary>
    static void GiveAWeapon(CardContext c)
    {
        c.PartyBestHandWeaponSkill();
        c.Variables.Chosen[0] = (byte)c.BestMember;

        (uint skillFlag, int weapon) = (byte)c.BestSkillFound switch
        {
            0 => (1u,  8),
            1 => (2u,  10),
            2 => (8u,  16),
            3 => (4u,  20),
            4 => (16u, 23),
            _ => (32u, 29)
        };

        if (c.BestQualityWithFlags(-2, skillFlag) >= 35)
        {
            Heal(c); return;
        }

        // Chosen[0] switches from the best member to the leader, who receives the items.
        c.Variables.Chosen[0] = c.Leader;
        c.Screen.Text(4, TextFrame.OnPicture);

        GiveStack(c, weapon, c.Random(10) + 45, skillFlag == 16 ? 20 : 1);

        if (skillFlag == 32)
        {
            // skillFlag is 32 inside this branch, so the count expression yields 1.
            GiveStack(c, 34, 25, skillFlag == 16 ? 20 : 1);
            GiveStack(c, 34, 25, skillFlag == 16 ? 20 : 1);
        }
    }

    /// <summary>
    /// Copies Type and Weight from the item definition for code and casts quality and count to
    /// byte.
    /// </summary>
    static void GiveStack(CardContext c, int code, int quality, int count)
    {
        ItemDefinition d = c.State.Item(code);

        c.AddItemStack(c.Leader,
            new ItemStack(Code: code, Type: (byte)d.Type, Quality: (byte)quality, Count: (byte)count, Weight: (byte)d.Weight));
    }
}
