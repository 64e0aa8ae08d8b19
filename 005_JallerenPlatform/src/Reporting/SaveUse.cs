using System;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// What the game last put in a save folder, or took from it, remembered by the launcher so that
/// it can name that save in a report — also after the game has been restarted.
/// </summary>
public sealed record SaveUse(string Folder, string Name, bool Loaded, DateTime When);
