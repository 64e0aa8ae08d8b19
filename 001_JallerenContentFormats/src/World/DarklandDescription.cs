/*
 * One decoded description record: position, raw bytes and text.
 */
using System.Collections.Generic;

namespace Jalleren.Content.Formats.World;

public sealed record DarklandDescription(int Index, IReadOnlyList<byte> RawBytes, string Text);
