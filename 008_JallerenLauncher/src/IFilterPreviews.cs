using Jalleren.Platform;

namespace Jalleren.Launcher;

/// <summary>
/// The pictures the Picture row previews its filters with. Prepare is asked on every frame and
/// makes them for the game folder and size given; Get returns null while one is not ready.
/// </summary>
public interface IFilterPreviews
{
    void Prepare(string? gameFolder, int width, int height, bool curvature);
    FilterPreview? Get(PictureFilter filter);
}
