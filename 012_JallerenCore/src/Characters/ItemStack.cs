/*
 * Positional record for one pack entry; two entries are equal when all five fields match.
 */
namespace Jalleren.Core.Characters;

public sealed record ItemStack(int Code, int Type, int Quality, int Count, int Weight);
