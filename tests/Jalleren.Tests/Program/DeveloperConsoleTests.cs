using Jalleren.DevConsole;
using Jalleren.Host.Sdl;
using Jalleren.Platform;
using Jalleren.Platform.Reporting;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using Jalleren.Tests.Platform;
using Jalleren.Tests.Presentation;

namespace Jalleren.Tests.Program;

/// <summary>The developer console as the program makes it (Program.OpenConsole) and as its SDL host opens it.</summary>
public class DeveloperConsoleTests
{
    [Fact]
    public void TheProgramsCommandsAnswerOnTheGameBeingPlayed()
    {
        using var files = TitleMenuTests.Title(new ContentFiles()).World();
        using var temp = new TempFolder();
        // Reports go under a file, so the report command's zip cannot be made and no folder or form is opened.
        File.WriteAllText(temp.Combine("file"), "");
        var reports = new ReportService(new ReportLocations(temp.Combine("file", "reports"), temp.Path, temp.Path), "1.0", "", null, new Scrubber("", ""));
        // A quickstart on a card that waits (999, a card the table does not know), then Alt-Q and yes.
        var host = new TestHost().Press(Keys.ForCharacter('q'), Keys.AltQ, Keys.ForCharacter('y'));
        var game = new JallerenGame(host, files.Files()) { ShowStartUp = false, PlayOpening = false, QuickstartCard = 999, Seed = () => 7 };
        using var overlay = global::Program.OpenConsole(game, ResolvedSettings.Resolve(new CommandLineOptions(), _ => null, new GameSettings()), "1.0", reports);
        ConsoleResult[] said = [];
        host.Taking = key => { if (key == Keys.AltQ) said = [.. new[] { "money", "music off", "report" }.Select(overlay.Console.Execute)]; };

        game.Run();

        Assert.Matches(@"^purse \d+ fl \d+ gr \d+ pf$", said[0].Lines[0]);
        Assert.Equal(["music off"], said[1].Lines);
        Assert.False(game.Options.Music);
        Assert.StartsWith("The report could not be made: ", said[2].Lines.Single());
    }

    [Fact]
    public void F11OpensTheConsoleInTheHostsKeyHandling()
    {
        SdlNative.SDL_SetHint("SDL_VIDEO_DRIVER", "offscreen");
        using var host = new SdlHost("console");
        using var overlay = new ConsoleOverlay(new GameConsole(), null, 16, _ => { });
        host.Console = overlay;
        var f11 = new SdlNative.SdlEvent { Keyboard = new() { Type = SdlNative.SDL_EVENT_KEY_DOWN, Scancode = SdlNative.SDL_SCANCODE_F11 } };
        Assert.True(SdlNative.SDL_PushEvent(ref f11));

        host.Pump();

        Assert.True(overlay.Console.IsOpen);
    }
}
