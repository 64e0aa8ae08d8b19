using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// The prepared battlefield maps cabinet (<c>IMAPS.CAT</c>). Each member
/// decodes to a battlefield level of 13,308 bytes, cut or zero-padded to
/// that size.
/// </summary>
public sealed class PreparedMaps : Core.Battles.Generation.IBattlefieldMaps
{
    private readonly CatArchive _archive;

    public PreparedMaps(CatArchive archive) => _archive = archive;

    public static PreparedMaps Load(GameFiles files)
        => new(CatArchive.Decode(files.Read("IMAPS.CAT")));

    public Core.Battles.BattlefieldLevel Load(string member)
    {
        // Every level is exactly 13,308 bytes. Shorter members are padded with zeros and longer
        // ones are cut.
        var map = new byte[13308];
        var decoded = CatMemberDecoder.Decode(_archive.ReadStored(member), 65536);
        System.MemoryExtensions.AsSpan(decoded, 0, System.Math.Min(decoded.Length, map.Length)).CopyTo(map);
        return new Core.Battles.BattlefieldLevel(map);
    }
}
