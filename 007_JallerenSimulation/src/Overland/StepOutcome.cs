namespace Jalleren.Simulation.Overland;

/// <summary>What came of one attempt to move.</summary>
public enum StepOutcome
{
    /// <summary>A square was entered.</summary>
    Walked,

    /// <summary>Nothing moved.</summary>
    Blocked,

    /// <summary>The destination is reached.</summary>
    Arrived,

    /// <summary>An encounter stopped the move.</summary>
    Encounter
}
