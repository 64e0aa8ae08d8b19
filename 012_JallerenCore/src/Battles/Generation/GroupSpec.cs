namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// One incoming enemy group as the generator wants it: a class, a quality
/// level, and a head count.  A type of <c>-1</c> is the empty slot.
/// </summary>
internal record struct GroupSpec(int Type, int Quality, int Count);
