namespace Jalleren.Host.Sdl;

/// <summary>SDL could not start, open the window or its renderer, or read the picture back.</summary>
internal sealed class SdlHostException(string message) : Exception(message);
