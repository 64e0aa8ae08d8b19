/*
 * One saint description: its index, decoded text and record start within the file.
 */
namespace Jalleren.Content.Formats.World;

public sealed record SaintDescription(
    int Index,
    string Text,
    int FileOffset);
