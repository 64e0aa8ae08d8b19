namespace Jalleren.Audio.Packs;

/// <summary>One sound swapped for another file.</summary>
public sealed record AudioReplacement(AudioCue Cue, string Path, bool Loop, float Volume);

/// <summary>A card's own music.</summary>
public sealed record CardMusic(int Card, string Path, bool Loop, float Volume);
