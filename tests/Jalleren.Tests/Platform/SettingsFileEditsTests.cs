/*
 * Edits a commented JSON settings file in place through SettingsFileEdits and reads the result
 * back with SettingsFile.Load. The checks are that values land, that the player's comments
 * survive, and that files which cannot be reached or parsed are left as they were.
 */
using System.Text.Json.Nodes;
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class SettingsFileEditsTests
{
    [Fact]
    public void EditsAreWrittenInPlaceAndReadBack()
    {
        using var temp = new TempFolder();
        string path = temp.Combine(SettingsFile.FileName);
        File.WriteAllText(path, """
            // the player's own words
            {
              "gameFolder": "",   // found and written here
              "display": {
                "scale": 1,
                "filter": "sharp",
              },
              "mods": ["a"],
            }
            """);
        string game = temp.Combine("game");

        // With replace: false the game folder is written only while the stored value is empty; the
        // second call finds it set and reports it was kept.
        Assert.True(SettingsFileEdits.TrySetGameFolder(path, game, replace: false, out _));
        Assert.False(SettingsFileEdits.TrySetGameFolder(path, temp.Combine("other"), replace: false, out string kept));
        // Dotted keys address nested objects, and sections that are not there yet, such as sound
        // and startup, are created.
        Assert.True(SettingsFileEdits.TrySet(path, new Dictionary<string, JsonNode?>
        {
            ["display.scale"] = 2, ["display.resolution"] = "", ["sound.card"] = "sb", ["startup.banner"] = false,
        }, out _));

        SettingsLoad load = SettingsFile.Load(path);
        Assert.Empty(load.Problems);
        Assert.Equal((game, 2, "sharp", "sb", false),
            (load.Settings.GameFolder, load.Settings.Scale, load.Settings.Filter, load.Settings.SoundCard, load.Settings.Banner));
        Assert.Equal(["a"], load.Settings.Mods);
        Assert.Contains("kept", kept);
        string text = File.ReadAllText(path);
        Assert.Contains("// the player's own words", text);
        Assert.Contains("// found and written here", text);
    }

    [Fact]
    public void SettingsThatCannotBeEditedAreLeftAlone()
    {
        using var temp = new TempFolder();
        string broken = temp.Combine("broken.json"), file = temp.Combine("file");
        File.WriteAllText(broken, "{ \"gameFolder\": ");
        File.WriteAllText(file, "");

        // Combining a name under a plain file gives a path that cannot be read, so the error is
        // about reading, not parsing.
        Assert.False(SettingsFileEdits.TrySetGameFolder(Path.Combine(file, SettingsFile.FileName), "/game", replace: true, out string unwritable));
        Assert.False(SettingsFileEdits.TrySetGameFolder(broken, "/game", replace: true, out string invalid));
        Assert.StartsWith("cannot read", unwritable);
        Assert.Contains("not valid JSON", invalid);
        // A failed edit leaves the broken file exactly as it was.
        Assert.Equal("{ \"gameFolder\": ", File.ReadAllText(broken));
    }
}
