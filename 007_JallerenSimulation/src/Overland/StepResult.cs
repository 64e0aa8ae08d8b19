namespace Jalleren.Simulation.Overland;

/// <summary>What one step of the overland timer call did.</summary>
public readonly record struct StepResult(StepOutcome Outcome, int Card = 0);
