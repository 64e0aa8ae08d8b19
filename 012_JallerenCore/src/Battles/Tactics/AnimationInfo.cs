using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles.Tactics
{
    /// <summary>One animation's frame file and its hit data.</summary>
    public sealed record AnimationInfo(string Name, short[] Header, sbyte[] StepX, sbyte[] StepY, int FrameCount, HitRow Hits);
}
