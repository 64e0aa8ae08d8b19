/*
 * Configures the shared mine door with Welcome fact kind 6 and Enmity kind 5, the opposite of the
 * golden door, and its own pictures.
 */
namespace Jalleren.Cards.Scripts;


public sealed class RustyIronDoor_MineR09 : MineRealmDoor
{
    public override int Number => 237;
    protected override int Welcome => 6;
    protected override int Enmity => 5;
    protected override int FolkPicture => 212;
    protected override (int A, int B) EnvoyPictures => (203, 207);
}
