using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>
/// SDL3's own file and folder dialogs: the dialog answers through a callback, and the caller's
/// wait function runs until it has (or until it says a quit arrived).
/// </summary>
internal static unsafe class SdlDialogs
{
    private const int OpenFile = 0, OpenFolder = 2;

    /// <summary>The callback's answer: the path, "" for a cancel, null for a dialog that failed.</summary>
    private sealed class Answer { public volatile bool Done; public string? Path; }

    /// <summary>The picked path; "" when cancelled or left by a quit, null when SDL could not show a dialog.</summary>
    public static string? Pick(nint window, string title, string start, bool folders, Func<bool> whileOpen)
    {
        var answer = new Answer();
        var handle = GCHandle.Alloc(answer);
        uint properties = SdlNative.SDL_CreateProperties();
        SdlNative.SDL_SetPointerProperty(properties, "SDL.filedialog.window", window);
        SdlNative.SDL_SetStringProperty(properties, "SDL.filedialog.title", title);
        SdlNative.SDL_SetStringProperty(properties, "SDL.filedialog.location", start);
        SdlNative.SDL_SetBooleanProperty(properties, "SDL.filedialog.many", false);
        SdlNative.SDL_ShowFileDialogWithProperties(folders ? OpenFolder : OpenFile,
            (nint)(delegate* unmanaged[Cdecl]<nint, byte**, int, void>)&Answered, GCHandle.ToIntPtr(handle), properties);
        SdlNative.SDL_DestroyProperties(properties);
        while (!answer.Done && whileOpen()) Thread.Sleep(10);
        // A dialog left open by a quit may still answer; the handle stays for it.
        if (answer.Done) handle.Free();
        return answer.Done ? answer.Path : "";
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void Answered(nint data, byte** list, int filter)
    {
        var answer = (Answer)GCHandle.FromIntPtr(data).Target!;
        answer.Path = list == null ? null : list[0] == null ? "" : Marshal.PtrToStringUTF8((nint)list[0]);
        answer.Done = true;
    }
}
