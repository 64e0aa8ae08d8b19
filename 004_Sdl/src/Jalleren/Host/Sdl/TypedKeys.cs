using Jalleren.Launcher;

namespace Jalleren.Host.Sdl;

/// <summary>
/// Whether the launcher takes typing, between SDL's events and the launcher's inputs: text that
/// SDL still had queued when typing was switched off is dropped rather than typed somewhere else.
/// </summary>
internal sealed class TypedKeys
{
    public bool On { get; set; }

    /// <summary>The event's input, if any, as the typing state lets it through.</summary>
    public IEnumerable<LauncherInput> Take(SdlNative.SdlEvent e, LauncherInput? input)
    {
        if (input is null || input is TextTyped && !On) yield break;
        yield return input;
    }
}
