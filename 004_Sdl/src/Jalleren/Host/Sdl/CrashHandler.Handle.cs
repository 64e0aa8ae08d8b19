using Jalleren.Platform.Reporting;

namespace Jalleren.Host.Sdl;

internal sealed partial class CrashHandler
{
    /// <summary>The form a report is attached to.</summary>
    internal const string IssueForm = "https://code.example/jalleren-restoration/issues/new";

    /// <summary>
    /// A crash: the report is written (a failure there is only said), the player is told and
    /// asked, and the choice is carried out. A crash while one is being handled is left alone.
    /// </summary>
    private void Handle(Exception exception, string source)
    {
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        try
        {
            Quietly(() => _reports.Log?.WriteLine($"Crash ({source}): {exception}", true));
            string? zip = null;
            Quietly(() => zip = ReportBuilder.Build(_reports.Input(true, source, null, exception)).Zip);
            _say(zip is null
                ? "The program failed: " + exception.Message + " (no report could be written)."
                : "The program failed: " + exception.Message + ". The report: " + zip);
            var notice = new CrashNotice("Jalleren Restoration Project has stopped",
                exception.Message + "\n\n" + (zip is null
                    ? "No report could be written."
                    : "A report was saved; nothing was sent. Attach it to the report form:\n" + zip));
            CrashChoice choice = CrashChoice.Close;
            Quietly(() => choice = _show(notice));
            if (choice == CrashChoice.OpenForm) Quietly(() => Open(IssueForm));
            if (choice is CrashChoice.OpenForm or CrashChoice.ShowFile && zip is not null)
                Quietly(() => Open(Path.GetDirectoryName(zip)!));
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>A web address, or a folder by its path, opened with the desktop's own handler.</summary>
    internal static void Open(string target) =>
        SdlNative.SDL_OpenURL(target.Contains("://") ? target : new Uri(Path.GetFullPath(target)).AbsoluteUri);
}
