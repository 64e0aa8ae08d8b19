namespace Jalleren.Core.World;

using Jalleren.Core.Randomness;

/// <summary>
/// The copy protection question. One of four entries is asked for, and a value is drawn in
/// each of three ranges. Each drawn value steps on within its range until it differs from the
/// queried one.
/// </summary>
public static class CopyProtection
{
    /// <summary>
    /// One drawing : which entry is asked for, and the four values.
    /// <see cref="Named" /> is the value of the entry asked for.
    /// </summary>
    public readonly record struct Question(int Asked, int TopLeft, int BottomLeft, int TopRight, int BottomRight)
    {
        /// <summary>
        /// The value of the entry asked for.
        /// </summary>
        public int Named => Asked switch
        {
            0 => TopLeft,
            1 => BottomLeft,
            2 => TopRight,
            _ => BottomRight,
        };
    }

    public static Question Draw(IRandomSource random)
    {
        // Asked picks one of the four entries, 0 to 3; Named reads the value of that entry.
        int asked = random.Below(4);
        int queried = random.Below(20);
        int topLeft = random.Below(7);
        // The first range is 0 to 6, and stepping wraps inside it, so a 6 that equals the queried
        // value becomes 0.
        while (topLeft == queried)
        {
            topLeft = (topLeft + 1) % 7;
        }

        // The second range is 7 to 13; stepping past 13 wraps back to 7.
        int bottomLeft = random.Below(7) + 7;
        while (bottomLeft == queried)
        {
            bottomLeft++;
            if (bottomLeft >= 14)
            {
                bottomLeft = 7;
            }
        }

        // The third range is 14 to 19; stepping past 19 wraps back to 14.
        int topRight = random.Below(6) + 14;
        while (topRight == queried)
        {
            topRight++;
            if (topRight >= 20)
            {
                topRight = 14;
            }
        }

        // The queried value fills the second slot, so Named returns it when Asked is 1.
        return new Question(asked, topLeft, queried, bottomLeft, topRight);
    }
}
