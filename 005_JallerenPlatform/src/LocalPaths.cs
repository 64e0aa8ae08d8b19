using System.Text.Json;

namespace Jalleren.Platform;

/// <summary>
/// Machine-local locations: the game, the saves and the music the original
/// program needs, found by climbing from the executable (then the working
/// directory) until a local/paths.json answers.
/// </summary>
public static class LocalPaths
{
    public const string RootVariable = "JALLEREN_ROOT";

    /// <summary>
    /// The path under key, environment first. A relative path resolves against
    /// the root: named in the environment, or the folder holding the repository.
    /// </summary>
    public static string? Get(string key, string variable)
    {
        // A value from the environment is returned as given, not resolved against any root.
        if (Environment.GetEnvironmentVariable(variable) is var fromEnvironment
            && !string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment;

        // The executable's folder is tried before the working directory. Each start climbs no
        // higher than the filesystem root.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
            {
                var file = Path.Combine(directory.FullName, "local", "paths.json");
                if (File.Exists(file))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(file));
                        if (document.RootElement.TryGetProperty(key, out var value)
                            && value.GetString() is { Length: > 0 } path)
                        {
                            return Resolve(path, directory.FullName, Environment.GetEnvironmentVariable(RootVariable));
                        }
                    }
                    catch (JsonException)
                    {
                        Console.Error.WriteLine($"cannot read {file}");
                    }

                    // The first paths.json found ends this start's climb, whether it held the key,
                    // lacked it or could not be parsed. The next start is then tried.
                    break;
                }

                // the repository's root ends the climb
                if (File.Exists(Path.Combine(directory.FullName, "Jalleren.slnx")))
                    break;
            }
        }

        return null;
    }

    public static string Resolve(string path, string repository, string? root)
    {
        if (Path.IsPathRooted(path))
            return path;
        // Without a root, a relative path resolves against the parent of the folder holding
        // local/: "game" found under /src/jalleren gives /src/game. Trimming a trailing separator
        // makes GetDirectoryName return that parent, not the folder itself. A filesystem root has
        // no parent and is used as it is.
        var start = string.IsNullOrWhiteSpace(root)
            ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repository)) ?? repository
            : root;
        return Path.GetFullPath(Path.Combine(start, path));
    }
}
