using System.Diagnostics;
using Jalleren.Core.Time;

namespace Jalleren.Core.Events;

/// <summary>
/// One timed event, <c>denval</c>.
/// <para>
/// What C packs into a union of every kind's fields is an ordinary record here; the
/// fields a given kind does not use are simply left at zero.
/// </para>
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class TimedEvent
{
    /// <summary>
    /// The kind of event.
    /// </summary>
    public int      Kind       { get; set; }
    /// <summary>
    /// What the event is of its kind — the quest, the quarrel, the dream — as its
    /// text's number. <c>DEvtp</c>.
    /// </summary>
    public int      Type        { get; set; }
    /// <summary>The town it concerns. <c>DEvlc</c>.</summary>
    public int      Location    { get; set; }
    /// <summary>What the event is about beyond its type. <c>DEvlu</c>.</summary>
    public int      Value       { get; set; }
    /// <summary>A second value. <c>DExvl</c>.</summary>
    public int      Extra       { get; set; }
    /// <summary>Who must be present for it to trigger. <c>DEown</c>.</summary>
    public int      Owner       { get; set; } = Owners.Any;
    /// <summary>Its flags. <c>DEflg</c>.</summary>
    public EventFlags     Flags { get; set; }
    /// <summary>What happens when it expires. <c>DEhnd</c>.</summary>
    public ExpiryHandler  ExpiryHandler { get; set; }
    /// <summary>The game hour it was created.</summary>
    public GameDate Created { get; set; }
    /// <summary>The game hour it starts at; it does nothing before this. <c>DErtm.d/h</c>.</summary>
    public GameDate Start   { get; set; }
    /// <summary>The game hour it ends at. <c>DErte.d/h</c>.</summary>
    public GameDate End     { get; set; }
    /// <summary>Its quest number. <c>DExqn</c>.</summary>
    public int      Tag     { get; set; }
    /// <summary>Kind-specific field. <c>DExd1</c>.</summary>
    public int      Data1   { get; set; }
    /// <summary>Kind-specific field. <c>DExd2</c>.</summary>
    public int      Data2   { get; set; }
    /// <summary>Kind-specific field. <c>DExd3</c>.</summary>
    public int      Data3   { get; set; }

    /// <summary>
    /// Push the expiry out by a number of hours.
    /// </summary>
    public void Extend(int hours) => End = End.AddHours(hours);

    /// <summary>
    /// Shows the kind in hex, at least two digits, and the type, owner, location, value and tag in
    /// decimal. The class's DebuggerDisplay uses this string.
    /// </summary>
    public override string ToString() =>
        $"kind {Kind:X2} type {Type} owner {Owner} loc {Location} value {Value} tag {Tag} {Start}..{End}";
}

/// <summary>Who an event applies to.</summary>
public static class Owners
{
    /// <summary>Anyone — the usual case. <c>nobody</c>.</summary>
    public const int Any = -2;
}
