namespace Jalleren.Core.Rules;

/// <summary>Whether a day of a stay lets the stay go on.</summary>
public enum StayEnd
{
    /// <summary>The stay goes on.</summary>
    None,
    /// <summary>The stay must end.</summary>
    Over,
}
