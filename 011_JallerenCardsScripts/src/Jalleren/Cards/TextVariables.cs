namespace Jalleren.Cards;

using System.Text;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;

/// <summary>
/// $Name substitution in card text. A variable is a dollar sign and one word of letters and
/// digits, and its value takes its place. The text is expanded in one pass.
/// </summary>
public static class TextVariables
{
    private const byte Dollar = (byte)'$';
    private const int NamesOffset = 110;
    private const int NameSize = 32;
    private const int MonasteryIcon = 22;
    private const int LastCastleIcon = 23;
    private const int PartyAt = 40041;
    private const int SlotSize = 128;
    private const int SexAt = 3;
    private const int NameAt = 42;
    private const int MessageFileAt = 43157;
    private const int OtherCityTypeFlag = 128;

    /// <summary>Expand every $NAME in a card text. An unknown name is left as written, since
    /// an unknown variable still reads better than an empty space.</summary>
    public static byte[] Expand(byte[] text, CardContext c)
    {
        // Room for values longer than their names; the list grows past it when needed.
        var output = new List<byte>(text.Length + 64);
        var name = new List<byte>();
        var inName = false;
        foreach (var b in text)
        {
            // A zero byte ends the text, and nothing after it is read.
            if (b == 0) break;
            // A dollar sign always starts a new name. One met inside a name starts it over, and
            // the part read so far is neither evaluated nor written.
            if (b == Dollar) { name.Clear(); inName = true; }
            else if (inName && !char.IsAsciiLetterOrDigit((char)b))
            {
                // Any byte but an ASCII letter or digit ends the name, Latin-1 letters included.
                // That byte is then written after the value by the branch below, so "$he," gives
                // "she,".
                inName = false;
                output.AddRange(Evaluate(name, c));
            }

            // The dollar sign itself never goes into the name or the output.
            if (inName && b != Dollar) name.Add(b);
            else if (!inName) output.Add(b);
        }
        // A name that runs to the end of the text, or to a zero byte, is still expanded.
        if (inName) output.AddRange(Evaluate(name, c));
        return output.ToArray();
    }

    private static byte[] Evaluate(List<byte> name, CardContext c)
    {
        // Names hold only ASCII letters and digits, which Latin-1 maps one byte to one character.
        var chosen = Encoding.Latin1.GetString(name.ToArray());
        var value = Value(chosen, c);
        // An unknown name is written as it came, dollar sign and all. Text that never
        // mentioned one still reads fine, and one that did has at least shown which.
        return Encoding.Latin1.GetBytes(value ?? "$" + chosen);
    }

