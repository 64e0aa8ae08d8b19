using Jalleren.Core.World;
using Jalleren.Core.Time;

namespace Jalleren.Core.Rules;

/// <summary>Standing, queried values of places, and nearest-place lookup.</summary>
public static class LocationRules
{
    /// <summary>Standing with a place, by index.</summary>
    public static int Reputation(GameState s, int loc) => s.Locations[loc].Reputation;

    /// <summary>Store standing with a place, by index.</summary>
    public static void SetReputation(GameState s, int loc, int value) => s.Locations[loc].Reputation = (short)value;

    /// <summary>
    /// Adjust standing by a random amount between <c>a</c> and <c>b</c>, with a chance that shrinks as
    /// standing grows extreme; returns the standing, or <c>-4096</c> with no location.
    /// </summary>
    public static int AdjustReputation(GameState s, int loc, int a, int b)
    {
        // Drawing the roll anyway keeps later random results the same whether or not there is a
        // location.
        if (loc == -1)   // no location: the roll is still spent
        {
            s.Random.Below(100);
            return -4096;
        }
        Location l = s.Locations[loc];
        int rep = l.Reputation;
        // The chance falls as standing nears an extreme. At ±90 only rolls of 10 or below pass,
        // and at 0 every roll passes.
        if (100 - Math.Abs(l.Reputation) >= s.Random.Below(100))
        {
            int lo = Math.Abs(a), hi = Math.Abs(b);
            // The sign of b sets the direction. With a=2, b=5 standing rises by 2–4; with a=-2,
            // b=-5 it falls by 2–4, since only the magnitudes count then.
            rep = b > 0 ? rep + s.Random.Below(hi - lo) + a
                        : rep - (lo + s.Random.Below(hi - lo));
            // Kept within -99..99 so the value fits the band thresholds and the short it is stored
            // in.
            rep = Math.Clamp(rep, -99, 99);
            l.Reputation = (short)rep;
        }
        return rep;
    }

    /// <summary>The standing band index, 0 for the highest standing through 5 for the lowest.</summary>
    public static int ReputationBand(int reputation) => reputation switch
    {
        <= -75 => 5, <= -40 => 4, <= -10 => 3, <= 10 => 2, <= 50 => 1, _ => 0,
    };

    /// <summary>A value about a place or the current city, by number 0–41; other numbers come back as they are.</summary>
    public static int Query(GameState s, int loc, int what)
    {
        // Read once; the cases below all use this city record.
        CityRecord city = s.City;
        int Contents(CityContents bit) => city.Contents & (int)bit;
        // With no current place a fresh Location is read, so numbers 39–41 see its defaults
        // instead of failing.
        Location Here() => s.Here ?? new Location();

        // Numbers 19, 21, 22, 25, 30 and 36 read 0. Indices from 92 on are not city cards, which
        // is why they get their own size and seed.
        return what switch
        {
            0 => s.Locations[loc].Reputation,
            1 => ReputationBand(s.Locations[loc].Reputation),
            2 => s.CurrentLocation switch { -1 => 1, >= 92 => 2, _ => city.CitySize },
            3  => city.Shop(CityShop.Merchant),     4 => city.Shop(CityShop.Blacksmith),
            5  => city.Shop(CityShop.Swordsmith),   6 => city.Shop(CityShop.Bowyer),
            7  => city.Shop(CityShop.Armorer),      8 => city.Shop(CityShop.Tinker),
            9  => city.Shop(CityShop.Clothier),     10 => city.Shop(CityShop.UnknownShop2),
            11 => city.Shop(CityShop.UnknownShop),
            12 or 13 or 14 => s.Locations[loc].LocalValues[what - 12],
            15 => Contents(CityContents.Fortress),  16 => Contents(CityContents.Unknown0),
            17 => Contents(CityContents.Unknown3),  18 => Contents(CityContents.Docks),
            20 => Contents(CityContents.Slums),     23 => Contents(CityContents.Mint),
            24 => Contents(CityContents.TownHall),  26 => Contents(CityContents.Barracks),
            27 => Contents(CityContents.University),28 => Contents(CityContents.Monastery),
            29 => Contents(CityContents.Cathedral), 31 => Contents(CityContents.Pawnshop),
            32 => (sbyte)s.Locations[loc].Flags,
            33 => (short)(s.CurrentLocation switch         // a seed for the place
            {
                -1 => s.Party.Seed + s.MapPosition.Y + s.MapPosition.X,
                >= 92 => s.CurrentLocation + s.Party.Seed,
                _ => city.Ordinal + s.Party.Seed,
            }),
            34 => city.ExitX,
            // Whether the festival day lies within fourteen days of the start of this month.
            35 => Math.Abs(city.FestivalDay - DaysBeforeThisMonth(s)) <= 14 ? 1 : 0,
            37 => s.Locations[loc].Recorded[0],
            38 => s.Locations[loc].Mark,
            39 => Here().CacheHandle != -1 ? 1 : 0,
            // The town types at a location with two, by which of them is open.
            40 => (Here().Flags & 128) != 0 ? city.OtherCityType : city.CityType,
            41 => (Here().Flags & 128) != 0 ? city.CityType : city.OtherCityType,
            < 0 or > 41 => what,
            _ => 0,
        };
    }

