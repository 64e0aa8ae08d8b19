/*
 * Covers SettingsFile, which writes, finds, reads and parses the settings JSON. It also covers
 * ResolvedSettings, which merges command line options, environment variables and the parsed
 * GameSettings into final values. Parse and Load return a SettingsLoad whose Problems list
 * collects complaints and leaves the faulty field null. Resolve instead throws on a bad command
 * line value.
 */
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class SettingsTests
{
    [Fact]
    public void TemplateIsWrittenOnceAndReadsBackWithoutProblems()
    {
        using var temp = new TempFolder();
        string path = temp.Combine("cfg", SettingsFile.FileName);

        Assert.True(SettingsFile.TryWriteTemplate(path, out _));
        // A second write finds the file and refuses rather than overwrite it.
        Assert.False(SettingsFile.TryWriteTemplate(path, out string again));
        Assert.Contains("not overwritten", again);
        // With no explicit path, the file in the second folder given is the one found.
        Assert.Equal(path, SettingsFile.Locate(null, temp.Combine("cfg"), temp.Combine("appdata")));

        SettingsLoad load = SettingsFile.Load(path);
        Assert.Empty(load.Problems);
        Assert.Equal(1, load.Settings.Scale);
        Assert.Equal("sharp", load.Settings.Filter);
        Assert.Equal("config", load.Settings.SoundCard);
    }

    [Fact]
    public void CommandLineWinsOverEnvironmentFileAndDefaults()
    {
        // The second argument is the base folder for relative paths, so "pack" becomes
        // "/base/pack" after resolving; display.colour is the only problem.
        SettingsLoad file = SettingsFile.Parse("""
            // comments and trailing commas are allowed
            {
              "gameFolder": "game", "savesFolder": "saves",
              "display": { "hdPack": "pack", "resolution": "1440x800", "filter": "CRT", "colour": 1, },
            }
            """, "/base");
        Assert.Equal(["unknown key \"display.colour\" ignored"], file.Problems);

        var environment = new Dictionary<string, string?> { ["JALLEREN_DIR"] = "/env/game", ["JALLEREN_SAVES"] = "/env/saves" };
        var cli = new CommandLineOptions { GameFolder = "/cli/game" };
        // Each value comes from the command line first, then the environment, then the file. So
        // gameFolder comes from the command line, savesFolder from JALLEREN_SAVES and hdPack from
        // the file.
        ResolvedSettings resolved = ResolvedSettings.Resolve(cli, v => environment.GetValueOrDefault(v), file.Settings);

        Assert.Equal("/cli/game", resolved.GameFolder);
        Assert.Equal("/env/saves", resolved.SavesFolder);
        Assert.Equal("/base/pack", resolved.HdPack);
        Assert.Equal((1440, 800), resolved.Window);
        Assert.Equal(PictureFilter.Crt, resolved.Filter);
        // Keys absent everywhere fall back to defaults: no MT-32 ROMs, font size 14 and the banner
        // shown.
        Assert.Null(resolved.Mt32Roms);
        Assert.Equal(14, resolved.ConsoleFontSize);
        Assert.True(resolved.ShowBanner);
    }

    [Theory]
    [InlineData("x2", null, null)]
    [InlineData("0", null, null)]
    [InlineData(null, "800by600", null)]
    [InlineData(null, "-800x600", null)]
    [InlineData(null, null, "blurry")]
    public void BadScaleResolutionOrFilterIsRefused(string? scale, string? resolution, string? filter)
    {
        var cli = new CommandLineOptions { Scale = scale, Resolution = resolution, Filter = filter };
        Exception error = Assert.ThrowsAny<Exception>(() => ResolvedSettings.Resolve(cli, _ => null, new GameSettings()));
        // Either exception type passes, and the type's name is shown if another one is thrown.
        Assert.True(error is FormatException or ArgumentException, error.GetType().Name);
    }

    [Fact]
    public void CommandLineScaleDropsTheFilesResolutionAndNamesItselfForBothKeys()
    {
        var file = new GameSettings { Resolution = "1440x800" };
        var cli = new CommandLineOptions { Scale = "3", NoAudio = true, Sound = "sb" };

        // The command-line scale multiplies a 720x400 window: 3 gives 2160x1200, and the file's
        // 1440x800 resolution is ignored.
        Assert.Equal((2160, 1200), ResolvedSettings.Resolve(cli, _ => null, file).Window);
        // Overrides maps each settings key to what overrode it. Here --scale is named for the
        // resolution too, and --no-audio is named for sound.card even though a sound card was also
        // given.
        var overrides = cli.Overrides(v => v == "JALLEREN_DIR" ? "/env" : null);
        Assert.Equal("--scale", overrides["display.resolution"]);
        Assert.Equal("--no-audio", overrides["sound.card"]);
        Assert.Equal("JALLEREN_DIR", overrides["gameFolder"]);
    }

    [Theory]
    [InlineData("""{ "display": { "scale": 0 } }""", "must be a positive whole number")]
    [InlineData("""{ "display": { "resolution": "big" } }""", "must be WIDTHxHEIGHT")]
    [InlineData("""{ "display": { "filter": "blurry" } }""", "must be one of sharp")]
    [InlineData("""{ "sound": { "card": "gus" } }""", "must be one of config")]
    [InlineData("""{ "console": { "fontSize": 65 } }""", "from 6 to 64")]
    [InlineData("""{ "sound": { "configDrk": { "card": "ultrasound" } } }""", "the card's number")]
    [InlineData("""{ "display": [] }""", "must be an object")]
    [InlineData("""[1]""", "top level must be an object")]
    [InlineData("""{ "gameFolder": """, "not valid JSON")]
    public void FileValuesThatNameNothingAreReportedAndKeepTheDefault(string text, string problem)
    {
        SettingsLoad load = SettingsFile.Parse(text);

        // Each bad text yields exactly one problem, and scale, filter and sound card stay null
        // instead of taking some other value.
        Assert.Contains(problem, Assert.Single(load.Problems));
        Assert.Null(load.Settings.Scale);
        Assert.Null(load.Settings.Filter);
        Assert.Null(load.Settings.SoundCard);
    }

    [Fact]
    public void FileReadsSoundCardInAnyCaseAndConfigDrkInHex()
    {
        SettingsLoad load = SettingsFile.Parse("""
            { "sound": { "card": "MT32", "configDrk": { "card": "sbpro2", "port": "0x220", "irq": "7", "dma": "1h" } },
              "display": { "scale": 2, "resolution": "640x400" } }
            """);

        Assert.Empty(load.Problems);
        Assert.Equal("mt32", load.Settings.SoundCard);
        // The port is read as hex from its 0x prefix and the dma from its h suffix, and the card
        // name is stored as its number.
        Assert.Equal(new ConfigDrkSettings(4, 0x220, 7, 1), load.Settings.ConfigDrk);
        // Scale stays null here, with no problem reported, although 2 was given alongside a
        // resolution.
        Assert.Null(load.Settings.Scale);
    }

    [Fact]
    public void UnreadableFileGivesTheDefaultsAndOneProblem()
    {
        using var temp = new TempFolder();
        SettingsLoad load = SettingsFile.Load(temp.Combine("missing.json"));

        // A missing file gives one "cannot read" problem rather than an exception.
        Assert.Contains("cannot read", Assert.Single(load.Problems));
        Assert.Null(load.Settings.GameFolder);
    }
}
