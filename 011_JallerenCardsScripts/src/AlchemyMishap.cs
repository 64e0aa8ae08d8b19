using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB5</c> — an alchemical mishap at an inn room
/// (<c>0x1D</c>/<c>0x1E</c>), the slum lodging (<c>0x23</c>), the
/// village inn (<c>0x89</c>) or elsewhere.
///
/// <para>If the mishap hurt the party, everyone loses health. At an
/// inn room or the slum lodging reputation drops and the damages
/// must be settled: <b>pay</b> them, or <b>refuse</b> at a further
/// loss of reputation and alchemy skill. At the village inn a harmful
/// mishap turns the place's arrival card to <c>0x88</c>; elsewhere
/// the party simply leaves for the road.</para>
/// </summary>
public sealed class AlchemyMishap : Card
{
    public override int Number => 0xB5;

    private const int Picture = 189;
    private const int InnRoom = 0x1D;
    private const int InnRoomAtNight = 0x1E;
    private const int SlumLodging = 0x23;
    private const int VillageInn = 0x89;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        int cardBefore = c.State.PreviousCard;
        // A nonzero type-81 event at the place index from MishapPlace means the party was hurt.
        bool hurt = c.Events.ValueOfTypeAt(81, MishapPlace(cardBefore), c.Here) != 0;

        switch (cardBefore)
        {
            case InnRoom:
            case InnRoomAtNight:
                if (hurt)
                {
                    EverybodyHurt(c);
                    // The two numbers differ for a hurt and an unhurt party: -9 minus a roll
                    // against the cap -20, or -6 minus a roll against -16.
                    c.AdjustReputation(c.Here, -9 - c.Random(0x09), -20);
                    // Example: a roll of 4 and a query of 3 give (4 + 3) × 9 = 63, kept between 1
                    // and 3000.
                    int loss = (c.Random(0x0B) + c.HereQuery(2)) * 0x09;
                    c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(0,
                        Math.Clamp(loss, 1, 3000), 0);
                    // OptionsBlock picks the settlement text: 0 for a hurt party, 2 for an unhurt
                    // one.
                    c.OptionsBlock = 0;
                }
                else
                {
                    c.AdjustReputation(c.Here, -6 - c.Random(0x09), -16);
                    c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(0, 0,
                        c.HereQuery(2) * InnRoomAtNight);
                    c.OptionsBlock = 2;
                }
                return SettleWithTheInnkeeper(c);

            case SlumLodging:
                if (hurt) EverybodyHurt(c);
                c.AdjustReputation(c.Here, -6 - c.Random(0x09), -16);
                c.OptionsBlock = hurt ? 0 : 2;
                c.Screen.Text(hurt ? 7 : 3, TextFrame.BlankPage);
                return SettleWithTheInnkeeper(c);

            case VillageInn:
                if (hurt)
                {
                    // If there is no current place, the arrival card and icon stay as they are;
                    // the party is still hurt.
                    if (c.State.Here is { } here)
                    {
                        here.ArrivalCard = 0x88;
                        here.Icon = 9;
                    }
                    EverybodyHurt(c);
                    c.Screen.Text(4, TextFrame.BlankPage);
                }
                else c.Screen.Text(5, TextFrame.BlankPage);
                return 12;

            default:
                if (hurt)
                {
                    EverybodyHurt(c);
                    c.Screen.Text(1, TextFrame.BlankPage);
                }
                else c.Screen.Text(3, TextFrame.BlankPage);
                // Clearing the current location sends the party onto the road (card 12).
                c.State.CurrentLocation = -1;
                return 12;
        }
    }

    // The place the mishap event is looked up at.
    private static int MishapPlace(int cardBefore) => cardBefore switch
    {
        InnRoom or InnRoomAtNight => 0, SlumLodging => 3,
        VillageInn => 2, _ => 1,
    };

    /// <summary>Everyone present loses health.</summary>
    private static void EverybodyHurt(CardContext c)
        => c.AddAttribute(-2, 1, -3);

    /// <summary>
    /// The bill for the damages — pay it, or refuse.
    /// </summary>
    private int SettleWithTheInnkeeper(CardContext c)
    {
        Jalleren.Core.Economy.Money damages = c.Variables.Money[0];
        CardMenu menu = Menu(c, null);
        menu.Enable(0, 1);
        // When the purse is short of the bill, paying is shown but cannot be chosen; refusing is
        // always open.
        menu[0] = c.State.Party.Purse < damages ? OptionState.Shown : OptionState.Enabled;
        menu.EachRound = () => menu.Block = c.OptionsBlock;

        return menu.Run(
            new MenuLine(() => PayTheDamages(c, damages),
                () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => RefuseToPay(c),
                () => OptionHint.Say("Success is assured.", c.Leader)));
    }

    private static void PayTheDamages(CardContext c, Jalleren.Core.Economy.Money damages)
    {
        c.State.Party.Purse = c.State.Party.Purse.Subtract(damages);
        c.Screen.Text(6);
        c.PassHours(2);
        // Leaving goes to card 9 by day and card 10 at night.
        c.Next = c.IsDaylight ? 9 : 10;
    }

    private static void RefuseToPay(CardContext c)
    {
        // The type-81 event is always looked up at place 0 here, whichever card came before.
        if (c.Events.ValueOfTypeAt(81, 0, c.Here) == 0)
        {
            // No event: -33 reputation and -1 to skill 9. With the event: -89 and -5.
            c.AdjustReputation(c.Here, -33, -33);
            c.AddSkill(-1, 9, -1);
        }
        else
        {
            c.AdjustReputation(c.Here, -89, -89);
            c.AddSkill(-1, 9, -5);
        }
        c.PassHours(2);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
