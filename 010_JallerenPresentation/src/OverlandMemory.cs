namespace Jalleren.Presentation;

/// <summary>The overland's own party-drawing memory.</summary>
public sealed class OverlandMemory
{
    /// <summary>Whether the party's step is a vertical one.</summary>
    public bool VerticalStep { get; set; }
    /// <summary>Which way the party is facing as it crosses the map.</summary>
    public int StepDirection { get; set; }
}
