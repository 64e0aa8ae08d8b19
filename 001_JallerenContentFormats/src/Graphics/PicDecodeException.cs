namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Thrown by <see cref="PicDecoder"/> when a PIC stream is truncated or malformed.
/// </summary>
public sealed class PicDecodeException(string message) : Exception(message);
