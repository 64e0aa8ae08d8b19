/*
 * Menu option states stored as a byte; cards set Shown after an option's action runs.
 */
namespace Jalleren.Cards;

public enum OptionState : byte
{
    Hidden = 0,
    Enabled = 1,
    Shown = 2,
}
