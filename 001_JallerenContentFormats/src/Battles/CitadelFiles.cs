using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// The <c>LCASTLE</c> cabinet, whose members supply the Citadel's
/// battlefield generation. Each member is read through the member decoder.
/// </summary>
public sealed class CitadelFiles : Core.Battles.Generation.ICitadelFiles
{
    private readonly CatArchive _archive;

    public CitadelFiles(CatArchive archive) => _archive = archive;

    public static CitadelFiles Load(GameFiles files)
        => new(CatArchive.Decode(files.Read("LCASTLE")));

    /// <summary>
    /// Every call decodes the member again, because nothing is cached.
    /// </summary>
    public byte[] Read(string member)
        => CatMemberDecoder.Decode(_archive.ReadStored(member), 65536);

}
