/*
 * Names a sound card with the game and ROM folders to test against.
 */
using Jalleren.Platform;

namespace Jalleren.Launcher;

public sealed record SoundTestRequest(string Card, string GameFolder, string RomFolder);
