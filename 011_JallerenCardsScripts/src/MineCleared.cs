/*
 * Settles a mine expedition after its battle. A win resolves mine quest 12, raises reputation with
 * the city nearest the map position and gives the leader a stack of each of ten minerals. A loss
 * only shows the defeat text. Either way the location's arrival card becomes 98 and control
 * returns to overland map card 12.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Settlement after a mine expedition.
/// </summary>
public sealed class MineCleared : Card
{
    public const int CardNumber = 46;

    private const int RewardPicture = 132;
    private const int DefeatPicture = 209;
    private const int MineQuest = 12;
    private const int MineFact = 89;
    private const int OverlandMap = 12;
    private const int CannotEnter = 98;

    private static readonly int[] Minerals = { 72, 79, 73, 77, 78, 80, 87, 88, 89, 90 };

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        int last = c.LastBattleResult;
        // A win needs no fact 89 of quest 12 anywhere and a battle result other than 2, 3 or 4.
        bool won = !c.Events.FactAnywhere(MineQuest, MineFact)
            && last != 3 && last != 4 && last != 2;

        if (won)
        {
            Show(c, RewardPicture);
            c.ResolveQuest(MineQuest, c.Here);
            c.Screen.Text(0, TextFrame.OnPicture);
            c.AdjustReputation(c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y), 25, 50);
            foreach (int mineral in Minerals)
                c.AddItems(c.Leader, mineral, c.Random(5) + 10);
        }
        else
        {
            Show(c, DefeatPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
        }

        // The bounds check skips the arrival change when Here is not a valid location index, for
        // example when it is negative.
        if (c.Here >= 0 && c.Here < c.State.Locations.Count)
            c.State.Locations[c.Here].ArrivalCard = CannotEnter;
        return OverlandMap;
    }
}
