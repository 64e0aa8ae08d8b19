using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>A shop as entered.</summary>
public sealed record Shop(int Number, string Name, long Categories, int Quality);

/// <summary>
/// What one entering offers: the listed codes in occurrence order, and
/// the prices of the first four.
/// </summary>
public sealed record ShopStock(IReadOnlyList<int> Codes,
                               IReadOnlyList<int> ListedPrices);

/// <summary>
/// Shopping (572). Prices come from the item index, the shop's quality
/// and the location; the stock is a seeded scan of the item index.
/// </summary>
public static class Trading
{
    /// <summary>The number the pawnshop is looked up under (572:2BE0).
    /// Shops -3, -2 and -1 are Tope, Ull and Volund; 0-8 are the listed
    /// shops and 9-11 the physician, hospital and nobility.</summary>
    public const int Pawnshop = -2;

    /// <summary>The names of the nine listed shops.</summary>
    public static readonly IReadOnlyList<string> ShopNames =
    [
        "Blacksmith", "Goods Merchant", "Swordsmith", "Armorer",
        "Gunsmith", "Bowyer", "Artificier", "Jeweler", "Clothmaker",
    ];

    /// <summary>The item codes a stock scan walks.</summary>
    public const int CodesScanned = 200;
    public const int ListedRows = 4;
    public const int StaleCodeSegment = 8192;

    /// <summary>The chance a shop stocks an item, by city size and
    /// rarity.</summary>
    private static readonly byte[,] StockChances =
    {
        { 50, 20, 15, 10, 5, 1, 1, 0, 0, 0, 0, 0 },
        { 75, 50, 35, 25, 15, 10, 5, 1, 1, 0, 0, 0 },
        { 99, 75, 65, 60, 45, 30, 20, 10, 7, 4, 2, 1 },
        { 99, 99, 90, 80, 65, 50, 35, 20, 15, 7, 4, 2 },
        { 100, 99, 99, 99, 85, 70, 50, 35, 25, 15, 7, 3 },
        { 100, 100, 99, 99, 90, 80, 65, 55, 40, 30, 15, 6 },
        { 100, 100, 100, 100, 99, 99, 85, 75, 60, 50, 20, 12 },
        { 100, 100, 100, 100, 100, 100, 100, 100, 85, 75, 30, 20 },
        { 100, 100, 100, 100, 100, 100, 100, 100, 99, 99, 50, 30 },
        { 0, 0, 0, 0, 0, 0, 0, 0, 0, 99, 111, 109 },
    };

    private static readonly byte[] BytesBeforeStockChances =
        { 255, 254, 254, 255, 255, 254, 254, 255, 255, 255, 0, 0 };

    /// <summary>
    /// Row -1 reads the bytes table, and any lower row reads row 0. Rarity is clamped to 0 to 11
    /// before the lookup.
    /// </summary>
    private static int StockChance(int row, int rarity) => row switch
    {
        >= 0   => StockChances[row, rarity],
        -1     => BytesBeforeStockChances[rarity],
        _      => StockChances[0, rarity],
    };

    /// <summary>The quality a shop offers: the city's column for the
    /// listed shops, ten for the pawnshop and twenty-five for the rest
    /// (572:2D34).</summary>
    public static int ShopQuality(GameState s, int shop) => shop switch
    {
        >= 0 and < 9 => unchecked((sbyte)s.City.Byte(98 + shop)),
        Pawnshop     => 10,
        _            => 25,
    };

    /// <summary>Opens a shop, named by default when no name is given
    /// (572:2CD6).</summary>
    public static Shop Open(GameState s, int shop, string? name, long categories)
    {
        // A name given is kept.
        return new Shop(shop, name ?? DefaultName(shop), categories,
            ShopQuality(s, shop));
    }

    private static string DefaultName(int shop) => shop switch
    {
        >= 0 and < 9 => ShopNames[shop],
        9            => "Physician",
        10           => "Hospital",
        11           => "Nobility",
        Pawnshop     => "Ull",
        -1           => "Volund",
        -3           => "Tope",
        _            => "",
    };

    /// <summary>The quality an item is offered at: twenty-five for the
    /// fixed-quality kinds, otherwise the mean of the item's and the
    /// shop's (572:1142, 2C4D).</summary>
    public static int OfferedQuality(GameState s, Shop shop, int code)
    {
        var def = s.Item(code);
        int kind = def.Type;
        // Types 23 to 25 and 64 to 66, and flags of exactly 1024, are always offered at 25.
        if (kind is >= 23 and <= 25 or >= 64 and <= 66
            || def.Flags == 1024)
        {
            return 25;
        }

        // Item quality is read signed. Item 20 in a shop of 30 is offered at 25, and odd sums
        // round toward zero.
        return (unchecked((sbyte)def.Quality) + shop.Quality) / 2;
    }

