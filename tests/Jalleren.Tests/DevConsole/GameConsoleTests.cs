/*
 * Drives a GameConsole through line editing, submitting, commands, history and scrollback, then
 * checks its Input, Cursor, Lines and the Echo callback. Every test starts from WithEcho, so the
 * only added command is "add" and each result is a known sum; "help" and "clear" come with the
 * console itself.
 */
using Jalleren.DevConsole;

namespace Jalleren.Tests.DevConsole;

public class GameConsoleTests
{
    /// <summary>
    /// The Echo callback appends each line and its kind to the caller's list, so a test can compare
    /// what was echoed against Lines.
    /// </summary>
    private static GameConsole WithEcho(List<(string, ConsoleLineKind)> echoed)
    {
        var console = new GameConsole { Echo = (line, kind) => echoed.Add((line, kind)) };
        console.Add(new ConsoleCommand("add", "add A B", words => ConsoleResult.Ok((int.Parse(words[0]) + int.Parse(words[1])).ToString())));
        return console;
    }

    [Fact]
    public void TypedLineIsEditedRunAndKeptInTheTranscript()
    {
        var echoed = new List<(string, ConsoleLineKind)>();
        GameConsole console = WithEcho(echoed);
        // Trace: Home then two steps right puts the cursor after "ad" and "d" makes "add"; End
        // then one step left puts it before the final 0, which Delete removes, and "3" makes 43.
        // The tab does not survive into Input, as the expected "add 2 43" shows.
        console.Type("ad 2\t 40");
        console.Home();
        console.MoveCursor(2);
        console.Type("d");
        console.End();
        console.MoveCursor(-1);
        console.Delete();
        console.Type("3");
        Assert.Equal("add 2 43", console.Input);

        // Submit empties Input and appends the command with a "> " prefix, then the output 45 (2 +
        // 43).
        console.Submit();

        Assert.Equal("", console.Input);
        Assert.Equal([new ConsoleLine("> add 2 43", ConsoleLineKind.Command), new ConsoleLine("45", ConsoleLineKind.Output)], console.Lines);
        Assert.Equal(console.Lines.Select(l => (l.Text, l.Kind)), echoed);
    }

    /// <summary>
    /// "HELP" shows that command names match in any case, and that help reports an unknown argument
    /// without the "type help" hint.
    /// </summary>
    [Theory]
    [InlineData("frobnicate", "unknown command \"frobnicate\"; type help")]
    [InlineData("add 1 x", "usage: add A B")]
    [InlineData("HELP nothing", "unknown command \"nothing\"")]
    public void FaultsShowAsErrorLines(string line, string shown)
    {
        var console = WithEcho([]);
        ConsoleResult result = console.Execute(line);

        Assert.True(result.IsError);
        Assert.Contains(new ConsoleLine(shown, ConsoleLineKind.Error), console.Lines);
    }

    [Fact]
    public void HelpListsUsagesByNameAndClearEmptiesTheTranscriptWithItsEcho()
    {
        var console = WithEcho([]);
        // Usages come back sorted by command name, built-ins included; "CLEAR" also removes its
        // own command line, so nothing is left.
        Assert.Equal(["add A B", "clear", "help [command]"], console.Execute("help").Lines);

        console.Execute("CLEAR");

        Assert.Empty(console.Lines);
    }

    [Fact]
    public void HistoryStepsBackAndPastTheNewestToAnEmptyLine()
    {
        var console = WithEcho([]);
        foreach (var line in new[] { "help", "help", "clear" })
        {
            console.Type(line);
            console.Submit();
        }

        // Both "help" submissions stay in the history, so two more steps back are needed to reach
        // the oldest. The cursor is then at the end of the recalled line (4), and stepping forward
        // past the newest entry gives an empty line.
        console.Recall(-1);
        Assert.Equal("clear", console.Input);
        console.Recall(-1);
        console.Recall(-1);
        Assert.Equal("help", console.Input);
        Assert.Equal(4, console.Cursor);
        console.Recall(+5);
        Assert.Equal("", console.Input);
    }

    [Fact]
    public void ScrollbackKeepsTheNewestLinesAndNewOutputFollowsTheTail()
    {
        var echoed = new List<(string, ConsoleLineKind)>();
        var console = WithEcho(echoed);
        // Writes ScrollbackLimit + 3 lines; only the newest ScrollbackLimit are kept, and
        // Scroll(5000) clamps to ScrollbackLimit - 1.
        console.Write(string.Join("\n", Enumerable.Range(0, GameConsole.ScrollbackLimit + 3)));
        console.Scroll(5000);
        Assert.Equal(GameConsole.ScrollbackLimit - 1, console.ScrollOffset);

        // New output moves the view back to the tail (offset 0). The "\r\n" ends "tail" and leaves
        // an empty last line.
        console.Write("tail\r\n");

        Assert.Equal(0, console.ScrollOffset);
        Assert.Equal(GameConsole.ScrollbackLimit, console.Lines.Count);
        Assert.Equal(["tail", ""], console.Lines.TakeLast(2).Select(l => l.Text));
        // Echo gets every written line, trimmed ones included: ScrollbackLimit + 3, plus "tail"
        // and the empty line.
        Assert.Equal(GameConsole.ScrollbackLimit + 5, echoed.Count);
    }
}
