using Jalleren.Core.Battles;
using Jalleren.Platform;

namespace Jalleren.Tests.Presentation;

public class MarchingOrderTests
{
    [Fact]
    public void TheOrderClickedOnThePanelWithAltOLinesThePartyUpInTheNextBattle()
    {
        // At the ambush's first menu, Alt-O: the fourth man is clicked first, then the second; a
        // click past the panel, and one on the man already taken, choose nothing; the third
        // prompt takes the first, and the third man follows. Then into the card's fight.
        using var files = BattleScreenTests.Ambush();
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltO).Click(10, 125).Click(100, 45).Click(10, 130).Click(10, 45)
            .Click(10, 5).Press([.. BattleScreenTests.IntoTheFight, Keys.AltQ, Keys.ForCharacter('y')]);
        var game = BattleScreenTests.AtTheAmbush(files, host);
        MapPoint[] placed = [];
        host.Taking = key =>
        {
            if (key == Keys.AltQ) placed = [.. game.Battles.Current.Tactics.Battle.Combatants.Take(4).Select(m => m.Position)];
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The party starts at (224, 160) facing east: the first two in the order abreast, 5 pixels
        // below and above it, the next two 16 pixels behind them.
        Assert.Equal([new(208, 170), new(224, 155), new(208, 150), new(224, 165)], placed);
    }
}
