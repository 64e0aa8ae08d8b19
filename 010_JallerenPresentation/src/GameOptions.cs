using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The player's options (sound effects and music toggles, and the drawing setting).
/// </summary>
public sealed class GameOptions
{
    /// <summary>
    /// ProgramStart leaves this alone; only Apply sets it.
    /// </summary>
    public bool CleanDrawing { get; set; }

    /// <summary>Takes the drawing setting from the resolved settings.</summary>
    public void Apply(ResolvedSettings settings) => CleanDrawing = settings.CleanDrawing;

    public bool SoundEffects { get; set; } = true;
    public bool Music { get; set; } = true;
}
