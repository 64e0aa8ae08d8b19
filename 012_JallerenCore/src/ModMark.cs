namespace Jalleren.Core;

/// <summary>A mod that was active when a game was saved: its id, name and version.</summary>
public sealed record ModMark(string Id, string Name, string Version);
