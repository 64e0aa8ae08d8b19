namespace Jalleren.Core.Events;

/// <summary>A timed event's flag bits (<c>DEflg</c>), kept as the event table stores them.</summary>
[Flags]
public enum EventFlags
{
}
