/*
 * Holds terrain and place codes as constants, with the minutes each map step costs. It also tells
 * which codes are deep water or enterable places, and how a place icon maps to a place code.
 */
namespace Jalleren.Core.World;

/// <summary>
/// Terrain and place kinds, in the game's own numbering.
/// </summary>
public static class Terrain
{
    public const int Plains        =  0;
    public const int Ocean         =  1;
    public const int MajorRiver    =  2;
    public const int MinorRiver    =  3;
    public const int TidalMarsh    =  4;
    public const int Marsh         =  5;
    public const int Geest         =  6;
    public const int LightGeest    =  7;
    public const int Road          = 24;
    public const int Ford          = 25;
    public const int Bridge        = 27;
    public const int Castle        = 28;
    public const int City          = 29;
    public const int FirstPlaceIcon = 50;

    /// <summary>
    /// Codes not listed cost 9 minutes, such as 8, Ford and anything above Road. Road, at 6, is the
    /// cheapest. Codes 16 and 19 cost the same as the major and minor rivers.
    /// </summary>
    public static int MinutesPerStep(int terrain) => terrain switch
    {
        Ocean => 40, //ocean
        MajorRiver or 16 => 40, //major river
        MinorRiver or 19 => 30, //minor river
        TidalMarsh or Marsh => 50, //tidal marsh/marsh
        Geest => 17, //geest
        LightGeest => 13, //light geest
          9 => 11,
         10 => 10,
         11 => 12,
         12 => 14,
         13 => 16,
         14 => 18,
         15 => 27,
         17 => 60,
         18 => 20,
         20 => 45,
         21 => 67,
         22 => 98,
         23 => 197,
        Road => 6, // road
          _ => 9,
    };

    /// <summary>
    /// Only Ocean and MajorRiver count as deep water. Code 16 is priced like a major river but is
    /// not deep water.
    /// </summary>
    public static bool IsDeepWater(int terrain) => terrain is Ocean or MajorRiver;
    /// <summary>
    /// Enterable means 26 and above except Bridge. So Castle, City and codes from FirstPlaceIcon on
    /// qualify, while Road and Ford do not.
    /// </summary>
    public static bool CanEnterPlace(int terrain) => terrain >= 26 && terrain != Bridge;

    /// <summary>The place code for a place icon; any other icon gives <see cref="Castle"/>.</summary>
    public static int PlaceIconCode(int icon) => icon switch
    {
          3 => 51,
        4 or 13 => 57,
        5 or 15 or 19 or 24 => 56,
          6 => 55,
        8 or 10 => City,
          9 => 62,
         16 => 54,
         17 => 59,
         18 => 53,
         20 => 60,
         21 => 61,
         22 => 63,
         23 => 64,
         26 => 58,
          _ => Castle,
    };
}
