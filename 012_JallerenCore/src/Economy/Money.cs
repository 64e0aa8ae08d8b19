using System.Globalization;
using System.Text;

namespace Jalleren.Core.Economy;

/// <summary>
/// An amount of money, <c>moneytyp</c>: florins, groschen and pfennigs — twelve
/// pfennigs to a groschen, twenty groschen to a florin.
/// <para>
/// Zero-initialised it is nothing. The carry steps only normalise what overflows, so
/// a pfennig or groschen field that was ever wrapped can hold anything, and comparison
/// in particular adds everything up rather than comparing fields.
/// </para>
/// </summary>
public readonly record struct Money(short Florins, short Groschen, short Pfennigs)
    : IComparable<Money>
{
    public const int GroschenPerFlorin = 20;
    public const int PfennigsPerGroschen = 12;

    public static Money Zero => default;

    /// <summary>
    /// An amount in denominations, normalised — <c>moneyfill</c>.
    /// </summary>
    public static Money From(int florins, int groschen = 0, int pfennigs = 0)
    {
        // A negative count is read as its unsigned 16-bit value, so -1 pfennig becomes 65535.
        var pf = (ushort)pfennigs;
        var gr = (ushort)groschen;
        var fl = (short)florins;

        // For example, From(0, 19, 30) gives 30 pf = 2 gr 6 pf, then 21 gr = 1 fl 1 gr, for 1 fl 1
        // gr 6 pf.
        if (pf >= PfennigsPerGroschen)
        {
            gr += (ushort)(pf / PfennigsPerGroschen);
            pf %= PfennigsPerGroschen;
        }

        if (gr >= GroschenPerFlorin)
        {
            // The florin field is short and wraps past 32767.
            fl += (short)(gr / GroschenPerFlorin);
            gr %= GroschenPerFlorin;
        }

        return new Money(fl, (short)gr, (short)pf);
    }

    public static Money FromPfennigs(int pfennigs) => From(0, 0, pfennigs);

    /// <summary>
    /// For example, 1 fl 2 gr 3 pf is (20 + 2) × 12 + 3 = 267 pfennigs.
    /// </summary>
    public long TotalPfennigs =>
        (Florins * (long)GroschenPerFlorin + Groschen) * PfennigsPerGroschen + Pfennigs;

    /// <summary>
    /// <c>moneyadd</c>: carries pfennigs into groschen and groschen into florins, and
    /// lets the florin field overflow freely.
    /// </summary>
    public Money Add(int florins, int groschen = 0, int pfennigs = 0)
    {
        // Only a pfennig sum of 12 or more carries. A negative sum is left as it is.
        var pf = (short)(Pfennigs + pfennigs);
        var gr = Groschen;
        var fl = Florins;

        if (pf >= PfennigsPerGroschen)
        {
            gr += (short)(pf / PfennigsPerGroschen);
            pf %= PfennigsPerGroschen;
        }

        // The groschen argument is added after the pfennig carry, so both go through a single
        // groschen carry.
        gr += (short)groschen;
        if (gr >= GroschenPerFlorin)
        {
            fl += (short)((ushort)gr / GroschenPerFlorin);
            gr %= GroschenPerFlorin;
        }

        // The florin argument is added last, with no carry and no check.
        return new Money((short)(fl + florins), gr, pf);
    }

    public Money Add(Money other) => Add(other.Florins, other.Groschen, other.Pfennigs);

    /// <summary>
    /// <c>moneysub</c>: borrows where it must. The florin field never borrows, so an
    /// overdraft leaves it negative.
    /// </summary>
    public Money Subtract(int florins, int groschen = 0, int pfennigs = 0)
    {
        var pf = (short)(Pfennigs - pfennigs);
        var gr = Groschen;
        var fl = Florins;

        if (pf < 0)
        {
            // This borrows exactly enough groschen to make the pfennigs non-negative. For -5, (11
            // + 5) / 12 = 1 borrowed, leaving 7 pf. For -13, 2 are borrowed, leaving 11 pf.
            var borrowed = (ushort)(11 - pf) / PfennigsPerGroschen;
            gr -= (short)borrowed;
            pf += (short)(borrowed * PfennigsPerGroschen);
        }

        gr -= (short)groschen;
        if (gr < 0)
        {
            // This works the same way in groschen: -1 borrows one florin and leaves 19 gr.
            var borrowed = (ushort)(19 - gr) / GroschenPerFlorin;
            fl -= (short)borrowed;
            gr += (short)(borrowed * GroschenPerFlorin);
        }

        // The florin argument is subtracted with no borrow check, so the result can go negative.
        return new Money((short)(fl - florins), gr, pf);
    }

    public Money Subtract(Money other) =>
        Subtract(other.Florins, other.Groschen, other.Pfennigs);

    /// <summary>
    /// <c>moneymult</c>.
    /// </summary>
    public Money Times(int count)
    {
        // A count of zero or less gives Zero. Repeated Add keeps the same carries as addition.
        var total = Zero;
        for (var i = 1; i <= count; i++)
        {
            total = total.Add(this);
        }
        return total;
    }

    /// <summary>
    /// <c>moneyless</c>: compares the totals in pfennigs, taken as unsigned. It adds the
    /// denominations up the way <see cref="TotalPfennigs"/> does so that a value with a
    /// field wrapped past its limit compares the way the arithmetic treated it.
    /// </summary>
    public int CompareTo(Money other)
    {
        // A negative total wraps to a huge unsigned number. For example, -1 florin is -240
        // pfennigs, which reads as 4294967056 and compares above every positive amount.
        var left = (uint)TotalPfennigs;
        var right = (uint)other.TotalPfennigs;
        return left < right ? -1 : left > right ? 1 : 0;
    }

    public static bool operator <(Money a, Money b) => a.CompareTo(b) < 0;
    public static bool operator >(Money a, Money b) => a.CompareTo(b) > 0;
    public static bool operator <=(Money a, Money b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Money a, Money b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// <c>printmoney</c>: florins with thousands separators, then groschen and
    /// pfennigs, each field only when it is positive — ", " between denominations and
    /// " and " before a last one.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        var gotFlorins = false;
        var gotGroschen = false;

        // A field that is zero or negative is left out, so Zero prints as an empty string.
        if (Florins > 0)
        {
            sb.Append(Florins == 1 ? "1 florin" : Commas(Florins) + " florins");
            gotFlorins = true;
        }

        if (Groschen > 0)
        {
            if (gotFlorins)
            {
                // The separator is ", " when pfennigs will follow and " and " otherwise. This
                // gives "2 florins, 3 groschen and 4 pfennigs" or "2 florins and 3 groschen".
                sb.Append(Pfennigs != 0 ? ", " : " and ");
            }
            sb.Append(Commas(Groschen) + " groschen");
            gotGroschen = true;
        }

        if (Pfennigs > 0)
        {
            if (gotFlorins || gotGroschen)
            {
                sb.Append(" and ");
            }
            sb.Append(Pfennigs == 1 ? "1 pfennig" : Commas(Pfennigs) + " pfennigs");
        }

        return sb.ToString();
    }

    // Comma-separated thousands.
    private static string Commas(short value) =>
        value.ToString("N0", CultureInfo.InvariantCulture);
}
