/*
 * Count of an item in a formula slot; a zero count marks an empty slot.
 */
namespace Jalleren.Core.Items;

public readonly record struct Ingredient(int Count, int Item);
