namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// The animation archive as the tactical battle sees it: the descriptor of one animation and the
/// sizes a family is drawn at. The presentation implements it from the game files.
/// </summary>
public interface IAnimationLibrary
{
    /// <summary>The animation of <paramref name="code"/> in <paramref name="posture"/> with <paramref name="weapon"/>; null when there is none.</summary>
    AnimationInfo? Find(string code, string posture, string weapon);

    /// <summary>The cell and frame sizes of <paramref name="family"/>; null when unknown.</summary>
    (int CellWidth, int CellHeight, int FrameWidth, int FrameHeight)? Sizes(string family);
}
