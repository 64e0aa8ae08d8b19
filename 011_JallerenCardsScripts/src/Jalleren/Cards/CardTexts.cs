/*
 * Shared strings passed as option hints and to CardMenu helpers. The cards here use
 * SuccessAssured, Unknown, SelectSaint and EnterCombat, and FamineHorseman repeats Unknown's
 * wording as a literal.
 */
namespace Jalleren.Cards;

public static class CardTexts
{
    public const string SuccessAssured = "Success is assured.";
    public const string NoRisk = "No risk.";
    public const string ScrewedUp = "screwed up.";
    public const string SleepUntilDawn = "You'll sleep until dawn.";
    public const string WaitForNight = "You'll wait for night.";
    public const string SelectPotion = "Select a person and a potion.";
    public const string SelectSaint = "Select a person and a saint.";
    public const string PotionWorks = "Of course the potion will work!";
    public const string Unknown = "You can always encounter the unknown";
    public const string HopeForTheBest = "You can hope for the best";
    public const string NotEnoughMoney = "Not enough money";
    public const string EnterCombat = "Enter Combat";
}
