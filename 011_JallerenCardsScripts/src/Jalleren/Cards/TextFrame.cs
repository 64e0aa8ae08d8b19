/*
 * Where card text is drawn; every call shown uses OnPicture.
 */
namespace Jalleren.Cards;

public enum TextFrame
{
    OnPicture = 0,
    BlankPage = 1,
}
