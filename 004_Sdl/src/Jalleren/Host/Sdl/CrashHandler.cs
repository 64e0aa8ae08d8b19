using System.Runtime.InteropServices;
using Jalleren.Platform.Reporting;

namespace Jalleren.Host.Sdl;

/// <summary>
/// Writes the crash report when the program falls over and asks the player what to do with
/// it. Every unhandled failure is handled as a crash; a task's failure that nobody looked at
/// is only noted in the log. The dialog of <see cref="ShowWithSdl"/> works before any window
/// exists.
/// </summary>
internal sealed partial class CrashHandler
{
    private readonly ReportService _reports;
    private readonly Func<CrashNotice, CrashChoice> _show;
    private readonly Action<string> _say;
    private int _busy;

    public CrashHandler(ReportService reports, Func<CrashNotice, CrashChoice> show, Action<string> say)
    {
        _reports = reports;
        _show = show;
        _say = say;
    }

    /// <summary>
    /// Hooks the running app: an unhandled error that reaches the program's edge is handled as
    /// a crash; a task's failure that nobody observed is noted in the log and execution goes on.
    /// </summary>
    public void Install()
    {
        // ExceptionObject is typed as object and need not be an Exception, so anything else is
        // wrapped with its text in the invariant culture, and Handle always gets an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Handle(e.ExceptionObject as Exception
                   ?? new InvalidOperationException(Convert.ToString(e.ExceptionObject,
                       System.Globalization.CultureInfo.InvariantCulture)),
                "unhandled exception");

        // A task's result is thrown away unread (a fire-and-forget one, or an async awaited
        // without a catch): it is marked as observed, noted in the log, and the game goes on.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marked as observed so the runtime never escalates this failure, even where it is
            // configured to treat unobserved task failures as fatal.
            e.SetObserved();
            Quietly(() => _reports.Log?.WriteLine(
                "Unobserved task exception (the game goes on): " + e.Exception, true));
        };
    }

    /// <summary>Whatever errors while the report is being made is not allowed to spoil the word.</summary>
    private static void Quietly(Action action)
    {
        // Any failure is swallowed except running out of memory, which still propagates.
        try { action(); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Works before any SDL window exists: SDL_ShowMessageBox brings up a box of its own and
    /// blocks until the user clicks. Returns which of the three the user picked; falls back to
    /// <see cref="CrashChoice.Close"/> when the box could not be shown.
    /// </summary>
    public static CrashChoice ShowWithSdl(CrashNotice notice)
    {
        // The order of the labels is the order of the button ids, and the cast below turns an id
        // into a CrashChoice, so CrashChoice's members must stay numbered 0, 1, 2 in this order.
        string[] labels = ["Open report form", "Show the file", "Close"];
        var labelPtrs = new IntPtr[labels.Length];
        IntPtr buttonArrPtr = IntPtr.Zero;
        IntPtr titlePtr = IntPtr.Zero;
        IntPtr messagePtr = IntPtr.Zero;
        try
        {
            // SDL reads the buttons as one contiguous array of structs, so each one sits at i ×
            // stride from the start.
            int stride = Marshal.SizeOf<SdlNative.MessageBoxButton>();
            buttonArrPtr = Marshal.AllocHGlobal(stride * labels.Length);
            for (int i = 0; i < labels.Length; i++)
            {
                labelPtrs[i] = Marshal.StringToCoTaskMemUTF8(labels[i]);
                Marshal.StructureToPtr(new SdlNative.MessageBoxButton
                {
                    // The last button is picked by Return and by Escape alike.
                    Flags = i == labels.Length - 1 ? 3u : 0u,
                    Id = i,
                    Text = labelPtrs[i],
                }, buttonArrPtr + (i * stride), false);
            }

            titlePtr = Marshal.StringToCoTaskMemUTF8(notice.Title);
            messagePtr = Marshal.StringToCoTaskMemUTF8(notice.Message);
            var data = new SdlNative.MessageBoxData
            {
                Flags = 16u, // SDL_MESSAGEBOX_ERROR
                Title = titlePtr,
                Message = messagePtr,
                ButtonCount = labels.Length,
                Buttons = buttonArrPtr,
            };
            // A failed call or an id outside 0..2 falls back to Close.
            return SdlNative.SDL_ShowMessageBox(ref data, out int buttonId)
                && buttonId >= 0 && buttonId < labels.Length
                ? (CrashChoice)buttonId
                : CrashChoice.Close;
        }
        finally
        {
            // Freeing a zero pointer does nothing, so this cleanup also holds when an allocation
            // above failed partway.
            foreach (var p in labelPtrs) Marshal.FreeCoTaskMem(p);
            Marshal.FreeHGlobal(buttonArrPtr);
            Marshal.FreeCoTaskMem(titlePtr);
            Marshal.FreeCoTaskMem(messagePtr);
        }
    }
}
