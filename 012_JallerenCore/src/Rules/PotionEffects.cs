using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Randomness;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>
/// The drinkable potions: what each one does to the member who drinks it, and how long it lasts.
///
/// A potion's effect is set by its quality. Three bands pick a magnitude: up to 25, 26–35 and over 35.
/// Some potions have a fourth band over 45.
///
/// Most effects last 24 hours. The one from Essence of Grace lasts 34.
/// </summary>
public static class PotionEffects
{
    // The item flags and the potion codes.
    private const uint PotionFlag = 0x800;
    private const uint ThrownFlag = 0x1000000;
    private const int DeadlyBlade = 105;
    private const int Strongedge = 106;
    private const int GreatPower = 107;
    private const int Trueflight = 108;
    private const int Hardarmor = 109;
    private const int Transformation = 110;
    private const int Truesight = 111;
    private const int NewWind = 112;
    private const int Ironarm = 113;
    private const int Quickmove = 114;
    private const int EssenceOfGrace = 115;
    private const int Firewall = 116;

    /// <summary>
    /// True if the item is a drinkable potion rather than a thrown one.
    /// </summary>
    public static bool CanDrink(GameState state, int code) {
        // Only the low 12 bits pick the item, so codes that differ only above them look up the
        // same item.
        var flags = state.Item(code & 0xFFF).Flags;
        // A thrown potion carries the potion flag too, so both flags are tested.
        return (flags & PotionFlag) != 0 && (flags & ThrownFlag) == 0;
    }

    /// <summary>Drink the potion at a pack slot; a thrown one is ignored — it isn't drinkable.</summary>
    public static void DrinkFromPack(GameState state, int member, int index) {
        if (!CanDrink(state, state.Party.Slot(member).Pack[index].Code)) {
            return;
        }

        // Drink reads the slot's code and quality, so it must run before TakeAt empties the slot.
        Drink(state, member, index);
        Inventory.TakeAt(state, member, index);
    }

