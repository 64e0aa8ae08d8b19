using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalleren.DevConsole;

/// <summary>
/// The debug console, UI- and engine-agnostic: it holds the transcript, the edit line and the
/// command registry, and implements none of the presentation. The host owns the key bindings and
/// the overlay. Only "help" and "clear" are registered here; other commands are added by the host.
/// </summary>
public sealed class GameConsole
{
	/// <summary>
	/// How many transcript lines are kept. Bounded so a long session cannot balloon memory or
	/// first-show latency; oldest lines fall off first.
	/// </summary>
	public const int ScrollbackLimit = 1000;

	/// <summary>
	/// Names match ignoring case, so "HELP" runs help.
	/// </summary>
	private readonly Dictionary<string, ConsoleCommand> _commands = new(StringComparer.OrdinalIgnoreCase);
	private readonly List<ConsoleLine> _lines = [];
	private readonly List<string> _history = [];
	/// <summary>
	/// Index into _history; a value equal to Count means past the newest entry, shown as an empty
	/// line.
	/// </summary>
	private int _historyAt;

	public GameConsole()
	{
		Add(new ConsoleCommand("help", "help [command]", Help));
		Add(new ConsoleCommand("clear", "clear", _ =>
		{
			// This runs after Execute has echoed "> clear", so that echo is removed too.
			_lines.Clear();
			return ConsoleResult.Ok();
		}));
	}

	/// <summary>The edit line. Purely editable; it is handed off on Enter to Execute.</summary>
	public string Input { get; private set; } = "";

	/// <summary>Where in Input the next typed character lands, in characters.</summary>
	public int Cursor { get; private set; }

	public bool IsOpen { get; set; }

	/// <summary>The transcript, oldest first. At most ScrollbackLimit lines.</summary>
	public IReadOnlyList<ConsoleLine> Lines => _lines;

	/// <summary>
	/// Lines pushed back from the bottom; 0 follows the tail. Any new output snaps it back to 0
	/// so a command's result is always on screen.
	/// </summary>
	public int ScrollOffset { get; private set; }

	/// <summary>Every registered command.</summary>
	public IReadOnlyCollection<ConsoleCommand> Commands => _commands.Values;

	/// <summary>Optional tap that sees every written line.</summary>
	public Action<string, ConsoleLineKind>? Echo { get; set; }

	/// <summary>
	/// A later command with the same name, ignoring case, replaces the earlier one, built-ins
	/// included.
	/// </summary>
	public void Add(ConsoleCommand command) => _commands[command.Name] = command;

	/// <summary>Show the console, or hide it. The transcript and any typed line are kept.</summary>
	public void Toggle() => IsOpen = !IsOpen;

	/// <summary>
	/// Writes text to the transcript as one or more lines. It does not touch the edit line, so
	/// commands may write at any time without disturbing typing.
	/// </summary>
	public void Write(string text, ConsoleLineKind kind = ConsoleLineKind.Output)
	{
		// Dropping \r makes \r\n a single break; empty text or a trailing \n still yields an empty
		// line.
		foreach (string line in text.Replace("\r", "").Split('\n'))
		{
			_lines.Add(new ConsoleLine(line, kind));
			Echo?.Invoke(line, kind);
		}
		// Trimmed once after all lines are added: 998 lines plus 5 leaves 1000, dropping the 3
		// oldest. Echo has already seen every line, dropped ones included.
		if (_lines.Count > ScrollbackLimit)
		{
			_lines.RemoveRange(0, _lines.Count - ScrollbackLimit);
		}
		ScrollOffset = 0;
	}

	/// <summary>
	/// Puts text into the edit line at the cursor. Text must be plain: a line is one command
	/// line, so control characters are dropped rather than mangled into the input afterwards.
	/// </summary>
	public void Type(string text)
	{
		// Cursor stays within 0..Input.Length; every edit method keeps that range.
		string clean = new(text.Where(c => !char.IsControl(c)).ToArray());
		Input = Input.Insert(Cursor, clean);
		Cursor += clean.Length;
	}

