/*
 * Reads a name by table and index, and counts a table.
 */
namespace Jalleren.Cards;

public interface IPersonalNames
{
    string Name(NameTable table, int index);
    int Count(NameTable table);
}
