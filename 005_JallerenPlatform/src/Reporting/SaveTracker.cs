/*
 * Keeps a four-line note of the last save used and, when a save is loaded, a copy of that save's
 * files. Used rewrites the note on every use, and the constructor reads it back, so Last survives
 * a restart. FilesOf picks out a save's files by stem and extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// The note of the last save used, and on a load a copy of the save's files themselves, so that
/// a report can carry the save as it was when the game took it up.
/// </summary>
public sealed class SaveTracker
{
    private const string NoteFile = "last-save.txt";
    private const string CopyFolder = "at-load";
    private readonly string _folder;

    public SaveTracker(string sessionFolder)
    {
        _folder = sessionFolder;
        Last = ReadNote();
    }

    public SaveUse? Last { get; private set; }
    public string AtLoadFolder => Path.Combine(_folder, CopyFolder);
    public DateTime? AtLoadWhen { get; private set; }

    public void Used(string folder, string fileName, bool loading)
    {
        try
        {
            // Last changes before any file work, so it is updated even if writing the note then
            // fails.
            Last = new SaveUse(Path.GetFullPath(folder), fileName.ToUpperInvariant(), loading, DateTime.Now);
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, NoteFile);
            // ReadNote expects this order and parses the round-trip timestamp on the fourth line.
            File.WriteAllLines(file, [Last.Folder, Last.Name, Last.Loaded ? "loaded" : "saved",
                Last.When.ToString("o", CultureInfo.InvariantCulture)]);

            if (loading)
            {
                // Clearing the folder first keeps files of an earlier loaded save out of the copy.
                if (Directory.Exists(AtLoadFolder)) Directory.Delete(AtLoadFolder, true);
                Directory.CreateDirectory(AtLoadFolder);
                foreach (var path in FilesOf(folder, fileName))
                    File.Copy(path, Path.Combine(AtLoadFolder, Path.GetFileName(path)), true);
                // This is set only after every copy succeeded, so a failure leaves the previous
                // time.
                AtLoadWhen = Last.When;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Reporting must never fail the game over something this small.
        }
    }

    /// <summary>The save and the files that sit beside it under the same stem.</summary>
    public static IReadOnlyList<string> FilesOf(string folder, string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        try
        {
            return !Directory.Exists(folder) ? [] :
                [.. Directory.EnumerateFiles(folder)
                    .Where(f =>
                    {
                        var name = Path.GetFileName(f);
                        // For SLOT1.SAV the stem SLOT1 matches slot1.sav and SLOT1.mods.json but
                        // not SLOT10.sav, since a dot must follow the stem.
                        return name.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)
                            && (name.EndsWith(".sav", StringComparison.OrdinalIgnoreCase)
                                || name.EndsWith(".bsv", StringComparison.OrdinalIgnoreCase)
                                || name.EndsWith(".mods.json", StringComparison.OrdinalIgnoreCase));
                    })
                    .Order(StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private SaveUse? ReadNote()
    {
        try
        {
            var note = Path.Combine(_folder, NoteFile);
            if (File.Exists(note)
                && File.ReadAllLines(note) is { Length: >= 4 } lines
                && DateTime.TryParse(lines[3], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var when))
            {
                // After a restart, the copy's time comes from the folder's last write time.
                if (Directory.Exists(AtLoadFolder))
                    AtLoadWhen = Directory.GetLastWriteTime(AtLoadFolder);
                // Any third line other than exactly "loaded" counts as a save.
                return new SaveUse(lines[0], lines[1], lines[2] == "loaded", when);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A missing, short or unparsable note gives null.
        return null;
    }
}
