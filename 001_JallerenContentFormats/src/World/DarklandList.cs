/*
 * Records holding a parsed list asset: item definitions, saint names and formula names, each name
 * pair giving a full and a short form.
 */
using System.Collections.Generic;

namespace Jalleren.Content.Formats.World;

public sealed record DarklandList(
    string AssetName,
    IReadOnlyList<DarklandItemDefinition> Items,
    IReadOnlyList<JallerenSaintName> Saints,
    IReadOnlyList<DarklandFormulaName> Formulae);

/// <summary>
/// Flags holds raw bytes rather than decoded values.
/// </summary>
public sealed record DarklandItemDefinition(
    int Code,
    string Name,
    string ShortName,
    int Type,
    IReadOnlyList<byte> Flags,
    int Weight,
    int Quality,
    int Rarity,
    int Unknown1,
    int Unknown2,
    int Value);

public sealed record JallerenSaintName(int Index, string FullName, string ShortName);

public sealed record DarklandFormulaName(int Index, string FullName, string ShortName);
