using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// Takes the user out of a report's text: the profile folder in whatever spelling and separator
/// it was seen in, any other Users\name or home/name folder, and the user name itself. A drive
/// letter is left as it is: it tells which drive the game was on, not who its user is.
/// </summary>
public sealed partial class Scrubber
{
    public const string Placeholder = "<user>";

    private readonly List<string> _literals = [];
    private readonly string _name;

    public Scrubber(string profileFolder, string userName)
    {
        if (!string.IsNullOrWhiteSpace(profileFolder))
        {
            // Trailing separators are trimmed so the path also matches where more path follows it.
            var trimmed = profileFolder.TrimEnd('\\', '/');
            // As given, with forward slashes, with backslashes, and with doubled backslashes as in
            // escaped text.
            foreach (var form in new[] { trimmed, trimmed.Replace('\\', '/'), trimmed.Replace('/', '\\'),
                trimmed.Replace("\\", "\\\\", StringComparison.Ordinal) })
                if (form.Length > 0 && !_literals.Contains(form, StringComparer.OrdinalIgnoreCase))
                    _literals.Add(form);
            _literals.Sort((a, b) => b.Length.CompareTo(a.Length)); // longest first, or the shorter one wins
        }
        // A name of fewer than three characters is never replaced on its own.
        _name = userName is { Length: >= 3 } ? userName : null;
    }

    public static Scrubber ForCurrentUser()
        => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName);

    public string Scrub(string text)
    {
        foreach (var literal in _literals)
            text = text.Replace(literal, Placeholder, StringComparison.OrdinalIgnoreCase);

        // Runs after the literals; the lookahead skips what they already turned into <user>.
        text = ProfilePath().Replace(text, Placeholder);

        if (_name is not null)
        {
            // Last, so the paths are replaced whole before their name part is.
            text = text.Replace(_name, Placeholder, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    // A folder that is a user's profile. Public is a shared folder and Default is a profile
    // template, so neither is folded to <user>, nor is a path that was already scrubbed.
    [GeneratedRegex(@"(?:[A-Za-z]:[\\/]+Users[\\/]+|(?<![\w.-])/(?:home|Users)/)(?!Public\b|Default\b|<user>)[^\\/\s""'<>|:*?]+", RegexOptions.IgnoreCase)]
    private static partial Regex ProfilePath();
}
