namespace Jalleren.Simulation.Mods;

/// <summary>
/// One mod folder as found, before its description is read: the folder, the mod's id (the folder's
/// name), the text of its mod.json, or why that text could not be had.
/// </summary>
public sealed record ModManifest(string Folder, string Id, string? Json, string? Problem);
