/*
 * Plays Baphomet's offer: Run takes the six key items, shows eight picture-and-text pairs, then
 * offers accepting or refusing. Accepting raises five attributes and their maximums by 5, adds to
 * the purse and adjusts reputation before going to card 12. Refusing plays the ending film,
 * adjusts reputation by more and lands in the nearest city's inn at card 29. Both paths call
 * TheCastleMoves, which clears the current site and places the castle on a neighbouring empty
 * site, and GoToTheNearestCity, which sets the current location.
 */
using Jalleren.Core.World;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 359: Baphomet's offer to glut the Last Castle with plagues.</summary>
public sealed class BaphometsPlagues : Card
{
    private const int Picture = 265;
    private const int Head = 264;
    private const int TreeOfLife = 291;
    private const int BurningSea = 276;
    private const int Wormwood = 282;
    private const int Darkness = 288;
    private const int Locusts = 335;
    private const int DemonLancers = 334;
    private const int Inn = 342;
    private const int EmptySiteIcon = 4;
    private const int LastCastleIcon = 23;
    private const int LastCastleArrival = 344;
    private const int NothingHere = 98;
    private const int FallbackCity = 34;
    private const int Cities = 92;

    private static readonly int[] Keys = [140, 141, 142, 143, 144, 145];

    public override int Number => 359;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.PassHours(6);
        foreach (int key in Keys) c.TakeItem(-2, key);
        c.Variables.Chosen[0] = c.Leader;

        int[] lines = [
            Head, TreeOfLife, BurningSea, Wormwood, Darkness, Locusts, DemonLancers, Picture];
        // Picture i pairs with text slot i, so the eight entries cover text slots 0 to 7, and
        // reordering the array changes which picture goes with which text.
        for (int slot = 0; slot < lines.Length; slot++)
        {
            ShowPicture(c, lines[slot]);
            c.Screen.Text(slot, TextFrame.OnPicture);
        }

        c.Next = Number;
        CardMenu menu = Menu(c, 8, true);
        menu.Enable(0, 1);
        c.SetCardItems();
        c.SetCardSaints();

        return menu.Run([
            new(_ => AcceptTheGift(c), OptionHint.Saying("Success is assured.", -2)),
            new(_ => Refuse(c), OptionHint.Saying("You can always encounter the unknown", -2)),
        ]);
    }

    private static void AcceptTheGift(CardContext c)
    {
        Attribute[] all =
            [Attribute.Strength, Attribute.Endurance, Attribute.Perception,
                Attribute.Agility, Attribute.Intelligence];

        foreach (Attribute attribute in all) c.AddAttribute(-2, (int)attribute, 5);
        foreach (Attribute attribute in all) c.AddAttributeMaximum(-2, (int)attribute, 5);
        c.State.Party.Purse = c.State.Party.Purse.Add(50, 0, 0);

        Location? place = Place(c, c.Here);
        if (place is not null) place.ArrivalCard = NothingHere;

        // With 60 locations the loop adjusts indices 0 to 59; with 200 it stops at 91.
        int cities = Math.Min(Cities, c.State.Locations.Count);
        for (int city = 0; city < cities; city++)
            c.AdjustReputation(city, 20, 20);

        c.Screen.Text(11, TextFrame.OnPicture);

        TheCastleMoves(c);
        c.PassHours(2);
        int nearest = GoToTheNearestCity(c);
        // A -1 from NearestCity still leaves the party at FallbackCity, but no reputation is
        // adjusted for it.
        if (nearest != -1) c.AdjustReputation(nearest, 50, 50);

        c.Next = 12;
    }

    private void Refuse(CardContext c)
    {
        c.Screen.Text(10, TextFrame.BlankPage);

        if (c.Film(Films.Ending)) Show(c, Picture);

        TheCastleMoves(c);
        int nearest = GoToTheNearestCity(c);
        if (nearest != -1) c.AdjustReputation(nearest, 50, 50);

        int cities = Math.Min(Cities, c.State.Locations.Count);
        for (int city = 0; city < cities; city++)
            c.AdjustReputation(city, 40, 40);

        c.GiveReward(99);
        // LoadCity runs only for a found city; with -1 the location stays at FallbackCity as
        // GoToTheNearestCity set it.
        if (nearest != -1) c.LoadCity(nearest);

        ShowPicture(c, Inn);
        c.Screen.Text(9, TextFrame.OnPicture);
        c.Next = 29;
        c.PassHours(2);
    }

    /// <summary>The Castle moves to the next empty site, else to the one four places back.</summary>
    private static void TheCastleMoves(CardContext c)
    {
        Location? here = Place(c, c.Here);
        if (here is not null)
        {
            here.ArrivalCard = NothingHere;
            here.Icon = EmptySiteIcon;
        }

        // Example: at site 10, site 11 is tried first; if it is missing or lacks the empty-site
        // icon, site 6 is tried. If neither qualifies, the castle is placed nowhere, though site
        // 10 has already been cleared.
        Location? next;
        Location? toEast = Place(c, c.Here + 1);
        if (toEast is not null && toEast.Icon == EmptySiteIcon) next = toEast;
        else
        {
            Location? west = Place(c, c.Here - 4);
            next = west is not null && west.Icon == EmptySiteIcon ? west : null;
        }

        if (next is not null)
        {
            next.Icon = LastCastleIcon;
            next.ArrivalCard = LastCastleArrival;
            next.EncounterCard = NothingHere;
        }
    }

    private static int GoToTheNearestCity(CardContext c)
    {
        int nearest = c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);
        // FallbackCity is stored when NearestCity returns -1, but the raw result is returned so
        // callers can tell the two cases apart.
        c.State.CurrentLocation = nearest == -1 ? FallbackCity : nearest;
        return nearest;
    }

    private static Location? Place(CardContext c, int loc) =>
        loc >= 0 && loc < c.State.Locations.Count ? c.State.Locations[loc] : null;
}
