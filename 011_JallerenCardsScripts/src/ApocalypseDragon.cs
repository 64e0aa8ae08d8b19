/*
 * Runs the dragon encounter as a five-option menu. Kneeling and refusing re-offer other options
 * and return to this card, attacking starts fight 110, turning back leaves, and giving up removes
 * the member held in Chosen[0] and moves on to card 12. The last two options share a hint that
 * recomputes the party's best Virtue and stores its holder in Chosen[0], which GiveUpTheChosen
 * later reads.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 351: the final encounter with the Apocalypse Dragon.</summary>
public sealed class ApocalypseDragon : Card
{
    private static readonly int Virtue = 9;

    public override int Number => 351;

    public override int Run(CardContext c)
    {
        Show(c, 315);
        // Next points back at this card unless an option overwrites it, as GiveUpTheChosen does
        // with 12.
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1);
        c.SetCardItems();
        c.SetCardSaints();
        c.PartyMaxSkill(Virtue);
        c.Variables.Chosen[0] = c.BestMember;

        Func<OptionHint> mostVirtuous = () => MostVirtuous(c);

        return menu.Run([
            new(_ => Kneel(c, menu), OptionHint.Saying("You can always encounter the unknown", -2)),
            new(_ => Attack(c), OptionHint.Saying("Enter Combat", -2)),
            new(_ => LastCastle.TurnBack(c), OptionHint.Saying("Success is assured.", -2)),
            new(_ => Refuse(c, menu), mostVirtuous),
            new(_ => GiveUpTheChosen(c), mostVirtuous),
        ]);
    }

    private static OptionHint MostVirtuous(CardContext c)
    {
        int virtue = c.PartyMaxSkill(Virtue);
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(virtue, c.BestMember);
    }

    private void Kneel(CardContext c, CardMenu menu)
    {
        menu.Offer(1, 3, 4);
        Show(c, 319);
        c.Next = Number;
    }

    private void Attack(CardContext c)
    {
        Show(c, 318);
        c.Screen.Text(4, TextFrame.OnPicture);
        LastCastle.Fight(c, 110);
    }

    private void Refuse(CardContext c, CardMenu menu)
    {
        menu.Offer(3, 0, 1, 2);
        Show(c, 320);
        c.Next = Number;
    }

    private void GiveUpTheChosen(CardContext c)
    {
        int chosen = c.Variables.Chosen[0];
        c.SetStatus(chosen, CharacterStatus.Empty);
        c.DeleteMember(chosen);
        c.PassHours(0);
        c.AddSkill(-2, Virtue, -99);
        Show(c, 314);
        c.Screen.Text(2, TextFrame.OnPicture);
        // Once the member is deleted, Chosen[0] is pointed at the leader instead of the removed
        // member's index.
        c.Variables.Chosen[0] = c.Leader;
        c.PassHours(0);

        c.Next = 12;
    }
}
