/*
 * Models one member's prayer to a saint. The constructor decides whether the saint is listed and
 * sets the opening stake of favor. OfferMore and OfferLess move that stake, and Chance is
 * recomputed through Saints.Chance on every read. Pray rolls against that chance and deducts the
 * stake either way.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

public sealed class SaintPrayer
{
    private readonly GameState _state;

    public const int UnlistedChance = 2;

    public SaintPrayer(GameState state, int member, int saint, PrayerMode mode)
    {
        _state = state;
        Member = member;
        Saint = saint;
        Mode = mode;
        if (!Listed)
        {
            return;
        }

        var info = SaintTable.Of(saint);
        // Party prayers test bit 2 of the saint's use flags and other modes test bit 1. For an
        // unlisted saint this stays false.
        ChoosesMember = ((int)info.Use & (mode == PrayerMode.ForParty ? 2 : 1)) != 0;
        // The stake opens at the saint's minimum favor, or at zero when the member holds less than
        // that.
        Favor = DivineFavor < info.MinFavor ? 0 : info.MinFavor;
    }

    public bool Listed => Saint >= 0 && Saint < 136;
    public int Member { get; }
    public int Saint { get; }
    public PrayerMode Mode { get; }
    public bool ChoosesMember { get; }
    public int Favor { get; private set; }

    private int DivineFavor =>
        _state.Party.Slot(Member)[Attribute.DivineFavor];

    public int Chance => Listed ? Saints.Chance(_state, Member, Saint, Favor) : 0;

    /// <summary>
    /// Unlisted saints always show 99, though Pray uses UnlistedChance for them.
    /// </summary>
    public int ShownChance => Listed ? int.Clamp(Chance, 0, 99) : 99;

    public int FavorRemaining => DivineFavor - Favor;

    public bool CanPray => !Listed || Chance != 0;
    public bool PraysByMouse => Listed && CanPray;

    public bool OfferMore()
    {
        if (Chance >= 99)
        {
            return false;
        }

        // Capped at the member's divine favor, so this still returns true when the stake cannot
        // grow.
        Favor = int.Min(Favor + 1, DivineFavor);
        return true;
    }

    public bool OfferLess()
    {
        if (Favor - 1 < 0)
        {
            Favor = 0;
            return false;
        }

        Favor--;
        return true;
    }

    public bool Pray(int target, ISaintEffects effects,
                     Action<bool>? announce = null)
    {
        int chance = Listed ? Chance : UnlistedChance;
        bool succeeded = _state.Random.Below(100) <= chance;
        if (succeeded)
        {
            announce?.Invoke(true);
            if (Listed)
            {
                // Listed saints apply their help to the chosen target at the staked favor.
                effects.Help(_state, target, Saint, Favor);
            }
            else
            {
                Events.EventExpiry.RenewTravelBlessing(_state);
            }
        }
        else if (_state.Random.Below(99) < chance - 66)
        {
            // Example: at chance 80, a second draw below 14 costs half the stake, so a stake of 7
            // loses 3 here and then 7 more below.
            MemberRules.AddAttribute(_state, Member, (int)Attribute.DivineFavor,
                                     -(Favor / 2));
            announce?.Invoke(false);
        }
        else
        {
            announce?.Invoke(false);
        }

        // A man who prays forfeits what he staked either way (263E:CF4E).
        MemberRules.AddAttribute(_state, Member, (int)Attribute.DivineFavor, -Favor);
        return succeeded;
    }

    public PrayerOutcome Outcome(bool success) =>
        Mode == PrayerMode.ForParty && success
            ? PrayerOutcome.Succeeded
            : PrayerOutcome.Failed;
}

/// <summary>No saint-specific effects.</summary>
public sealed class NoSaintEffects : ISaintEffects
{
    public static readonly NoSaintEffects Instance = new();
    public void Help(GameState state, int who, int saint, int favor)
    {
    }
}