    /// <summary>
    /// Sums the months before the current one. With Month 2 this is the length of months 0 and 1.
    /// </summary>
    static int DaysBeforeThisMonth(GameState s)
    {
        int days = 0;
        for (int i = 0; i < s.Date.Month; i++) days += GameDate.DaysInMonth(i);
        return days;
    }

    /// <summary>Store a value read by <see cref="Query"/>; flags are added to, read-only values are ignored.</summary>
    public static void Set(GameState s, int loc, int what, int value)
    {
        Location l = s.Locations[loc];
        // Numbers not listed, and the read-only ones, change nothing.
        switch (what)
        {
            case 0: l.Reputation = (short)value; break;
            case 2: s.City.CitySize = value; break;
            case 3: s.City.SetShop(CityShop.Merchant, value); break;
            case 4: s.City.SetShop(CityShop.Blacksmith, value); break;
            case 5: s.City.SetShop(CityShop.Swordsmith, value); break;
            case 6: s.City.SetShop(s.Behaviour.FixShopSetSwap ? CityShop.Bowyer : CityShop.UnknownShop, value); break;
            case 7: s.City.SetShop(CityShop.Armorer, value); break;
            case 8: s.City.SetShop(CityShop.Tinker, value); break;
            case 11: s.City.SetShop(s.Behaviour.FixShopSetSwap ? CityShop.UnknownShop : CityShop.Bowyer, value); break;
            // Wraps rather than clamps, so 200 is stored as -56.
            case 12 or 13 or 14: l.LocalValues[what - 12] = unchecked((sbyte)value); break;
            // Flags are OR-ed in and never cleared here.
            case 32: l.Flags = unchecked((byte)(l.Flags | value)); break;
            case 37:
                int[] r = l.Recorded;
                // Only while the third entry is empty is anything recorded; a full list is left as
                // it is.
                if (r[2] == 0 && s.Behaviour.FixRecordedListShift)
                {
                    // Newest first; older entries move down one place.
                    r[2] = r[1]; r[1] = r[0]; r[0] = value;
                }
                else if (r[2] == 0)
                {
                    if (r[1] != 0) r[2] = value;
                    if (r[0] != 0) r[1] = value;
                    r[0] = value;
                }
                break;
            case 1 or 9 or 10: break;      // read-only values
        }
    }

    /// <summary>Whether the current place is hostile to the party.</summary>
    public static bool Hostile(GameState s)
    {
        // Hostile means event 17 here, standing in the lowest band (-75 or less), or unrest
        // together with standing of -10 or less.
        int here = s.CurrentLocation;
        bool Unrest() => s.Behaviour.FixHostileUnrestTest ? s.Events.At(19, here) : s.Events.At(here, 19);
        int rep = Reputation(s, here);
        return s.Events.At(17, here) || rep <= -75 || (Unrest() && rep <= -10);
    }

    /// <summary>Price rises from events here: two for event 18, one for event 19.</summary>
    public static int PriceEvents(GameState s) =>
        (s.Events.At(18, s.CurrentLocation) ? 2 : 0) + (s.Events.At(19, s.CurrentLocation) ? 1 : 0);

    /// <summary>A random price within <c>[low, value]</c>, raised by the place's flags and by events 19 and 18.</summary>
    public static int LocalPrice(GameState s, int value, int low)
    {
        // The flag byte is compared as a whole, so only the exact values 1 and 2 raise prices, not
        // any set bits.
        int c = Query(s, s.CurrentLocation, 32);
        // Each step divides before the next. With 100 and flag 1: 125, then 150 with event 19,
        // then 180 with event 18.
        if (c == 1) value = (value * 5) / 4;
        if (c == 2) value = (value * 6) / 4;
        if (s.Events.At(19, s.CurrentLocation)) value = (value * 6) / 5;
        if (s.Events.At(18, s.CurrentLocation)) value = (value * 6) / 5;
        return Math.Clamp(s.Random.Below(value - low), low, value);
    }

