/*
 * Which popup an option opens: none, items or saints.
 */
namespace Jalleren.Cards;

public enum PopupBox
{
    None = 0,
    Items = 1,
    Saints = 2,
}
