using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class OverlandTests
{
    /// <summary>A card number the card table does not know: the game tells so and goes back to the map.</summary>
    private const int NoSuchCard = 999;

    /// <summary>
    /// The map of 21 × 140 cells of light geest (code 7, seven cells a byte), the 90 cities leaving by
    /// cell (10, 30), and one place past the cities (index 92, a village icon) two rows below it.
    /// </summary>
    private static ContentFiles Overland(ContentFiles game)
    {
        const int width = 21, height = 140;
        byte[] row = [0xE7, 0xE7, 0xE7];
        var map = Join([Word(width), Word(height), .. Enumerable.Range(0, height).Select(r => Dword(4 + 4 * height + 3 * r)),
            .. Enumerable.Repeat(row, height)]);
        var city = Text("Koeln", 622);
        Join(Word(10), Word(30)).CopyTo(city, 70);
        var place = new byte[58];
        Join(Word(3), Word(0), Word(10), Word(32), Word(0), Word(0), Word(NoSuchCard), Word(98)).CopyTo(place, 0);
        return game.With("DARKLAND.MAP", map)
            .With("DARKLAND.CTY", Join([[90], .. Enumerable.Repeat(city, 90)]))
            .With("DARKLAND.LOC", Join([Word(93), .. Enumerable.Repeat(new byte[58], 92), place]))
            .Picture("mapicons", 4, 4, 5).Picture("mapicon2", 4, 4, 6).Picture("charicon", 4, 4, 7);
    }

    [Fact]
    public void OnTheMapTwoStepsDownReachThePlaceBelowAndRunItsArrivalCard()
    {
        // Leaving the city puts the party at pixel (162, 120), cell (10, 31); every second step down
        // moves a pixel, so the second enters row 32, the place's.
        using var files = Overland(TitleMenuTests.Title(new ContentFiles()).World());
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.Down, Keys.Down, Keys.Escape, Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 12, Seed = () => 7 };
        (int Card, int Place) arrived = default;
        host.Taking = key =>
        {
            if (key == Keys.Escape) arrived = (game.Playing.CurrentCard, game.Playing.CurrentLocation);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal((NoSuchCard, 92), arrived);
    }

    [Theory]
    [InlineData(3, 30)]
    [InlineData(10, 5)]
    public void LeavingACityAtTheMapsWestOrTopEdgePutsThePartyBelowTheCity(int x, int y)
    {
        // Left of the eighth column, or above the 16th row, the view cannot move further west or up.
        var city = Text("Koeln", 622);
        Join(Word(x), Word(y)).CopyTo(city, 70);
        using var files = Overland(TitleMenuTests.Title(new ContentFiles()).World()).With("DARKLAND.CTY", Join([[90], .. Enumerable.Repeat(city, 90)]));
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 12, Seed = () => 7 };
        (int, int) cell = default;
        host.Taking = key =>
        {
            if (key == Keys.AltQ) cell = (game.Playing.MapPosition.X, game.Playing.MapPosition.Y);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal((x, y + 1), cell);
    }

    [Theory]
    [InlineData(90, 219, 119)]
    [InlineData(99, 259, 130)]
    public void WalkingDownUntilTheViewPinsAtTheMapsBottomKeepsThePartyOnTheRowsItWalksOn(int y, int steps, int end)
    {
        // A sea of 21 × 140 cells (code 1) with a ford across row 130 (code 25); a party at sea sails
        // on without an encounter, and one on the ford cannot go back into deep water. Every second
        // step moves a pixel, and the view pins at the bottom (top 9, 83 rows) at view pixel 171.
        // From (10, 90), under a view of top 0 and 74 rows, the 219 steps end on row 119 before the
        // ford; from (10, 99), under top 0 and 83 rows, the 259 steps stop on the ford at row 130.
        var city = Text("Koeln", 622);
        Join(Word(10), Word(y)).CopyTo(city, 70);
        byte[] sea = [0xE1, 0xE1, 0xE1], ford = [0xF9, 0xF9, 0xF9];
        var map = Join([Word(21), Word(140), .. Enumerable.Range(0, 140).Select(r => Dword(4 + 4 * 140 + 3 * r)),
            .. Enumerable.Range(0, 140).Select(r => r == 130 ? ford : sea)]);
        using var files = Overland(TitleMenuTests.Title(new ContentFiles()).World()).With("DARKLAND.MAP", map).With("DARKLAND.CTY", Join([[90], .. Enumerable.Repeat(city, 90)]));
        var host = new TestHost().Press([Keys.ForCharacter('q'), .. Enumerable.Repeat(Keys.Down, steps), Keys.AltQ, Keys.ForCharacter('y')]);
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 12, Seed = () => 7 };
        (int, int) cell = default;
        host.Taking = key =>
        {
            if (key == Keys.AltQ) cell = (game.Playing.MapPosition.X, game.Playing.MapPosition.Y);
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        Assert.Equal((10, end), cell);
    }
}
