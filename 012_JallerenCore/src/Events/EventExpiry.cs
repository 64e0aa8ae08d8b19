using Jalleren.Core.Rules;

namespace Jalleren.Core.Events;

/// <summary>
/// The expiry sweep run after time passes: every event whose end has come runs its expiry
/// handler and leaves the table.
/// </summary>
public static class EventExpiry
{
    /// <summary>The event kinds a <see cref="ExpiryHandler.Boost"/> takes back.</summary>
    private const int AttributeBoost = 72, SkillBoost = 73, PotionBonus = 74;

    /// <summary>The travel blessing's event kind, and the weapon potions it may take back.</summary>
    private const int Blessing = 75, DeadlyBlade = 105, Strongedge = 106, GreatPower = 107;

    /// <summary>Runs the handler of each ended event, in slot order, and frees it.</summary>
    public static void Run(GameState state)
    {
        var events = state.Events;
        foreach (var (slot, e) in events.All().ToList())
        {
            if (!events.HasEnded(slot)) continue;
            events.Free(slot);
            switch (e.ExpiryHandler)
            {
                case ExpiryHandler.Brew:
                    Brewing.Finish(state, e);
                    break;
                case ExpiryHandler.HirelingTerm:
                    events.Create(-2, state.CurrentLocation, 0, 71, e.Type, e.Type, 0, EventLog.Forever, 0, 0);
                    state.HirelingCount = events.Count(67);
                    break;
                case ExpiryHandler.Boost:
                    TakeBack(state, e);
                    break;
                case ExpiryHandler.DailyPolitics:
                    CityPolitics.DailyPolitics(state, e);
                    break;
                case ExpiryHandler.QuestsRunOut:
                    Quests.ResolveAt(state, e);
                    break;
                case ExpiryHandler.SabbatBegins:
                    Quests.SabbatBegins(state, e);
                    break;
                case ExpiryHandler.SabbatEnds:
                    Quests.SabbatEnds(state, e);
                    break;
            }
        }
    }

    /// <summary>
    /// Gives the party the travel blessing for another day: a running blessing is extended, and
    /// without one a new one starts.
    /// </summary>
    public static void RenewTravelBlessing(GameState state)
    {
        int slot = state.Events.Next(Blessing, 0);
        if (slot != -1) state.Events[slot]!.Extend(24);
        else state.Events.Create(-2, 0, 99, Blessing, 0, 0, (int)ExpiryHandler.TravelBlessing, 24, 1, 0);
    }

    /// <summary>Takes a boost's points back off the member it was given to.</summary>
    private static void TakeBack(GameState state, TimedEvent e)
    {
        switch (e.Kind)
        {
            case AttributeBoost:
                MemberRules.AddAttribute(state, e.Owner, e.Type, -e.Value);
                break;
            case SkillBoost:
                MemberRules.AddSkill(state, e.Owner, e.Type, -e.Value);
                break;
            case PotionBonus when state.Party.Resolve(e.Owner) is var who and >= 0 and < 5:
                var member = state.Party.Slot(who);
                member.WeaponPotions = e.Type switch
                {
                    DeadlyBlade => (byte)(member.WeaponPotions - (e.Value << 4)),
                    Strongedge or GreatPower => (byte)(member.WeaponPotions - e.Value),
                    _ => member.WeaponPotions,
                };
                break;
        }
    }
}
