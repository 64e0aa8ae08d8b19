namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// An arrow in flight above the floor.
/// </summary>
public sealed class Missile
{
    public MapPoint Position { get; set; }

    /// <summary>
    /// The battlefield cell the flight steers toward.
    /// </summary>
    public MapPoint Goal { get; set; }

    public int Target { get; init; }

    /// <summary>
    /// Whether the missile has arrived — the high bit (<c>$80</c>) of
    /// <see cref="Done"/>.
    /// </summary>
    public bool Arrived => (Done & 0x80) != 0;

    /// <summary>
    /// Only the high bit is read, through Arrived; any value with 0x80 set counts as arrived, and
    /// the low seven bits are ignored here.
    /// </summary>
    public byte Done { get; set; }

    public int Facing { get; init; }

    public int Shooter { get; init; }

    public int Sprite { get; set; }

    public int Spell { get; init; }

    public int Power { get; init; }

    public int Speed { get; set; }

    public int Floor { get; init; }
}