    /// <summary>The value of one variable, or null for a name that is not one.</summary>
    public static string? Value(string name, CardContext c)
    {
        // ChosenOneName..ChosenFiveName / NamedOneName..NamedFiveName: remembered names.
        // Chosen is a member of the party, or a citizen outside it whose name is read from
        // the message file. Named is text kept as it was given.
        for (int i = 0; i < Ordinals.Length; i++)
        {
            // These names are built from Ordinals, so Chosen and Named run from One to Five, and
            // Money is numbered with digits, Money1 to Money5.
            if (name == "Chosen" + Ordinals[i] + "Name")
            {
                var index = c.Variables.Chosen[i];
                var member = Member(c, index);
                // A party member's short name first, then a citizen's name from the message file,
                // then "".
                return member?.ShortName ?? OutsideName(c, index) ?? "";
            }

            if (name == "Named" + Ordinals[i] + "Name") return c.Variables.Named[i];
            if (name == "Money" + (i + 1)) return c.Variables.Money[i].ToString();
        }

        // Pronouns follow the first chosen, not the party leader. For a citizen outside the party
        // the sex byte decides: above zero is female, and with no byte to read, male.
        var leader = Member(c, c.Variables.Chosen[0]);
        var female = leader?.IsFemale
            ?? OutsideByte(c, c.Variables.Chosen[0], SexAt) is > 0;
        var state = c.State;
        var party = state.Party;
        var town = state.City;
        var here = state.CurrentLocation;

        // Names are matched exactly and by case: "He" and "he" are different variables. Null means
        // no such variable.
        var value = name switch
        {
            "PlaceName" => PlaceName(c),
            "PlaceDesc" => PlaceDescription(c),
            "Inn" => Names(town, 14),
            "He" => female ? "She" : "He",
            "he" => female ? "she" : "he",
            "his" => female ? "her" : "his",
            "His" => female ? "Her" : "His",
            "him" => female ? "her" : "him",
            "himself" => female ? "herself" : "himself",
            "LeaderName" => party.Members.Count > 0 ? party.Leader.ShortName : "",
            "PlaceAttitude" => Standing(c),
            "Number1" => c.Variables.Numbers[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Number2" => c.Variables.Numbers[1].ToString(System.Globalization.CultureInfo.InvariantCulture),
            // The town's places, by name to the one the cards were written for.
            "citySquare" => Names(town, 3),
            "councilHall" => Names(town, 4),
            "imperialMint" => Names(town, 9),
            "cityBarracks" => Names(town, 11),
            "university" => Names(town, 15),
            "marketplace" => Names(town, 8),
            "fortress" => Names(town, 5),
            "pawnshop" => Names(town, 12),
            "hospital" or "slum" => Names(town, 10),
            "monastery" => Names(town, 13),
            "cathedral" => Names(town, 6),
            "cityChurch" => Names(town, 7),
            "CityLordName" => Names(town, 0),
            "CityLordTitle" => LordTitle(c, name),
            "CityLocation" => Names(town, c.Variables.CityLocation),
            "LocName" => LocationName(c, c.Variables.Location),
            "ItemName" => c.World.ItemName(c.Variables.Item),
            "NearestCity" => NearestCityName(c),
            "Direction" => DirectionFromHere(c),
            "Direction2" => DirectionBetweenLocations(c),
            "Support" => Support(c, 0),
            "Support1" => Support(c, 1),
            "Support2" => Support(c, 2),
            "Support3" => Support(c, 3),
            "Support4" => Support(c, 4),
            "Support5" => Support(c, 5),
            "Support6" => Support(c, 6),
            // Location rule 24 set: the council hall; otherwise the fortress.
            "Government" =>
                LocationRules.Query(state, here, 24) != 0
                    ? Names(town, 4) : Names(town, 5),
            "CurrentBell" => BellNames[TimeOfDay.Band(state.Date.Hour)],
            "MonthName" => MonthNames[GameDate.Mod12(state.Date.Month)],
            "SabbatTime" => SabbatTime(c),
            "SabbatLocation" => SabbatLocation(c),
            "LocName2" => LocationName(c, c.Variables.Location2),
            "MonasteryLocation" => PlaceRelativeToCity(c, MonasteryIcon),
            "LastCastleLocation" => PlaceRelativeToCity(c, LastCastleIcon),
            "Text1" => c.Variables.Texts[0],
            "Text2" => c.Variables.Texts[1],
            "Text3" => c.Variables.Texts[2],
            "Text4" => c.Variables.Texts[3],
            _ => null,
        };

        return value;
    }

    /// <summary>The member in this party slot, or null for an index outside the party.
    /// The party is only five long.</summary>
    private static Character? Member(CardContext c, int index) =>
        index is >= 0 and < 5 ? c.State.Party.Slot(index) : null;

    /// <summary>Where a chosen citizen's field lies in the message file's bytes.
    /// -1 when there are no bytes to read it from.</summary>
    private static int OutsideOffset(CardContext c, int index, int field)
    {
        // The sum wraps at 16 bits, then counts from the start of the message file. Index 25, name
        // field: 40041 + 3200 + 42 = 43283, less 43157 is byte 126. Party slots 0-4 fall before
        // 43157 and always give -1.
        var at = unchecked((PartyAt + SlotSize * index + field) & 0xFFFF) - MessageFileAt;
        var bytes = c.MessageFileBytes;
        return bytes is null || at < 0 || at >= bytes.Length ? -1 : at;
    }

    private static int? OutsideByte(CardContext c, int index, int field)
    {
        var at = OutsideOffset(c, index, field);
        // A non-negative offset means the bytes exist, so the null-forgiving read holds.
        return at < 0 ? null : c.MessageFileBytes![at];
    }

    /// <summary>The name of a citizen nobody in the party has, read from the message file's
    /// party buffer. Null for a member, who has his own name.</summary>
    private static string? OutsideName(CardContext c, int index)
    {
        var at = OutsideOffset(c, index, NameAt);
        // A party slot yields null here even with bytes to read; Member names it instead.
        if (at < 0 || Member(c, index) is not null) return null;
        var bytes = c.MessageFileBytes!;
        var end = Array.IndexOf(bytes, (byte)0, at);
        // The name runs to the first zero byte, or to the end of the bytes when there is none.
        return Encoding.Latin1.GetString(bytes, at, (end < 0 ? bytes.Length : end) - at);
    }

    private static string LocationName(CardContext c, int index)
    {
        var locations = c.State.Locations;
        return index < 0 || index >= locations.Count ? "" : locations[index].Name;
    }

    /// <summary>The name of where the party is standing: the city's own name below location
    /// 92, otherwise the location's name, or "" past the end of the list.</summary>
    private static string PlaceName(CardContext c)
    {
        var current = c.State.CurrentLocation;
        // Every index below 92, -1 included, reads the current city record's own name, not the
        // location list.
        if (current < 92) return Names(c.State.City, -1); // one of the cities
        return current >= c.State.Locations.Count ? "" : c.State.Locations[current].Name;
    }

    /// <summary>The description of the city the party is in, from the world's own copy.</summary>
    private static string PlaceDescription(CardContext c) =>
        c.World.CityDescription(c.State.City.City);

    /// <summary>How the party stands where it stands, from best to worst; unknown where the
    /// party is at no listed location.</summary>
    private static string Standing(CardContext c)
    {
        var state = c.State;
        var at = state.CurrentLocation;
        // With no listed location the party is "unknown" (2). The clamp holds other rule values to
        // the ends of the list: 9 reads "hunted", -3 "a local hero".
        var status = at < 0 || at >= state.Locations.Count
            ? 2
            : LocationRules.Query(state, at, 1);
        return StandingWords[Math.Clamp(status, 0, StandingWords.Length - 1)];
    }

    /// <summary>The lord's title: by the city's type, or its other type where the location
    /// the party is at carries that flag.</summary>
    private static string LordTitle(CardContext c, string name)
    {
        var place = c.State.City;
        var here = c.State.Here;
        var other = here is not null && (here.Flags & OtherCityTypeFlag) != 0;
        var type = other ? place.OtherCityType : place.CityType;
        // Types 1 and 2 pick by city ordinal modulo the list length: ordinal 8 of type 1 is 8 % 6
        // = 2, "Obervogt". Any other type returns the bare variable name, without its dollar sign.
        return type switch
        {
            0 => Names(place, other ? 1 : 0),
            1 => LordTitlesType1[place.Ordinal % LordTitlesType1.Length],
            2 => LordTitlesType2[place.Ordinal % LordTitlesType2.Length],
            _ => name, // no title rule for this one
        };
    }

    /// <summary>The city's stance on a cause: -1 oppose, 0 undecided, 1 support.</summary>
    private static string Support(CardContext c, int index)
    {
        // Values outside -1 to 1 give "". Example: 1 + 1 = 2, "support".
        var value = c.Variables.Support[index] + 1; // -1-1 onto 0-2
        return value < 0 || value >= SupportWords.Length ? "" : SupportWords[value];
    }

    /// <summary>The city nearest the Location variable while the party is on the map, and
    /// nearest the party's map position otherwise.</summary>
    private static string NearestCityName(CardContext c)
    {
        var state = c.State;
        int from;
        // The Location variable is used only when CurrentLocation is not -1 and the variable
        // indexes the list; otherwise the party's map position is.
        if (state.CurrentLocation != -1
            && c.Variables.Location >= 0 && c.Variables.Location < state.Locations.Count)
        {
            var place = state.Locations[c.Variables.Location];
            from = LocationRules.NearestCity(state, place.X, place.Y);
        }
        else from = LocationRules.NearestCity(state, state.MapPosition.X, state.MapPosition.Y);
        // A NearestCity result outside the list reads as "".
        return LocationName(c, from);
    }

    /// <summary>The compass point from where the party is standing to where the Location
    /// variable points. "" when the party is at no location or the variable holds none.</summary>
    private static string DirectionFromHere(CardContext c)
    {
        var state = c.State;
        var here = state.Here;
        if (here is null || c.Variables.Location < 0 || c.Variables.Location >= state.Locations.Count)
            return "";
        var there = state.Locations[c.Variables.Location];
        return PartyStanding.Directions[PartyStanding.Direction(here.X, here.Y, there.X, there.Y)];
    }

    /// <summary>The compass point between the two location variables, whether the party is on
    /// the map or not.</summary>
    private static string DirectionBetweenLocations(CardContext c)
    {
        var state = c.State;
        var to = c.Variables.Location2;
        var from = c.Variables.Location;
        if (to < 0 || to >= state.Locations.Count || from < 0 || from >= state.Locations.Count)
            return "";
        var here = state.Locations[to];
        var there = state.Locations[from];
        // The bearing runs from Location2 toward Location.
        return PartyStanding.Directions[PartyStanding.Direction(here.X, here.Y, there.X, there.Y)];
    }

    /// <summary>The quest's date in words: the month's name and the day of the month.</summary>
    private static string SabbatTime(CardContext c) =>
        MonthNames[GameDate.Mod12(Quests.SabbatMonth(c.State))] + " "
        + Quests.SabbatDayOfMonth(c.State).ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"north of ..." -- the quest's site as seen from the city nearest it.</summary>
    private static string SabbatLocation(CardContext c) =>
        RelativeToNearestCity(c, Quests.SabbatSite(c.State));

    /// <summary>The nearest place with this icon -- a monastery, the last stronghold --
    /// as seen from the city nearest it. "" when there is no such place.</summary>
    private static string PlaceRelativeToCity(CardContext c, int icon)
    {
        var state = c.State;
        return RelativeToNearestCity(c, LocationRules.NearestOfType(
            state, state.MapPosition.X, state.MapPosition.Y, icon));
    }

    /// <summary>A location from the nearest city to it: the compass point from the city to
    /// the location, and the city's name.</summary>
    private static string RelativeToNearestCity(CardContext c, int site)
    {
        var state = c.State;
        if (site < 0 || site >= state.Locations.Count) return "";
        var destination = state.Locations[site];
        var city = LocationRules.NearestCity(state, destination.X, destination.Y);
        if (city < 0) return "";
        var from = state.Locations[city];
        var bearing = PartyStanding.Directions[
            PartyStanding.Direction(from.X, from.Y, destination.X, destination.Y)];
        return bearing + " of " + from.Name;
    }

    /// <summary>A name from the city record: index -1 is the city's own name at the start,
    /// others are 32-byte slots from byte 110 on.</summary>
    private static string Names(CityRecord city, int index)
    {
        // Every negative index reads from byte 0. Index 3 starts at 110 + 3 * 32 = 206.
        var at = index < 0 ? 0 : NamesOffset + index * NameSize;
        var bytes = city.ToArray();
        if (at < 0 || at >= bytes.Length) return "";
        var end = at;
        while (end < bytes.Length && bytes[end] != 0) end++;
        // The name stops at the first zero byte or the record's end; it is not held to its 32-byte
        // slot.
        return Encoding.Latin1.GetString(bytes, at, end - at);
    }

    /// <summary>
    /// Indexed by TimeOfDay.Band, so it needs an entry for each band that returns.
    /// </summary>
    public static readonly string[] BellNames =
        ["Latins", "Prime", "Terce", "Sexts", "Nones", "Vespers", "Compline", "Matins"];

    /// <summary>
    /// Indexed by GameDate.Mod12 from 0, so January must stay first.
    /// </summary>
    public static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>
    /// The length of this list sets how many numbered Chosen, Named and Money variables exist.
    /// </summary>
    private static readonly string[] Ordinals = ["One", "Two", "Three", "Four", "Five"];

    /// <summary>
    /// Ordered best to worst. The index is location rule 1, clamped, and 2 stands for no location.
    /// </summary>
    private static readonly string[] StandingWords =
        ["a local hero", "respected", "unknown", "suspected", "wanted", "hunted"];

    /// <summary>
    /// Picked by city ordinal modulo the length, so adding or removing a title changes the title of
    /// every type-1 city.
    /// </summary>
    private static readonly string[] LordTitlesType1 =
        ["Vogt", "Erbvogt", "Obervogt", "Burggraf", "Richter", "Landhofmeister"];

    /// <summary>
    /// The same rule for type 2, over nine titles.
    /// </summary>
    private static readonly string[] LordTitlesType2 =
    [
        "alte Herr", "\u001Fltere Herren", "Frager", "Losunger", "alte Losunger",
        "Oberste Hauptm\u001Fnn", "Schultheiss", "Sch{ff", "B|rgermeister",
    ];

    private static readonly string[] SupportWords = ["oppose", "are undecided about", "support"];
}
