/*
 * Holds each game setting as a nullable value in GameSettings, and the config.drk card, port, IRQ
 * and DMA numbers in ConfigDrkSettings. Copy gives a second GameSettings that can be edited
 * without changing the first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jalleren.Platform;

public sealed class GameSettings
{
    public string? GameFolder { get; set; }
    public string? SavesFolder { get; set; }
    public int? Scale { get; set; }
    public string? Resolution { get; set; }
    public bool? Fullscreen { get; set; }
    public string? HdPack { get; set; }
    public bool? CleanDrawing { get; set; }
    public string? Filter { get; set; }
    public bool? CrtCurvature { get; set; }
    public string? SoundCard { get; set; }
    public string? Mt32Roms { get; set; }
    public string? AudioPack { get; set; }
    public string? SoundFont { get; set; }
    public List<string>? Mods { get; set; }
    public ConfigDrkSettings? ConfigDrk { get; set; }
    public bool? Banner { get; set; }
    public bool? Intro { get; set; }
    public List<string>? CommandLine { get; set; }
    public string? TextFont { get; set; }
    public string? ScreenshotsFolder { get; set; }
    public string? SdlLibrary { get; set; }
    public bool? MouseWheel { get; set; }
    public bool? CardMenuKeys { get; set; }
    public bool? ConsoleEnabled { get; set; }
    public string? ConsoleFont { get; set; }
    public int? ConsoleFontSize { get; set; }

    /// <summary>
    /// The sound-card names in order; every one but "config" is also a key of
    /// ConfigDrkSettings.CardNames.
    /// </summary>
    public static readonly IReadOnlyList<string> SoundCards =
        ["config", "adlib", "sb", "sbpro2", "mt32", "cm32l", "speaker", "none"];

    public GameSettings Copy()
    {
        GameSettings result = (GameSettings)MemberwiseClone();
        // MemberwiseClone copies only the list references, so both lists are copied anew; adding
        // to the copy's Mods leaves this object's list as it was. ConfigDrk stays shared, since a
        // positional record's properties are init-only.
        result.Mods = Mods?.ToList();
        result.CommandLine = CommandLine?.ToList();
        return result;
    }
}

/// <summary>
/// Every value defaults to null. CardNames lookups ignore case, so "MT32", "roland" and "cm32l" all
/// give 7.
/// </summary>
public sealed record ConfigDrkSettings(
    int? Card = null,
    int? Port = null,
    int? Irq = null,
    int? Dma = null)
{
    // The sound-card and music-card codes config.drk holds.
    public static readonly IReadOnlyDictionary<string, int> CardNames =
        new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["adlib"] = 0, ["covox"] = 1, ["sb"] = 2, ["sbpro"] = 3, ["sbpro2"] = 4,
            ["pas"] = 5, ["pas16"] = 6, ["roland"] = 7, ["mt32"] = 7, ["cm32l"] = 7,
            ["speaker"] = 127, ["none"] = 65535,
        };
}
