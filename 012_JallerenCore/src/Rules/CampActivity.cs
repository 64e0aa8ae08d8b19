namespace Jalleren.Core.Rules;

/// <summary>What a member does during a day of a stay, numbered as the camp screen's texts.</summary>
public enum CampActivity
{
    Relax, RegainStrength, Pray, Alchemy, EarnMoney, GuardCamp, Train,
}
