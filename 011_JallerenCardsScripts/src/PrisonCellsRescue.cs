using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 286: the prison cells. The prisoner may be freed by bribing the
/// guards, by force, with a potion or with a saint's help; failures lead to
/// the fight with the guards.
/// </summary>
public sealed class PrisonCellsRescue : Card
{
    private const int CellsPicture = 279;

    public override int Number => 286;

    public override int Run(CardContext c)
    {
        Show(c, CellsPicture);
        // This card is kept unless an option sets another one.
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);

        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();

        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.SaintBox = c.SaintPopupHint;

        return menu.Run(
            new MenuLine(_ => BribeTheGuards(c)),
            new MenuLine(_ => { FreeTheFriend(c); FightTheGuards(c); }),
            new MenuLine(_ => ThrowAPotion(c), () => OptionHint.Say("Select a person and a potion.")),
            new MenuLine(_ => CallOnASaint(c), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => { c.Next = c.IsDaylight ? 18 : 25; }),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => { c.Next = c.IsDaylight ? 18 : 25; }),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()));
    }

    /// <summary>
    /// Frees the prisoner held here: the prisoner's event is cleared, the
    /// joining character is remembered in spot 1 and named, and an hour passes.
    /// </summary>
    private static void FreeTheFriend(CardContext c)
    {
        // With no prisoner event here, cha is -1 and nothing is freed. A null entry leaves spot 1
        // at -1.
        int cha = c.Events.Find(77, -1, c.Here, -1, -1, -1);
        var found = c.Events[cha];
        c.Variables.Chosen[1] = found is not null ? c.CharacterJoins(found.Type) : -1;
        if (cha != -1) c.Events.Free(cha);

        c.Variables.Named[0] = c.MemberName(c.Variables.Chosen[1]);
        c.PassHours();
        c.Next = c.IsDaylight ? 18 : 25;
    }

    /// <summary>
    /// The bribe: if the purse holds enough the guards are paid and the
    /// prisoner is freed, otherwise the fight follows.
    /// </summary>
    private static void BribeTheGuards(CardContext c)
    {
        var cost = Money.From(5, 0, 0);
        // A purse equal to the cost is enough. Only a smaller one leads to the fight.
        if (c.State.Party.Purse < cost)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            FightTheGuards(c);
            return;
        }

        // The purse is charged only after the check, so it is never reduced below zero by the
        // bribe.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(cost);
        c.Screen.Text(1, TextFrame.OnPicture);
        FreeTheFriend(c);
    }

    /// <summary>
    /// A potion thrown by the chosen member: it is used up, and against its
    /// quality the prisoner is freed or the fight follows.
    /// </summary>
    private static void ThrowAPotion(CardContext c)
    {
        int member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        // Quality is read before the potion is taken, so it is the quality of the potion being
        // thrown.
        int quality = c.ItemQuality(member, c.CardItems[c.MenuSlot]);
        c.TakeItem(member, c.CardItems[c.MenuSlot]);

        // A roll at or under the potion's quality frees the prisoner.
        if (c.Random(100) <= quality)
        {
            FreeTheFriend(c);
            Card.ShowPicture(c, 288);
            c.Screen.Text(3, TextFrame.OnPicture);
        }
        else
        {
            Card.ShowPicture(c, 288);
            c.Screen.Text(4, TextFrame.OnPicture);
            FightTheGuards(c);
        }

        // This small loss comes on top of the fight's loss when the throw fails.
        c.AdjustReputation(c.Here, -1, -4);
    }

    /// <summary>
    /// A saint called on by the chosen member: if the saint helps, the
    /// prisoner is freed, otherwise the fight follows.
    /// </summary>
    private static void CallOnASaint(CardContext c)
    {
        int slot = c.CardSaints[c.MenuEntrySlot];
        int chance = c.InvokeSaint(c.MenuMember, slot);
        // A result of -1 ends the choice with nothing changed.
        if (chance == -1) return;

        c.Variables.Chosen[0] = c.MenuMember;
        c.NameToSlot(1, slot);

        // Any result other than 0 counts as the saint's help.
        if (chance != 0)
        {
            FreeTheFriend(c);
            c.NameToSlot(1, slot);
            Card.ShowPicture(c, 289);
            c.Screen.Text(5, TextFrame.OnPicture);
        }
        else
        {
            Card.ShowPicture(c, 288);
            c.Screen.Text(6, TextFrame.OnPicture);
            FightTheGuards(c);
        }

        // The cells picture is shown again after either outcome.
        Card.ShowPicture(c, CellsPicture);
    }

    /// <summary>
    /// The fight with the guards: its outcome picks the next card, and the
    /// party's standing here suffers.
    /// </summary>
    private static void FightTheGuards(CardContext c)
    {
        int rounds = c.Random(5) + 3;
        var setting = new[] { 3, 1, rounds, 0, 2, 1, -1, 0, 0 };
        // Battle 8, where the guards outside use battle 19.
        int result = c.RunBattle(8, c.Here + 111, setting);
        switch (result)
        {
            // Unlike the fight outside, no outcome leads back into the cells. Results 0 to 2 all
            // go on by day or night.
            case 0:
            case 1:
            case 2:
                c.ReportAway();
                c.ExtendEventHere(18, 30);
                c.Next = c.IsDaylight ? 18 : 25;
                break;
            case 3:
            case 4:
                c.Next = 13;
                break;
        }

        c.AdjustReputation(c.Here, -25, -15);
        // The same rule as outside: a standing of -75 or lower gives 240, otherwise 120.
        c.EventHere(17, c.HereQuery(0) <= -75 ? 240 : 120);
    }
}
