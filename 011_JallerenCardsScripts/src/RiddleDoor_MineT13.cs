/*
 * Configures a DwarfRiddleDoor with Beyond (229, 231, 234) and four lines. Right(c, 1, true, true)
 * comes first, then three Wrong lines passing 2 and Charisma, the last of which hints that success
 * is assured. There is no turn-away line.
 */
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;
namespace Jalleren.Cards.Scripts;
/// <summary>
/// Dwarf riddle door; the first answer is right.
/// </summary>
public sealed class RiddleDoor_MineT13 : DwarfRiddleDoor
{
    public override int Number => Cards.RiddleDoor_MineT13;
    protected override (int, int, int) Beyond => (229, 231, 234);
    protected override MenuLine[] Answers(CardContext c) => [Right(c, 1, true, true), Wrong(c, 2, Attribute.Charisma), Wrong(c, 2, Attribute.Charisma), Wrong(c, 2, Attribute.Charisma, () => OptionHint.Say("Success is assured."))];
}
