using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalleren.Core.Characters.Creation;
using Jalleren.Content.Formats.Executable;

namespace Jalleren.Content.Formats.Characters;

/// <summary>
/// Character-generator data taken from DARKLAND.EXE v1.0: the background and
/// occupation tables, the attribute table, the name lists, the generator's
/// texts, and five palettes for the battlefield slots.
/// </summary>
public sealed record CreationData(
    CreationTables Tables,
    IReadOnlyList<string> Texts,
    IReadOnlyList<byte[]> SlotPalettes)
{
    public const int AddToParty = 0x00;
    public const int CreateCharacter = 0x01;
    public const int DeleteFromParty = 0x03;
    public const int BeginAdventure = 0x04;
    public const int ReturnToMainMenu = 0x05;
    public const int BeginChildhood = 0x06;
    public const int MakeHimAWoman = 0x07;
    public const int MakeHerAMan = 0x08;
    public const int SelectNewName = 0x09;
    public const int EnterNewName = 0x0A;
    public const int CreateNickname = 0x0B;
    public const int ReturnToGameOptions = 0x0C;
    public const int SelectFamilyBackground = 0x0D;
    public const int DoneChangingAttributes = 0x0E;
    public const int SelectOccupation = 0x10;
    public const int NextOccupation = 0x11;
    public const int BeginAdventuring = 0x12;
    public const int KillCharacter = 0x13;
    public const int SelectImage = 0x1A;
    public const int ReturnToAdventure = 0x3C;
    public const int FirstColour = 0x3D;
    public const int SecondColour = 0x3E;
    public const int ThirdColour = 0x3F;
    public const int Heraldry = 0x40;
}

public static class CreationDataDecoder
{
    private const int Segment = 0x290E;
    private const int EntrySize = 0x3A;   // one background/occupation row

    /// <summary>
    /// Reads the generator's tables out of a decompressed DARKLAND.EXE image,
    /// first checking that the first background and the first occupation names
    /// are where expected.
    /// </summary>
    public static CreationData Decode(byte[] exe)
    {
        var data = ProgramData.Load(exe, Segment);
        var backgroundNames = data.StringTable(Segment, 0x20AB, 6);
        var occupationNames = data.StringTable(Segment, 0x1EE7, 37);
        // Both names are checked before anything else is read. A different executable then fails
        // here with one error instead of producing misread tables.
        if (backgroundNames[0] != "Nobility" || occupationNames[0] != "Recruit")
            throw new InvalidDataException("DARKLAND.EXE is not version 483.07: the character generator's tables are not where expected.");
        var backgrounds = Enumerable.Range(0, 6).Select(i => Entry(data, 0x2B65, i, backgroundNames[i])).ToList();
        var occupations = Enumerable.Range(0, 37).Select(i => Entry(data, 0x2CC1, i, occupationNames[i])).ToList();
        // There are 40 rows of six signed bytes each. Row k starts at 0x3521 + 6k, so row 2 starts
        // at 0x352D.
        var bins = Enumerable.Range(0, 40).Select(k =>
            (IReadOnlyList<int>)Enumerable.Range(0, 6).Select(a => (int)data.SByte(Segment, 0x3521 + 6 * k + a)).ToArray()).ToList();
        var names = new NameTables(
            data.StringTable(Segment, 0x235F, 108), data.StringTable(Segment, 0x2517, 88),
            data.StringTable(Segment, 0x267F, 146), data.StringTable(Segment, 0x28CB, 16));
        var texts = data.StringTable(Segment, 0x1DDF, 65);
        // The palettes come from segment 0x20A5, not Segment. Each is 24 bytes with no gap between
        // them, so the second starts at 0x3414.
        var palettes = Enumerable.Range(0, 5)
            .Select(i => data.Bytes(0x20A5, 0x33FC + 24 * i, 24).ToArray())
            .ToList();
        var tables = new CreationTables(backgrounds, occupations, bins, names)
        {
            EntryAt = k => EntryAnywhere(data, k)
        };
        return new CreationData(tables, texts, palettes);
    }

    /// <summary>
    /// An entry of the generator's data table by index, also past the table's
    /// end. The offset wraps at 16 bits; an entry that cannot be read comes back
    /// empty.
    /// </summary>
    private static Occupation EntryAnywhere(ProgramData data, int k)
    {
        // The mask imitates a 16-bit offset wrapping around. For example, k = 1200 gives 0x2CC1 +
        // 69600 = 81057, which wraps to 0x3CA1. k = -1 gives 0x2C87.
        int at = unchecked(0x2CC1 + k * EntrySize) & 0xFFFF;
        // The offset is already absolute, so it is passed with index 0. Index is then set back to
        // k.
        try { return Entry(data, at, 0, "") with { Index = k }; }
        catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException)
        {
            // The fallback arrays have the same lengths as the arrays Entry reads.
            return new Occupation(k, "", 0, new int[6], new int[19], new int[19], 0);
        }
    }

    private static Occupation Entry(ProgramData data, int table, int index, string name)
    {
        // Row layout: an Int16 at +0, six signed bytes at +2, 19 signed bytes at +8, 19 unsigned
        // bytes at +0x1B, and an Int16 at +0x38. The row ends exactly at EntrySize.
        int at = table + index * EntrySize;
        var main = Enumerable.Range(0, 6).Select(i => (int)data.SByte(Segment, at + 2 + i)).ToArray();
        var qualities = Enumerable.Range(0, 19).Select(i => (int)data.SByte(Segment, at + 0x08 + i)).ToArray();
        var benefits = data.Bytes(Segment, at + 0x1B, 19).ToArray().Select(b => (int)b).ToArray();
        return new Occupation(index, name, data.Int16(Segment, at), main, qualities, benefits, data.Int16(Segment, at + 0x38));
    }
}
