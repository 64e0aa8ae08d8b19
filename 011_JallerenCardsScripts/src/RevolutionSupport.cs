/*
 * Helpers shared by revolution cards: a map-position test, creation of a revolt event in the
 * politics group, and redirection of the city exit from politics facts 21 and 22 and fact value 0.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

internal static class RevolutionSupport
{
    public const int Politics = 2;
    const int RevoltEventKind = 28;

    public static bool AtFirstSidesHouse(CardContext c) =>
        c.State.MapPosition.X == 0;

    public static void NewRevoltEvent(CardContext c, int type, int hours) =>
        c.Events.Create(-2, c.Here, 90, RevoltEventKind, type, 0, 0, hours, 0, Politics);

    /// <summary>
    /// Redirects the city's exit when a revolution is closing it.
    /// </summary>
    public static int UprisingExits(CardContext c, int next)
    {
        EventLog ev = c.Events;
        int here = c.Here;
        // Later checks override earlier ones; e.g. with both facts 21 and 22, value 0 and no event
        // 62 here, 190 replaces 189.
        int sent = ev.FactValue(Politics, 0, here);
        if (ev.Fact(Politics, 21, here) && sent != -1 && !c.EventAtHere(62))
            next = 189;
        if (ev.Fact(Politics, 22, here) && ev.FactValue(Politics, 0, here) != 1 && !c.EventAtHere(62))
            next = 190;
        if (ev.Fact(Politics, 21, here) && ev.FactValue(Politics, 0, here) == -1)
            next = 128;
        if (ev.Fact(Politics, 22, here) && ev.FactValue(Politics, 0, here) == 1)
            next = 123;
        return next;
    }
}
