using System;
using System.Collections.Generic;

namespace Jalleren.DevConsole;

/// <summary>How a transcript line is displayed.</summary>
public enum ConsoleLineKind { Output, Command, Error }

/// <summary>Output lines a command produces, and whether they report an error.</summary>
public sealed record ConsoleResult(IReadOnlyList<string> Lines, bool IsError = false)
{
	/// <summary>
	/// With no arguments the result writes nothing; each given line becomes its own transcript
	/// line.
	/// </summary>
	public static ConsoleResult Ok(params string[] lines) => new(lines);

	/// <summary>
	/// Every line is shown with the Error kind.
	/// </summary>
	public static ConsoleResult Error(params string[] lines) => new(lines, IsError: true);
}

/// <summary>A named command: how to type it and what it does with its arguments.</summary>
public sealed record ConsoleCommand(string Name, string Usage, Func<string[], ConsoleResult> Run);

/// <summary>One transcript line: its text and how it is displayed.</summary>
public sealed record ConsoleLine(string Text, ConsoleLineKind Kind);
