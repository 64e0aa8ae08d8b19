using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalleren.Platform;

/// <summary>
/// Writes settings into an existing settings file in place: only the values of the keys set
/// change, so the file's comments, order and every other line stay as the player left them.
/// Keys are dotted as in <see cref="SettingsFile"/>'s problem lines ("gameFolder",
/// "display.scale"); a key the file lacks is added at the top of its section, and a missing
/// section at the top of the file.
/// </summary>
public static class SettingsFileEdits
{
    private static readonly JsonReaderOptions ReadOptions =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Writes the game folder that was found; unless <paramref name="replace"/>, a folder the
    /// file already names is kept.
    /// </summary>
    public static bool TrySetGameFolder(string path, string folder, bool replace, out string message)
    {
        if (!replace && TryRead(path, out string text, out message)
            && SettingsFile.Parse(text).Settings.GameFolder is { } named)
        {
            message = $"{path} already names the game folder {named}; kept";
            return false;
        }
        // Forward slashes, as the launcher writes paths: no escaping in the file.
        return TrySet(path, new Dictionary<string, JsonNode?> { ["gameFolder"] = folder.Replace('\\', '/') }, out message);
    }

    /// <summary>Sets each dotted key to its value and writes the file once; false when nothing could be written.</summary>
    public static bool TrySet(string path, IReadOnlyDictionary<string, JsonNode?> changes, out string report)
    {
        if (!TryRead(path, out string text, out report))
            return false;
        try
        {
            foreach (var (key, value) in changes)
                text = Set(text, key.Split('.'), value?.ToJsonString() ?? "null");
        }
        catch (JsonException m)
        {
            report = $"{path} is not valid JSON ({m.Message}); not changed";
            return false;
        }

        try
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }
        catch (Exception m) when (m is IOException or UnauthorizedAccessException)
        {
            report = $"cannot write {path}: {m.Message}";
            return false;
        }
        report = $"wrote {string.Join(", ", changes.Select(c => $"{c.Key} = {c.Value?.ToJsonString() ?? "null"}"))} to {path}";
        return true;
    }

    private static bool TryRead(string path, out string text, out string message)
    {
        try
        {
            text = File.ReadAllText(path);
            message = "";
            return true;
        }
        catch (Exception m) when (m is IOException or UnauthorizedAccessException)
        {
            text = "";
            message = $"cannot read {path}: {m.Message}";
            return false;
        }
    }

    /// <summary>
    /// The text with the value at <paramref name="key"/> replaced by <paramref name="json"/>, or
    /// the key added to the deepest of its objects the text has.
    /// </summary>
    private static string Set(string text, string[] key, string json)
    {
        // The reader counts in UTF-8 bytes.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        var reader = new Utf8JsonReader(bytes, ReadOptions);
        // The names of the objects the reader is in.
        var path = new List<string>();
        // The deepest object on the key's way so far, its depth, and where its braces open.
        int matched = 0;
        long insertAt = -1;
        string? property = null;
        while (reader.Read())
            switch (reader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    property = reader.GetString();
                    if (property == key[^1] && path.SequenceEqual(key[..^1]))
                    {
                        reader.Read();
                        long start = reader.TokenStartIndex;
                        reader.Skip();
                        return Splice(bytes, start, reader.BytesConsumed, json);
                    }
                    break;
                case JsonTokenType.StartObject:
                    // The root has no name; every other object is a property's value.
                    if (reader.CurrentDepth > 0) path.Add(property!);
                    if (path.Count < key.Length && path.SequenceEqual(key[..path.Count]) && (insertAt < 0 || path.Count > matched))
                        (matched, insertAt) = (path.Count, reader.BytesConsumed);
                    break;
                case JsonTokenType.EndObject:
                    if (path.Count > 0) path.RemoveAt(path.Count - 1);
                    break;
                case JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }
        if (insertAt < 0)
            throw new JsonException("the top level is not an object");

        // Not there: added after the opening brace of the deepest object found, with the objects
        // still missing around it; the trailing comma is allowed by the reader.
        string added = json;
        for (int level = key.Length - 1; level >= matched; level--)
            added = $"\"{key[level]}\": " + (level == key.Length - 1 ? added : "{ " + added + " }");
        string indent = new(' ', 2 * (matched + 1));
        return Splice(bytes, insertAt, insertAt, $"\n{indent}{added},");
    }

    private static string Splice(byte[] bytes, long start, long end, string text) =>
        Encoding.UTF8.GetString(bytes, 0, (int)start) + text
        + Encoding.UTF8.GetString(bytes, (int)end, bytes.Length - (int)end);
}
