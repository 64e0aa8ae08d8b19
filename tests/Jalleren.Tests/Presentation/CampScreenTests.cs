using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class CampScreenTests
{
    /// <summary>
    /// The title, the world and a map of 21 × 140 cells of light geest (code 7, seven cells a byte)
    /// that the 90 cities leave by cell (10, 30), with the pictures of the map, the wild camp and the save dialog.
    /// </summary>
    internal static ContentFiles Map(ContentFiles game)
    {
        const int width = 21, height = 140;
        var map = Join([Word(width), Word(height), .. Enumerable.Range(0, height).Select(r => Dword(4 + 4 * height + 3 * r)),
            .. Enumerable.Repeat<byte[]>([0xE7, 0xE7, 0xE7], height)]);
        var city = Text("Koeln", 622);
        Join(Word(10), Word(30)).CopyTo(city, 70);
        return TitleMenuTests.Title(game).World().With("DARKLAND.MAP", map).With("DARKLAND.CTY", Join([[90], .. Enumerable.Repeat(city, 90)]))
            .Picture("mapicons", 4, 4, 5).Picture("mapicon2", 4, 4, 6).Picture("charicon", 4, 4, 7).Picture("campwild", 4, 4, 3).Picture("textback", 4, 4, 6);
    }

    [Fact]
    public void OnTheMapCCampsInTheWildWhereADayIsSpentAndSavingIsRefused()
    {
        using var files = Map(new ContentFiles());
        // C on the map camps; in camp Alt-S is refused, S spends a day and L leaves; back on the map
        // Alt-S and Return save.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.ForCharacter('c'), Keys.AltS, Keys.ForCharacter('s'),
            Keys.ForCharacter('l'), Keys.AltS, Keys.Enter, Keys.AltQ, Keys.ForCharacter('y'));
        int saves = 0;
        var game = new JallerenGame(host, files.Files())
        {
            ShowStartUp = false, PlayOpening = false, QuickstartCard = 12, Seed = () => 7, SaveUsed = (_, _, _) => saves++,
        };
        Jalleren.Core.Time.GameDate camped = default;
        (int Hour, int Days) left = default;
        host.Taking = key =>
        {
            if (key == Keys.ForCharacter('c')) camped = game.Playing.Date;
            if (key == Keys.Enter) left = (game.Playing.Date.Hour, game.Playing.Date.DaysSince(camped));
        };
        game.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The day lasts until five in the morning; only the Alt-S on the map saved.
        Assert.Equal((5, 1, 1), (left.Hour, left.Days, saves));
    }
}
