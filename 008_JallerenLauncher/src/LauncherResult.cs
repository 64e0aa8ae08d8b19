/*
 * Records holding the launcher's outcome and which ROM types a folder holds.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Jalleren.Platform;

namespace Jalleren.Launcher;

public sealed record RomStatus(string Folder, bool Mt32, bool Cm32l)
{
    /// <summary>
    /// True when either ROM type is present.
    /// </summary>
    public bool Found => Mt32 || Cm32l;
}

public sealed record LauncherResult(LauncherChoice Choice, GameSettings Settings,
    IReadOnlyDictionary<string, JsonNode> Changes);
