/*
 * Configures the shared mine door with Welcome fact kind 5 and Enmity kind 6, the reverse of the
 * rusty iron door's pair, plus its own pictures.
 */
namespace Jalleren.Cards.Scripts;


public sealed class GoldenDoor_MineR08 : MineRealmDoor
{
    public override int Number => 236;
    protected override int Welcome => 5;
    protected override int Enmity => 6;
    protected override int FolkPicture => 214;
    protected override (int A, int B) EnvoyPictures => (212, 201);
}
