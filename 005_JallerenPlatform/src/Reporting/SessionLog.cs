using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// Everything the launcher and the game said to the console, timed, in a file that survives the
/// game. Keeps the newest sessions only.
/// </summary>
public sealed class SessionLog : IDisposable
{
    /// <summary>How many session logs the launcher keeps.</summary>
    public const int Keep = 5;

    private StreamWriter? _writer;
    private TextWriter? _oldOut, _oldError;
    private readonly object _lock = new();

    private SessionLog(string path, StreamWriter writer) { Path = path; _writer = writer; }

    public string Path { get; }

    /// <summary>
    /// The file is named after the time, so "the last five" is just the five newest names; a
    /// launch in the same second as another takes the next free numbered name.
    /// </summary>
    public static SessionLog? Start(string folder, IEnumerable<string> header, DateTime? now = null)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // This stamp sorts by time as plain text, which Logs relies on.
            var stamp = (now ?? DateTime.Now).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // The first name has no number; the others run from "-2" to "-99".
            for (var first = 1; first < 100; first++)
            {
                var path = System.IO.Path.Combine(folder, "jalleren-" + stamp + (first == 1 ? "" : "-" + first) + ".log");
                try
                {
                    // CreateNew fails on an existing file, so two launches never share a log; the
                    // sharing lets others read or delete it while open.
                    var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    var log = new SessionLog(path, new StreamWriter(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true });
                    foreach (var line in header) log.WriteLine(line);
                    // Pruned after creating, so the new log counts among the kept ones.
                    Prune(folder, Keep);
                    return log;
                }
                catch (IOException) when (File.Exists(path)) { } // a same-second twin — next name
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A session with no log is still a session — nothing to refuse the player over.
        }
        return null;
    }

    public static IReadOnlyList<string> Logs(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? [.. Directory.EnumerateFiles(folder, "jalleren-*.log").OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal)]
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Deletes the session logs beyond the newest <paramref name="keep"/>.</summary>
    public static void Prune(string folder, int keep)
    {
        foreach (var old in Logs(folder).Skip(keep))
            try { File.Delete(old); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void WriteLine(string text, bool error = false)
    {
        // Both console streams and other threads write here, and Dispose clears the writer under
        // the same lock.
        lock (_lock)
        {
            // After Dispose, lines are dropped.
            if (_writer is null) return;
            try
            {
                var when = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                // Each line gets its own time; "\r\n" and "\n" split alike.
                foreach (var line in text.Replace("\r", "").Split('\n'))
                    _writer.WriteLine(error ? when + " ! " + line : when + "   " + line);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>Mirrors what is written to the console, and to its error stream, into this log.</summary>
    public void CaptureConsole()
    {
        _oldOut = Console.Out;
        _oldError = Console.Error;
        // Synchronized so no two threads share a Tee's line buffer at once.
        Console.SetOut(TextWriter.Synchronized(new Tee(_oldOut, this, false)));
        Console.SetError(TextWriter.Synchronized(new Tee(_oldError, this, true)));
    }

    private sealed class Tee(TextWriter inner, SessionLog log, bool error) : TextWriter
    {
        public override System.Text.Encoding Encoding => inner.Encoding;
        public override void Write(char value) { Safely(() => inner.Write(value)); Collect(value); }
        public override void Write(string? value)
        {
            if (value is null) return;
            Safely(() => inner.Write(value));
            foreach (var c in value) Collect(c);
        }
        public override void Write(char[] buffer, int index, int count) => Write(new string(buffer, index, count));
        public override void Flush() => Safely(inner.Flush);

        private readonly System.Text.StringBuilder _line = new();
        private void Collect(char c)
        {
            // Only whole lines reach the log; text after the last newline waits in the buffer.
            if (c == '\n') { log.WriteLine(_line.ToString().TrimEnd('\r'), error); _line.Clear(); }
            else _line.Append(c);
        }

        /// <summary>
        /// A failing console must not stop the text reaching the log.
        /// </summary>
        private static void Safely(Action write)
        {
            try { write(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    public void Dispose()
    {
        // The console is given back before the writer closes; _oldError is set whenever _oldOut
        // is.
        if (_oldOut is not null) { Console.SetOut(_oldOut); Console.SetError(_oldError!); _oldOut = _oldError = null; }
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }
}