	public void Backspace()
	{
		if (Cursor == 0)
		{
			return;
		}
		Input = Input.Remove(Cursor - 1, 1);
		Cursor--;
	}

	public void Delete()
	{
		// The cursor stays put, so the next character slides under it.
		if (Cursor < Input.Length)
		{
			Input = Input.Remove(Cursor, 1);
		}
	}

	public void MoveCursor(int by) => Cursor = Math.Clamp(Cursor + by, 0, Input.Length);

	public void Home() => Cursor = 0;

	public void End() => Cursor = Input.Length;

	/// <summary>
	/// Steps through commands already run this session: -1 is older, +1 newer, and stepping past
	/// the newest leaves an empty line. Limited to this session.
	/// </summary>
	public void Recall(int by)
	{
		if (_history.Count == 0)
		{
			return;
		}
		// Submit leaves the index at Count, so the first -1 lands on the newest entry.
		_historyAt = Math.Clamp(_historyAt + by, 0, _history.Count);
		Input = _historyAt == _history.Count ? "" : _history[_historyAt];
		Cursor = Input.Length;
	}

	/// <summary>
	/// Moves the transcript up or down the given number of lines, kept within the transcript.
	/// </summary>
	public void Scroll(int lines) =>
		ScrollOffset = Math.Clamp(ScrollOffset + lines, 0, Math.Max(0, _lines.Count - 1));

	/// <summary>
	/// Runs whatever is on the edit line and clears it. Argument, format, overflow and state
	/// faults in a command are caught and shown in the transcript as an error.
	/// </summary>
	public void Submit()
	{
		// The edit line is cleared even when blank, so Enter on only spaces just empties it.
		string line = Input.Trim();
		Input = "";
		Cursor = 0;
		if (line.Length == 0)
		{
			return;
		}
		// Only consecutive repeats are skipped; the same line run twice with another in between is
		// stored twice.
		if (_history.Count == 0 || _history[^1] != line)
		{
			_history.Add(line);
		}
		_historyAt = _history.Count;
		Execute(line);
	}

	/// <summary>
	/// Runs one command line without going through the edit line: the same path Submit uses, so
	/// an echo, an unknown command, and a rejected argument all look the same to the caller.
	/// </summary>
	public ConsoleResult Execute(string line)
	{
		Write("> " + line, ConsoleLineKind.Command);
		// Split on spaces only: runs of spaces collapse, quotes do not group words, and a tab
		// stays inside a word.
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		ConsoleResult result;
		// Reached only through direct calls, since Submit returns early on blank lines.
		if (words.Length == 0)
		{
			result = ConsoleResult.Ok();
		}
		else if (!_commands.TryGetValue(words[0], out ConsoleCommand? command))
		{
			result = ConsoleResult.Error($"unknown command \"{words[0]}\"; type help");
		}
		else
		{
			try
			{
				result = command.Run(words[1..]);
			}
			catch (Exception e) when (e is ArgumentException or FormatException or OverflowException
				or InvalidOperationException)
			{
				result = ConsoleResult.Error(e.Message, "usage: " + command.Usage);
			}
		}
		foreach (string l in result.Lines)
		{
			Write(l, result.IsError ? ConsoleLineKind.Error : ConsoleLineKind.Output);
		}
		return result;
	}

	/// <summary>
	/// "help" lists every command as its usage line; "help name" shows one command's usage. Sorted
	/// by name for a stable, scannable order whatever the registration order was.
	/// </summary>
	private ConsoleResult Help(string[] words)
	{
		if (words.Length > 0)
		{
			if (!_commands.TryGetValue(words[0], out ConsoleCommand? command))
			{
				return ConsoleResult.Error($"unknown command \"{words[0]}\"");
			}
			return ConsoleResult.Ok(command.Usage);
		}
		// The sort is ordinal, so names differing only in case are ordered by case.
		return ConsoleResult.Ok(
			[.. _commands.Values.OrderBy(c => c.Name, StringComparer.Ordinal).Select(c => c.Usage)]);
	}
}
