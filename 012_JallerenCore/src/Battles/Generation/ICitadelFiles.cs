namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The files the Citadel's battlefield is built from, read by member name.
/// </summary>
public interface ICitadelFiles
{
    /// <summary>The bytes of <paramref name="member"/>.</summary>
    byte[] Read(string member);
}
