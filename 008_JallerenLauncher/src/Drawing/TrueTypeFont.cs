using StbTrueTypeSharp;

namespace Jalleren.Launcher.Drawing;

/// <summary>A TrueType font file read once; a <see cref="TextFace"/> draws it at a size.</summary>
public sealed class TrueTypeFont
{
    /// <summary>The file parsed by StbTrueTypeSharp.</summary>
    internal StbTrueType.stbtt_fontinfo Info { get; }

    public TrueTypeFont(byte[] file)
    {
        Info = StbTrueType.CreateFont(file, 0)
            ?? throw new InvalidDataException("not a TrueType font");
    }
}