    /// <summary>What an item sells for where it lies, from its worth, the
    /// rarity, the fame, the leader, the city and the location's standing
    /// (572:0F20, 14C7, 162B, 1260, 17A4, 17E8, 1483).</summary>
    public static int BuyPrice(GameState s, Shop shop, int code)
    {
        var def = s.Item(code);
        long value = (short)def.Value;
        var (rarity, quality) = LocalAdjustments(s, (sbyte)def.Rarity);
        quality += OfferedQuality(s, shop, code);

        // Worth 40 at quality 30 gives 40 * 30 * 2 / 25 = 96.
        long price = value * quality * 2 / 25;
        if (s.CurrentLocation != -1)
        {
            // Goods of rarity 5 or less are cheaper in bigger places and rarer goods dearer. Size
            // 4 moves 96 by 768 / 100 = 7, to 89 or 103.
            price += rarity <= 5
                ? CitySize(s) * price * 2 / -100
                : CitySize(s) * price * 2 / 100;
        }
        // Charisma below 25 raises the price and charisma above 25 lowers it. Charisma 15 adds a
        // tenth.
        price += price * (25 - LeaderCharisma(s)) / 100;
        if (s.CurrentLocation != -1)
        {
            // After the clamp at 99 and the division by 100, a positive standing gives 0. Only a
            // negative standing changes the price, by up to 9% upward at -999.
            price += price
                * (int.Clamp(StandingTimes50(s), -999, 99) / 100) / -100;
        }
        price += price * (int.Clamp(FameTimes100(s), 0, 500) / 1000) / -100;
        // The price is cut to 16 bits and never goes below 1.
        return (short)price >= 1 ? (short)price : 1;
    }

    /// <summary>What the party is paid for an item of a quality.
    /// A stack the index bars from trade is worth nothing (572:0FBD).</summary>
    public static int SellPrice(GameState s, int code, int quality)
    {
        var def = s.Item(code);
        if (def.CannotBeTraded)
        {
            return 0;
        }
        // The party is paid from a quarter of the worth, with the buy adjustments applied in
        // reverse.
        long value = (short)def.Value / 4;
        var (rarity, adjustment) = LocalAdjustments(s, (sbyte)def.Rarity);
        quality += adjustment;

        long price = quality * value * 2 / 25;
        if (s.CurrentLocation != -1)
        {
            price += rarity <= 5
                ? price * CitySize(s) * 2 / -100
                : price * CitySize(s) * 2 / 100;
        }
        price += price * (25 - LeaderCharisma(s)) / -100;
        if (s.CurrentLocation != -1)
        {
            // The clamp at 75 gives 0 for a positive standing. A negative standing lowers the pay,
            // by up to 9%.
            price += price
                * (int.Clamp(StandingTimes50(s), -999, 75) / 100) / 100;
        }
        price += price * (int.Clamp(FameTimes100(s), 0, 500) / 1000) / 100;
        // A price under 1 pays 0, unlike buying.
        return (short)price >= 1 ? (short)price : 0;
    }

    /// <summary>The rarity goods are marked up by and the quality
    /// adjustment where the party is (572:14C7).</summary>
    private static (long Rarity, int Quality) LocalAdjustments(
        GameState s, long rarity)
    {
        if (s.CurrentLocation == -1)
        {
            return (rarity, 0);
        }

        int flags = s.Locations[s.CurrentLocation].Flags;
        // Flag bits 0, 1 or 6 add 3 to the rarity and give no quality adjustment. Bit 3 alone adds
        // a random 0 to 9 and uses one draw from the generator.
        if ((flags & 2) != 0 || (flags & 65) != 0)
        {
            return (rarity + 3, 0);
        }

        return (rarity, (flags & 8) != 0 ? s.Random.Below(10) : 0);
    }

    /// <summary>2 outside the city (572:1142).</summary>
    private static long CitySize(GameState s) =>
        s.InCity ? s.City.CitySize : 2;

    /// <summary>The leader's charisma (572:14DE).</summary>
    private static int LeaderCharisma(GameState s) =>
        s.Party.Slot(s.Party.LeaderIndex)[Attribute.Charisma];

    /// <summary>The location's standing, times fifty (263A:10A8).</summary>
    private static int StandingTimes50(GameState s) =>
        (short)(LocationRules.Query(s, s.CurrentLocation, 0) * 50);

