namespace Jalleren.Core.Characters;

/// <summary>
/// A saint's use bits, as the saint table lists them: bit 0 makes an ordinary prayer choose a
/// member, bit 1 a prayer for the party.
/// </summary>
[Flags]
public enum SaintUse
{
}
