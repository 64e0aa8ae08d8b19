using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// Makes a problem report: one zip in the reports folder holding the report text (version, where
/// the report came from, the player's words, the failure, the facts), the newest session logs, the
/// settings file, the last save used with its copy from when it was loaded, and the last frame.
/// Every text is scrubbed of the user; nothing is sent anywhere.
/// </summary>
public static class ReportBuilder
{
    /// <exception cref="IOException">The zip cannot be made in the reports folder.</exception>
    public static ReportResult Build(ReportInput input)
    {
        var now = input.Now ?? DateTime.Now;
        Directory.CreateDirectory(input.ReportsFolder);
        string zip = Path.Combine(input.ReportsFolder,
            $"jalleren-{(input.Crash ? "crash" : "report")}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.zip");
        var entries = new List<string>();
        var notes = new List<string>();
        string report;
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            void Text(string name, string text)
            {
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
                    writer.Write(input.Scrubber.Scrub(text));
                entries.Add(name);
            }
            void Copy(string name, string file)
            {
                archive.CreateEntryFromFile(file, name);
                entries.Add(name);
            }
            // A file that cannot be attached becomes a note, never a failed report.
            void Attach(string what, Action attach)
            {
                try { attach(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { notes.Add($"{what}: {ex.Message}"); }
            }

            foreach (var log in SessionLog.Logs(input.LogsFolder).Take(input.LogCount))
                Attach(log, () => Text("logs/" + Path.GetFileName(log), ReadShared(log)));
            if (input.SettingsFile is { Length: > 0 } settings)
                Attach(settings, () => Text("settings/" + Path.GetFileName(settings), ReadShared(settings)));
            else
                notes.Add("no settings file");

            if (input.Saves.Last is { } last)
            {
                var files = SaveTracker.FilesOf(last.Folder, last.Name);
                if (files.Count == 0) notes.Add($"the last save {last.Name} is no longer in {last.Folder}");
                foreach (var file in files)
                    Attach(file, () => Copy("saves/" + Path.GetFileName(file), file));
                if (input.Saves.AtLoadWhen is not null && Directory.Exists(input.Saves.AtLoadFolder))
                    foreach (var file in Directory.EnumerateFiles(input.Saves.AtLoadFolder))
                        Attach(file, () => Copy("saves/at-load/" + Path.GetFileName(file), file));
            }

            if (input.ScreenshotFile is { Length: > 0 } shot && File.Exists(shot))
                Attach(shot, () => Copy("last-frame.png", shot));
            else
                notes.Add("no picture of the last frame");

            // Written last, so it lists what went into the zip and what did not.
            report = ReportText(input, now, entries, notes);
            Text("report.txt", report);
        }
        return new ReportResult(zip, entries, [.. notes.Select(input.Scrubber.Scrub)], input.Scrubber.Scrub(report));
    }

    private static string ReportText(ReportInput input, DateTime now, IReadOnlyList<string> entries, IReadOnlyList<string> notes)
    {
        var text = new StringBuilder();
        text.AppendLine($"Jalleren Restoration Project {input.Version} ({input.Commit})");
        text.AppendLine($"{(input.Crash ? "Crash report" : "Problem report")} from {input.Source}, {now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(input.PlayerText))
            text.AppendLine().AppendLine("In the player's words:").AppendLine(input.PlayerText);
        if (input.Exception is not null)
            text.AppendLine().AppendLine(input.Exception.ToString());
        text.AppendLine();
        foreach (var (name, value) in input.Facts)
            text.AppendLine($"{name}: {value}");
        text.AppendLine($"Settings file: {(input.SettingsFile is { Length: > 0 } s ? s : "none")}");
        text.AppendLine($"Game folder: {(input.GameFolder is { Length: > 0 } g ? g : "none")}");
        text.AppendLine($"Saves folders: {string.Join("; ", input.SavesFolders)}");
        if (input.Saves.Last is { } last)
            text.AppendLine($"Last save: {last.Name} in {last.Folder}, {(last.Loaded ? "loaded" : "saved")} {last.When.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        text.AppendLine($"Attached: {string.Join(", ", entries.Append("report.txt"))}");
        if (notes.Count > 0)
            text.AppendLine($"Not attached: {string.Join("; ", notes)}");
        return text.ToString();
    }

    /// <summary>Reads a file another writer may hold open, as the session log's own writer does.</summary>
    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }
}