    /// <summary>
    /// A service fee: raised at low standing, lowered at high, times the members present; raised
    /// further by the place's flags 2 and 8. Between 1 and 1000.
    /// </summary>
    public static int ServicePrice(GameState s, int reputation, int value)
    {
        // The added one keeps a zero fee from staying zero after scaling. For example, 29 becomes
        // 30, then 40 at standing -20.
        value += 1;
        if (reputation <= -10) value = (value * 4) / 3;
        else if (reputation >= 50) value /= 2;
        else if (reputation >= 10) value = (value * 7) / 10;
        // The floor of 1 is applied before multiplying. With nobody present the product is 0 and
        // the final clamp lifts it to 1.
        value = Math.Max(value, 1) * PartyQueries.PresentCount(s);
        // Exact flag values again, so at most one of these two raises applies. With 120 and flag 2
        // the fee is 320.
        if (s.CurrentLocation != -1 && Query(s, s.CurrentLocation, 32) == 2) value = (value * 8) / 3;
        if (s.CurrentLocation != -1 && Query(s, s.CurrentLocation, 32) == 8) value = (value * 5) / 3;
        return Math.Clamp(value, 1, 1000);
    }

    /// <summary>The game's distance measure: the larger extent plus half the smaller, with north–south counted at a third.</summary>
    public static int Distance(int x1, int y1, int x2, int y2)
    {
        // Dividing before comparing makes north–south gaps under 3 count as nothing. From (0,0) to
        // (10,30) this is 10 and 10, so 15; to (12,3) it is 12 and 1, so 12.
        int dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1) / 3;
        return dx < dy ? dx / 2 + dy : dy / 2 + dx;
    }

    /// <summary>The nearest city to a position (index among the city cards), or <c>-1</c> if there is none.</summary>
    public static int NearestCity(GameState s, int x, int y)
    {
        int found = -1, best = 9999;
        // Only the first 92 entries are city cards.
        for (int i = 0; i < 92 && i < s.Locations.Count; i++)
        {
            Location c = s.Locations[i];
            // A card at the very position is skipped only when its icon is 0; any other there wins
            // at distance 0.
            if (c.X == x && c.Y == y && c.Icon == 0) continue;
            int d = Distance(c.X, c.Y, x, y);
            // Strict comparison keeps the lowest index on a tie.
            if (d < best) { best = d; found = i; }
        }
        return found;
    }

    /// <summary>
    /// The nearest location of a kind from a position, skipping the position itself and places
    /// flagged 4; with none, the current location when there is one.
    /// </summary>
    public static int NearestOfType(GameState s, int x, int y, int icon)
    {
        int found = -1, best = 9999;
        for (int i = 0; i < s.Locations.Count; i++)
        {
            Location l = s.Locations[i];
            // The position itself and places flagged 4 are never returned by the search.
            if (l.Icon != icon || (l.X == x && l.Y == y) || (l.Flags & 4) != 0) continue;
            int d = Distance(l.X, l.Y, x, y);
            if (d < best) { best = d; found = i; }
        }
        // The fallback may be a place of a different kind; -1 comes back only when there is no
        // current location either.
        return best == 9999 && s.CurrentLocation != -1 ? s.CurrentLocation : found;
    }

    /// <summary>
    /// The farthest location of the kind that is still nearer than a random 100–199 units; with
    /// none, falls back on the nearest.
    /// </summary>
    public static int FarOfType(GameState s, int x, int y, int icon)
    {
        int found = -1;
        // The limit is unit + 100, so each call draws one roll.
        int unit = s.Random.Below(100);
        int far = 0;
        for (int i = 0; i < s.Locations.Count; i++)
        {
            Location l = s.Locations[i];
            if (l.Icon != icon || (l.X == x && l.Y == y)) continue;
            int d = Distance(l.X, l.Y, x, y);
            // Starting far at 0 also excludes any place at distance 0.
            if (d > far && d < unit + 100) { far = d; found = i; }
        }
        return found == -1 ? NearestOfType(s, x, y, icon) : found;
    }

    /// <summary>A random location of a kind: searched from a random place past the cities, wrapping round.</summary>
    public static int RandomOfType(GameState s, int icon)
    {
        int at = s.Random.Below(321) + 92;
        // The walk wraps back to 92, so city cards are never chosen. After a full lap without a
        // match it returns the index it stopped on.
        for (int n = 0; n < s.Locations.Count && s.Locations[at].Icon != icon; n++)
            if (++at >= s.Locations.Count) at = 92;
        return at;
    }
}
