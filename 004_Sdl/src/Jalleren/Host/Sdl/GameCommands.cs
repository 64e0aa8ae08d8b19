using Jalleren.Core;
using Jalleren.DevConsole;

namespace Jalleren.Host.Sdl;

/// <summary>The developer console's commands on the game being played: what the party is, has and when it is.</summary>
internal static class GameCommands
{
    public static void Register(GameConsole console, Func<GameState?> playing)
    {
        console.Add(new ConsoleCommand("party", "party  (the party's members: name, age and status)",
            _ => With(playing, state => [.. state.Party.Present.Select(m => $"{m.Name}, {m.Age}, {m.Status}")])));
        console.Add(new ConsoleCommand("money", "money  (the party's purse and bank notes)", _ => With(playing, state =>
        [
            $"purse {state.Party.Purse.Florins} fl {state.Party.Purse.Groschen} gr {state.Party.Purse.Pfennigs} pf",
            $"bank notes {state.Party.BankNotes.Florins} fl {state.Party.BankNotes.Groschen} gr {state.Party.BankNotes.Pfennigs} pf",
        ])));
        console.Add(new ConsoleCommand("date", "date  (the game's date and hour, and where the party is)", _ => With(playing, state =>
        [
            $"{state.Date.Day}.{state.Date.Month + 1}.{state.Date.Year}, hour {state.Date.Hour}",
            state.Here is { } here ? "at " + here.Name : "on the map",
        ])));
    }

    /// <summary>The command's lines on the state, or an error while no game is being played.</summary>
    private static ConsoleResult With(Func<GameState?> playing, Func<GameState, string[]> lines) =>
        playing() is { } state ? ConsoleResult.Ok(lines(state)) : ConsoleResult.Error("No game is being played.");
}
