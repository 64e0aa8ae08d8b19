namespace Jalleren.Launcher;

/// <summary>What a pack replaces: the game's pictures (the HD pack) or its music and sounds (the audio pack).</summary>
public enum PackKind
{
    Pictures,
    Sounds
}
