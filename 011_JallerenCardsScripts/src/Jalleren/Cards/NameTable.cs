/*
 * Picks the list IPersonalNames reads; values run from 0 to 6.
 */
namespace Jalleren.Cards;

public enum NameTable
{
    MenFirstNames = 0,
    WomenFirstNames = 1,
    Surnames = 2,
    MerchantFamilies = 3,
    Dragons = 4,
    Dwarfs = 5,
    Titles = 6,
}
