using Jalleren.Content;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Simulation;
using Jalleren.Tests.Content;

namespace Jalleren.Tests.Presentation;

public class CampScreenTests
{
    [Fact]
    public void ACampInTheWildSpendsADayUnderTheCampRulesAndRefusesSavingWhileUp()
    {
        using var files = new ContentFiles().Screens().World().Picture("campwild", 4, 4, 3);
        var host = new TestHost().Press(Keys.AltS, Keys.ForCharacter('s'), Keys.ForCharacter('l'));
        var ui = new JallerenGame(host, files.Files()).Ui;
        var world = WorldData.Load(files.Files());
        var state = NewGame.Quickstart(world, 7);
        int saves = 0;
        var hotKeys = new HotKeys(ui, state, ui.Options) { Save = () => saves++ };
        ui.GameKey = hotKeys.Handle;
        var before = state.Date;

        new GameScreens2(ui, new PartyPanel(ui), state, world, null!) { HotKeys = hotKeys }.Camp((int)CampPlace.Wilderness);

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The day lasts until five in the morning, a day later when that is less than nine hours off.
        Assert.Equal((5, true), (state.Date.Hour, state.Date.DaysSince(before) >= 0 && state.Date != before));
        // Alt-S was refused in camp, and saving is offered again once the camp is left.
        Assert.Equal((0, 1), (saves, hotKeys.SaveGameItem));
    }
}