    /// <summary>
    /// The member drinks the potion at this pack slot, and the slot is NOT emptied here: the caller takes it
    /// (<see cref="Inventory.TakeAt"/>). A no-op for codes that aren't a potion handled here.
    /// </summary>
    public static void Drink(GameState state, int member, int index) {
        var who = state.Party.Slot(member);
        var slot = who.Pack[index];
        int quality = slot.Quality;
        var random = state.Random;

        // The four-band pick: the best value is taken over 45.
        int Band(int low, int middle, int high, int best) {
            // Bands are inclusive at the top: quality 25 gives low, 35 middle, 45 high, 46 best.
            return quality <= 25 ? low : quality <= 35 ? middle : quality <= 45 ? high : best;
        }

        // The bare three-band pick (no random).
        int ThreeBands(int low, int middle, int high) {
            // Everything over 35 takes high, however good the quality.
            return quality <= 25 ? low : quality <= 35 ? middle : high;
        }

        // A base plus a random roll in each band, and a flat 5 over 45.
        int Raise(int lowBase, int lowRange, int midBase, int midRange, int highBase, int highRange) {
            // Example: Raise(9, 6, 15, 7, 22, 8) at quality 30 gives 15 plus a roll under 7. Over
            // 45 the bases and ranges are ignored and the result is 5.
            return quality <= 25 ? random.Below(lowRange) + lowBase
                : quality <= 35 ? random.Below(midRange) + midBase
                : quality <= 45 ? random.Below(highRange) + highBase
                : 5;
        }

        // Deadly Blade's boost is kept in the high 4 bits of WeaponPotions, Strongedge's in the low 4.
        int deadly = who.WeaponPotions >> 4;
        // Example: WeaponPotions 0x34 gives deadly 3 and sideways 4.
        int sideways = who.WeaponPotions & 0xF;
        int quality2;

        // Drink does no drinkability check itself; codes outside 105–116 reach the default and
        // change nothing.
        switch (slot.Code & 0xFFF) {
            case DeadlyBlade:
                // 105 Deadly Blade.
                quality2 = ThreeBands(3, 4, 5);
                MemberRules.RecordPotionBonus(state, member, DeadlyBlade, quality2, 24);
                // Doses stack in the high nibble: 0x34 plus a quality-30 dose gives 0x74. The byte
                // cast drops any bits above 8.
                who.WeaponPotions = (byte)(((quality2 + deadly) << 4) + sideways);
                return;

            case Strongedge:
                // 106 Strongedge.
                quality2 = ThreeBands(3, 4, 5);
                MemberRules.RecordPotionBonus(state, member, Strongedge, quality2, 24);
                // The new dose is added to the old low nibble, so a sum over 15 carries into the
                // high nibble.
                who.WeaponPotions = (byte)((deadly << 4) + quality2 + sideways);
                return;

            case GreatPower:
                // 107 Great Power.
                quality2 = ThreeBands(14, 22, 30);
                MemberRules.RecordPotionBonus(state, member, GreatPower, quality2, 24);
                // The whole byte is raised, not one nibble: 0x12 plus 14 gives 0x20.
                who.WeaponPotions = (byte)(who.WeaponPotions + quality2);
                return;

            case Trueflight:
                // 108 Trueflight.
                quality2 = Band(14, 22, 30, 5);
                // The same amount goes to all three skills, and all three expire together after 24
                // hours.
                MemberRules.RaiseSkillTemporarily(state, member, (int)Skill.Virtue, quality2, 24);
                MemberRules.RaiseSkillTemporarily(state, member, (int)Skill.Bows, quality2, 24);
                MemberRules.RaiseSkillTemporarily(state, member, (int)Skill.MissileDevices, quality2, 24);
                return;

            case Hardarmor:
                // 109 Hardarmor.
                quality2 = Band(1, 2, 3, 5);
                // The high nibble is kept and the dose is added to the low nibble: 0x13 at quality
                // 30 gives 0x15.
                who.ArmourPotions = (byte)(((who.ArmourPotions >> 4) << 4) + quality2 + (who.ArmourPotions & 0xF));
                return;

            case Transformation: {
                // 110 Transformation: one extra florin, whatever the quality.
                var party = state.Party;
                var purse = state.Party.Purse;
                // Florins is a short, so the sum is cast back.
                purse = purse with { Florins = (short)(state.Party.Purse.Florins + 1) };
                party.Purse = purse;
                return;
            }

            case Truesight:
                // 111 Truesight.
                MemberRules.RaiseAttributeTemporarily(
                    state, member, (int)Attribute.Perception, Raise(9, 6, 15, 7, 22, 8), 24);
                return;

            case NewWind:
                // 112 New-Windness.
                MemberRules.RaiseAttributeTemporarily(
                    state, member, (int)Attribute.Endurance, Raise(6, 6, 8, 6, 10, 6), 24);
                return;

            case Ironarm:
                // 113 Ironarm.
                MemberRules.RaiseAttributeTemporarily(
                    state, member, (int)Attribute.Strength, Raise(6, 6, 8, 6, 10, 6), 24);
                return;

            case Quickmove:
                // 114 Quickness.
                MemberRules.RaiseAttributeTemporarily(
                    state, member, (int)Attribute.Agility, Raise(6, 6, 8, 8, 10, 8), 24);
                return;

            case EssenceOfGrace:
                // 115 Essence of Grace: the effect has the longer timer.
                quality2 = Raise(9, 6, 15, 7, 22, 8);
                // The heal uses the raw quality, not a band: quality 30 heals 60.
                MemberRules.HealAttribute(state, member, (int)Attribute.Strength, quality * 2);
                MemberRules.RaiseAttributeTemporarily(state, member, (int)Attribute.Endurance, quality2, 34);
                return;

            case Firewall:
                // 116 Firewall. Each dose deepens the magic shield; the dose sets its strength.
                quality2 = ThreeBands(50, 70, 90);
                // The high nibble counts Firewall doses (0x15 becomes 0x25) and the low nibble is
                // kept. The strength is replaced, so the latest dose sets it.
                who.ArmourPotions = (byte)((((who.ArmourPotions >> 4) + 1) << 4) + (who.ArmourPotions & 0xF));
                who.FirewallStrength = quality2;
                return;

            default:
                return;
        }
    }
}
