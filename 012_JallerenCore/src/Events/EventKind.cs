namespace Jalleren.Core.Events;

/// <summary>Event kinds the rules name rather than number.</summary>
public enum EventKind
{
    /// <summary>A member's link to a hero's fortress; its type is the member's slot.</summary>
    HeroFortress = 76,
}