    /// <summary>The party's fame, times a hundred (573:193F).</summary>
    private static int FameTimes100(GameState s) =>
        (short)(PartyQueries.Get(s, 4) * 100);

    /// <summary>
    /// Whether the shop stocks an item. <paramref name="staleSize"/>
    /// carries the stock size between calls (573:0099, 0823).
    /// </summary>
    public static bool ShopHasItem(GameState s, Shop shop, int code,
                                   ref int staleSize)
    {
        var def = s.Item(code);
        // Matched against the shop's categories (572:113B).
        if ((def.Flags & shop.Categories) == 0 || def.CannotBeTraded)
        {
            return false;
        }
        int kind = def.Type;
        if (kind is >= 64 and <= 66)
        {
            return true;
        }

        // Stock starts this at 8192 and resets it to 8192 after each priced row. That item reads
        // row 1 unless the fix is on, and later ones read city size minus one, at most 9. City
        // size 0 gives row -1.
        staleSize = s.Behaviour.FixShopStockSize || !(staleSize is >= 92 or -1)
            ? (short)(s.City.CitySize - 1)
            : 1;
        if (staleSize > 9)
        {
            staleSize = 9;
        }

        int rarity = (sbyte)def.Rarity;
        int quality = OfferedQuality(s, shop, code);
        // Quality under 23 makes the item rarer by one, over 26 commoner by one, and over 29
        // commoner by two. At quality 30, rarity 4 becomes 2.
        if (quality < 23)
        {
            rarity++;
        }
        else if (quality > 29)
        {
            rarity -= 2;
        }
        else if (quality > 26)
        {
            rarity--;
        }
        rarity = int.Clamp(rarity, 0, 11);

        // Each test uses one draw, so the stock depends on the seed and the order of the codes.
        return s.Random.Scaled(100) <= StockChance(staleSize, rarity);
    }

    /// <summary>
    /// A shop's stock for the current seed: the listed codes in
    /// occurrence order, and each one's price at entry in the same order
    /// (572:2A12, 2BE0). The clock the game seeded from is put back
    /// afterwards only when supplied, 572:3AC3.
    /// </summary>
    public static ShopStock Stock(GameState s, Shop shop)
    {
        // The seed is cut to 16 bits, so while the party seed holds, a place shows the same stock
        // on every visit.
        int start = s.InCity ? s.City.Ordinal + s.Party.Seed
            : s.Party.Seed + s.CurrentLocation;
        s.Random.Seed(unchecked((ushort)start));

        var codes = new List<int>();
        var prices = new List<int>();
        int stale = StaleCodeSegment;
        // Codes 0 to 199 are scanned.
        for (int pass = 0; pass < CodesScanned; pass++)
        {
            if (ShopHasItem(s, shop, pass, ref stale))
            {
                // Only the first four found are priced. Pricing may use a draw, which shifts every
                // later stocking test.
                if (codes.Count < ListedRows)
                {
                    prices.Add(BuyPrice(s, shop, pass));
                    stale = StaleCodeSegment;
                }
                codes.Add(pass);
            }
        }

        // The clock reseed keeps later randomness from repeating the shop's sequence.
        if (s.ClockSeed is { } clock)
        {
            s.Random.Seed(clock());
        }
        return new ShopStock(codes, prices);
    }

    /// <summary>Pays for an item and hands it to a character; -1 when
    /// the purse falls short.</summary>
    public static int Buy(GameState s, Shop shop, int member, int code)
    {
        // The price is in the third money unit, with the first two zero.
        int price = BuyPrice(s, shop, code);
        if (s.Party.Purse < Money.From(0, 0, price))
        {
            return -1;
        }

        var def = s.Item(code);
        var stack = new ItemStack(code, (byte)def.Type, (byte)OfferedQuality(s, shop, code),
                                  1, (byte)def.Weight);
        s.Party.Purse = s.Party.Purse.Subtract(0, 0, price);
        return Inventory.AddStack(s, member, stack);
    }

    /// <summary>Pays the party for a stack and takes it
    /// (572:110A).</summary>
    public static int Sell(GameState s, int member, int index)
    {
        var pack = s.Party.Slot(member).Pack;
        int code = pack[index].Code & 4095;
        // An untradeable stack is refused with -1 and stays in the pack.
        if (s.Item(code).CannotBeTraded)
        {
            return -1;
        }
        s.Party.Purse = s.Party.Purse.Add(0, 0, SellPrice(s, code, pack[index].Quality));
        return Inventory.TakeAt(s, member, index);
    }
}
