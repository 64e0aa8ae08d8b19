namespace Jalleren.Launcher;

/// <summary>
/// What is new, read from the release notes (Markdown): the newest section, the first "## "
/// heading's, or the whole text when there is none. Each list item at the start of a line is a
/// note; the lines indented under it are its detail.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>The notes' titles, newest section only.</summary>
    public static IReadOnlyList<string> Items(string notes) => [.. Detailed(notes).Select(n => n.Title)];

    /// <summary>The notes with their details: indented lines joined by ", ", their list marks dropped.</summary>
    public static IReadOnlyList<(string Title, string Detail)> Detailed(string notes)
    {
        var lines = notes.Replace("\r", "").Split('\n').ToList();
        var start = lines.FindIndex(l => l.StartsWith("## ", StringComparison.Ordinal));
        var section = start < 0 ? lines : lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("## ", StringComparison.Ordinal));
        var found = new List<(string Title, List<string> Detail)>();
        foreach (var line in section)
        {
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                found.Add((Plain(line[2..]), []));
            else if (found.Count > 0 && line.StartsWith(' ') && line.Trim().Length > 0)
                found[^1].Detail.Add(Plain(line.Trim().TrimStart('-', '*').Trim()));
        }
        return [.. found.Select(n => (n.Title, string.Join(", ", n.Detail)))];
    }

    /// <summary>Markdown's bold and code marks taken out.</summary>
    private static string Plain(string text) => text.Replace("**", "").Replace("`", "").Trim();
}
