namespace Jalleren.Platform;

/// <summary>
/// A settings file as it was found: what it decodes to, where it lives, and what is wrong with it.
/// <see cref="Path"/> is set when a file was read OR was saved. It is how the option screens know
/// there is anywhere to write to, so it is never a question of whether the file "already exists".
/// </summary>
public sealed record SettingsLoad(GameSettings Settings, string? Path, IReadOnlyList<string> Problems);
