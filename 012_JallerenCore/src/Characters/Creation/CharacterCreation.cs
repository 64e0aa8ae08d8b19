/*
 * Drives character creation as a staged menu: a name and sex are set, one of six backgrounds is
 * served as a fifteen-year childhood term, then five-year occupation terms follow until the player
 * begins adventuring and a Character is built. Choose and Back move between CreationStage values.
 * ChooseRow calls ServeTerm, which applies the table's attribute and skill changes, career events,
 * experience bonuses and aging, and Raise and Lower then spend or refund that term's experience on
 * the highlighted row. The per-term spent counters are cleared when a new occupation is picked, so
 * only points bought in the current term can be taken back. Names are also written into two static
 * byte buffers shared by every instance, which ResetRecord copies into the finished character's
 * record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Characters.Creation;

/// <summary>
/// Character creation: the name and sex, the family background and the careers.
/// </summary>
public sealed class CharacterCreation
{
    /// <summary>
    /// Besides counting the careers, this value is the byte offset where ResetRecord puts the name
    /// buffer, and OccupationCount / 6 gives the six background rows in ChooseRow.
    /// </summary>
    public const int OccupationCount = 37;
    /// <summary>
    /// ServeTerm adds this for the background term and TermYears for each career, so starting from
    /// zero Age steps 0, 15, 20, 25 and so on.
    /// </summary>
    public const int ChildhoodYears = 15;
    public const int TermYears = 5;
    /// <summary>
    /// Both limits leave room in their buffers for the terminating zero byte: 23 of 25 and 9 of 11.
    /// </summary>
    public const int MaxNameLength = 23;
    public const int MaxNicknameLength = 9;

    /// <summary>
    /// Starting values for the first six attributes, copied by Reset, ToggleSex and UndoBackground;
    /// the seventh slot of Attributes is not covered and keeps its own value.
    /// </summary>
    private static readonly int[] ManAttributes = [12, 15, 12, 12, 12, 11];

    private static readonly int[] WomanAttributes = [14, 12, 12, 12, 12, 12];

    /// <summary>The weapon a new adventurer starts with, indexed by the best of the first seven skills.</summary>
    private static readonly int[] WeaponForSkill = [5, 15, 17, 21, 1, 28, 30];

    /// <summary>
    /// Static, so every instance writes its name here and ResetRecord copies whatever was written
    /// last into each new record.
    /// </summary>
    private static readonly byte[] s_nameBuffer = new byte[25];
    private static readonly byte[] s_nickBuffer = new byte[11];

    private readonly CreationTables _tables;
    private readonly IReadOnlyList<ItemDefinition> _items;
    private readonly IRandomSource _random;
    private readonly int _partySeed;
    private readonly Func<uint> _clock;
    /// <summary>
    /// One flag per occupation index, set when that career is served, cleared by Reset and read
    /// through HasBeen.
    /// </summary>
    private readonly bool[] _taken = new bool[OccupationCount];
    private readonly int[] _pictureHandles = [4096, 4096, 4096, 4096, 4096, 4096];

    public CharacterCreation(CreationTables tables, IReadOnlyList<ItemDefinition> items, IRandomSource random,
        int partySeed, Func<uint> clock)
    {
        _tables = tables;
        _items = items;
        _random = random;
        _partySeed = partySeed;
        _clock = clock;

        // Drawing no name here leaves Name empty and NameIsRandom false until the first roll or
        // typed name.
        Reset(drawName: false);
    }

    public CreationTables Tables => _tables;

    internal IRandomSource Random => _random;

    public CreationStage Stage { get; private set; }

    public string Name { get; private set; } = "";
    public string Nickname { get; private set; } = "";
    public bool IsFemale { get; internal set; }

    /// <summary>Raised whenever a name is rolled.</summary>
    public Action<string>? MadeUpName { get; set; }

    /// <summary>True once the name on offer is an unclaimed roll rather than one the player wrote.</summary>
    public bool NameIsRandom { get; private set; }

    public int Age { get; internal set; }
    public int Background { get; internal set; }
    public int LastOccupation { get; internal set; }

    // The two careers held before the last one.
    public int PreviousOccupation { get; internal set; }
    public int ThirdLastOccupation { get; internal set; }

    /// <summary>The attributes now.</summary>
    public int[] Attributes { get; } = new int[7];

    /// <summary>The skills now.</summary>
    public int[] Skills { get; } = new int[19];

    /// <summary>The points spent on each attribute in this term.</summary>
    public int[] AttributePointsSpent { get; } = new int[6];

    /// <summary>The points spent on each skill in this term.</summary>
    public int[] SkillPointsSpent { get; } = new int[19];

    /// <summary>The experience points left to spend in this term.</summary>
    public int Experience { get; internal set; }

    /// <summary>The experience the current term started with.</summary>
    public int TermExperience { get; internal set; }

    /// <summary>
    /// Table indexes of the rows on offer; -1 marks a row that cannot be picked, which ChooseRow
    /// rejects.
    /// </summary>
    private int[] _choices = [];
    public System.Collections.Generic.IReadOnlyList<int> Choices => _choices;

    /// <summary>The highlighted row.</summary>
    public int Cursor { get; internal set; }

    /// <summary>The saints known.</summary>
    public System.Collections.Generic.SortedSet<int> Saints { get; } = [];

    /// <summary>The formulas known, a count per formula.</summary>
    public byte[] FormulaBytes { get; } = new byte[22];

    /// <summary>The items gathered so far.</summary>
    public System.Collections.Generic.List<ItemStack> Kit { get; } = [];

    public Character? Finished { get; private set; }

    public bool HasBeen(int occupation) => _taken[occupation];

    /// <summary>Marks a career as held or not.</summary>
    internal void SetTaken(int occupation, bool taken) => _taken[occupation] = taken;

    /// <summary>Start over, with a new name rolled.</summary>
    public void Reset() => Reset(drawName: true);

    private void Reset(bool drawName)
    {
        // -1 marks no background or career yet; ShownEntry turns it into entry 0 for display.
        Background = -1;
        ThirdLastOccupation = -1;
        PreviousOccupation = -1;
        LastOccupation = -1;
        // Rolled as a man's name because IsFemale is set back to false just below.
        if (drawName) NewRandomName(NameKind.Man);
        Age = 0;
        IsFemale = false;
        // CopyTo fills only the six starting values; slot six is set apart on the next line.
        ManAttributes.CopyTo(Attributes.AsSpan());
        Attributes[6] = 99;
        Array.Clear(Skills);
        Saints.Clear();
        Array.Clear(FormulaBytes);
        Kit.Clear();
        // The six background rows, all open, ready for the FamilyBackground stage.
        _choices = [0, 1, 2, 3, 4, 5];
        Array.Clear(_taken);

        Array.Clear(SkillPointsSpent);
        Array.Clear(AttributePointsSpent);

        Finished = null;
        Stage = CreationStage.NameAndSex;
    }

    /// <summary>Roll a new name for the current sex.</summary>
    public void NewRandomName() => NewRandomName(IsFemale ? NameKind.Woman : NameKind.Man);

    private void NewRandomName(NameKind kind)
    {
        NameIsRandom = true;
        // The same clock reading is passed twice, once cut to its low 16 bits as a short and once
        // whole.
        var clock = _clock();
        Name = RandomNames.Make(_random, _tables.Names, _partySeed, unchecked((short)clock), kind, clock);
        Nickname = RandomNames.Nickname(Name);
        // Subscribers see the name after Nickname has been derived but before the byte buffers are
        // updated.
        MadeUpName?.Invoke(Name);
        Keep(s_nameBuffer, Name, MaxNameLength);
        Keep(s_nickBuffer, Nickname, MaxNicknameLength);
    }

    /// <summary>Take the name the player typed, which makes the character theirs rather than rolled.</summary>
    public void SetName(string name)
    {
        NameIsRandom = false;
        // Typed names longer than 23 characters are cut, so Name matches what Keep stores.
        Name = name.Length > MaxNameLength ? name[..MaxNameLength] : name;
        Keep(s_nameBuffer, Name, MaxNameLength);
    }

    public void SetNickname(string nickname)
    {
        NameIsRandom = false;
        Nickname = nickname.Length > MaxNicknameLength ? nickname[..MaxNicknameLength] : nickname;
        Keep(s_nickBuffer, Nickname, MaxNicknameLength);
    }

    /// <summary>Swap the sex and the starting attributes, and redraw a name that was rolled.</summary>
    public void ToggleSex()
    {
        IsFemale = !IsFemale;
        (IsFemale ? WomanAttributes : ManAttributes).CopyTo(Attributes.AsSpan());
        // A typed name survives a sex change; only a rolled one is redrawn, now as the other sex's
        // kind.
        if (NameIsRandom) NewRandomName();
    }

    /// <summary>Answer a menu command for the current stage.</summary>
    public CreationOutcome Choose(int command) => Stage switch
    {
        CreationStage.NameAndSex => command switch
        {
            1 => Enter(CreationStage.FamilyBackground),
            2 => Do(ToggleSex),
            3 => Do(NewRandomName),
            4 => CreationOutcome.EnterName,
            5 => CreationOutcome.EnterNickname,
            6 => CreationOutcome.Left,
            _ => CreationOutcome.None,
        },
        CreationStage.FamilyBackground => ChooseRow(command - 1),
        CreationStage.ChildhoodAttributes => command == 1 ? EnterOccupationList() : CreationOutcome.None,
        CreationStage.Occupation => ChooseRow(command - 1),
        CreationStage.OccupationSkills => command switch
        {
            1 => NextOccupation(),
            2 => BeginAdventuring(),
            3 => Restart(),
            _ => CreationOutcome.None,
        },
        _ => CreationOutcome.None,
    };

    /// <summary>
    /// From the childhood page the background term is undone; from the skills page the career list
    /// returns but the term just served stays applied; every other stage reports Left.
    /// </summary>
    public CreationOutcome Back() => Stage switch
    {
        CreationStage.ChildhoodAttributes => UndoBackground(),
        CreationStage.OccupationSkills => EnterOccupationList(),
        _ => CreationOutcome.Left,
    };

    /// <summary>
    /// Row is zero-based, since Choose passes the command minus one.
    /// </summary>
    private CreationOutcome ChooseRow(int row)
    {
        if (row < 0 || row >= _choices.Length || _choices[row] == -1) return CreationOutcome.None;

        // OccupationCount / 6 is 6 by integer division, so the first six rows count as backgrounds
        // while the character is under fifteen; at Age 0, row 2 sets Background to 2.
        if (row < OccupationCount / 6 && Age < ChildhoodYears)
        {
            Background = row;
            Stage = CreationStage.ChildhoodAttributes;
        }
        else
        {
            Stage = CreationStage.OccupationSkills;
        }

        // Age is not yet advanced here, so ServeTerm still reads the background table for the
        // childhood case and the occupation table otherwise.
        ServeTerm(_choices[row]);
        return CreationOutcome.NewStage;
    }

    private CreationOutcome UndoBackground()
    {
        // Returns to the state before the background term was served.
        Age = 0;
        Background = -1;
        (IsFemale ? WomanAttributes : ManAttributes).CopyTo(Attributes.AsSpan());
        // Skills are cleared outright because none existed before the background term; Experience
        // is left and gets replaced when the next term is served.
        Array.Clear(Skills);
        Array.Clear(AttributePointsSpent);
        return Enter(CreationStage.FamilyBackground);
    }

    private CreationOutcome EnterOccupationList()
    {
        Stage = CreationStage.Occupation;
        RefreshChoices();
        return CreationOutcome.NewStage;
    }

    /// <summary>
    /// Clearing the per-term counters makes the previous term's points permanent, since Lower
    /// refuses any row whose counter is zero.
    /// </summary>
    private CreationOutcome NextOccupation()
    {
        Array.Clear(SkillPointsSpent);
        Array.Clear(AttributePointsSpent);
        return EnterOccupationList();
    }

    private CreationOutcome Restart()
    {
        Reset();
        return CreationOutcome.NewStage;
    }

    private CreationOutcome Enter(CreationStage stage)
    {
        Stage = stage;
        return CreationOutcome.NewStage;
    }

    private static CreationOutcome Do(Action action)
    {
        action();
        return CreationOutcome.Changed;
    }

    /// <summary>Fill the list of careers on offer.</summary>
    public void RefreshChoices()
    {
        Cursor = 0;
        // Which careers are offered is decided by OccupationEligibility from this instance's
        // state, after the cursor is put back on the first row.
        var available = OccupationEligibility.Available(this);
        _choices = [.. available];
    }

    /// <summary>One term of the backgrounds or the occupations.</summary>
    public void ServeTerm(int index)
    {
        var childhood = Age < ChildhoodYears;
        // The index means a background row in childhood and an occupation otherwise, so the same
        // number picks from two different tables.
        var occupation = childhood ? _tables.Backgrounds[index] : _tables.Occupations[index];

        // Past forty a career no longer adds to the first two attributes.
        for (var attribute = 0; attribute < 6; attribute++)
        {
            // In childhood, up to age 40, or for attributes 2 to 5 the change applies; at Age 45
            // attribute 0's change is skipped but attribute 3's is added.
            if (childhood || Age <= 40 || attribute >= 2) Attributes[attribute] += occupation.AttributeChanges[attribute];
            Attributes[attribute] = Math.Clamp(Attributes[attribute], 1, 99);
        }

        for (var skill = 0; skill < 19; skill++)
        {
            // Careers started before nineteen, which with five-year terms means only the one at
            // fifteen, add two to every skill on top of the table's change; the result is clamped
            // to 0..99.
            Skills[skill] += occupation.SkillChanges[skill] + (!childhood && Age < 19 ? 2 : 0);
            Skills[skill] = Math.Clamp(Skills[skill], 0, 99);
        }

        // Only careers shift the last-three history, mark the career taken and hand out its kit,
        // saints or formulas.
        if (!childhood)
        {
            ThirdLastOccupation = PreviousOccupation;
            PreviousOccupation = LastOccupation;
            LastOccupation = index;
            _taken[index] = true;
            CareerEvents(index);
        }

        // Twenty extra experience for a career started at fifteen, five at twenty.
        var termExperience = occupation.Experience + (Age == ChildhoodYears ? 20 : 0) + (Age == 20 ? 5 : 0);
        // Computed from Age before it advances: a career served at 15 gets the table's experience
        // plus 20, one at 20 plus 5, later ones none.
        TermExperience = termExperience;
        Age += childhood ? ChildhoodYears : TermYears;
        // Experience starts full each term; Raise spends it and Lower refunds it back up to
        // TermExperience.
        Experience = termExperience;

        // Aging uses the new age: a career served at 25 brings Age to 30 and row 0 of
        // AgingPenalties, one served at 40 brings 45 and row 3; rows past 8 are clamped to 8.
        if (Age >= 30)
        {
            var row = _tables.AgingPenalties[Math.Clamp((Age - 30) / 5, 0, 8)];
            for (var attribute = 0; attribute < 6; attribute++) Attributes[attribute] += row[attribute];
        }

        // A second clamp because the aging rows are added after the first one.
        for (var attribute = 0; attribute < 6; attribute++) Attributes[attribute] = Math.Clamp(Attributes[attribute], 1, 99);
    }

    /// <summary>What a career hands out: items for the kit, saints or formulas.</summary>
    internal void CareerEvents(int occupation)
    {
        // The kit is cleared first, so it holds only the latest career's items, while saints and
        // formulas build up across careers.
        Kit.Clear();
        switch (occupation)
        {
            case 0: AddItems(40, 47); break;
            case 1: AddItems(42, 48); break;
            case 2: AddItems(43, 49); break;
            case 3: AddItems(43, 48); break;
            case 4: AddItems(39, 47); break;
            case 5: AddItems(43, 51); break;
            case 6:
            case 16:
            case 17: AddItems(38); break;
            case 7:
            case 18: AddItems(42, 47); break;
            case 8:
            case 10:
            case 11:
            case 14: LearnRandomSaint(); break;
            case 9:
            case 15:
                LearnRandomSaint(); LearnRandomSaint(); break;
            case 12:
            case 24:
            case 25: LearnRandomFormula(); break;
            case 20: AddItems(40, 48); break;
            case 26:
                LearnRandomFormula(); LearnRandomFormula(); break;
            case 27:
            case 28:
            case 29: AddItems(38); break;
            case 33:
                AddItems(38, 47); break;
            case 35:
            case 36: AddItems(39, 47); break;
            // Careers not listed hand out nothing.
            default: break;
        }
    }

    private void AddItems(params int[] codes)
    {
        foreach (var code in codes) AddItem(code);
    }

    private void LearnRandomSaint()
    {
        // The value falls in groups of eight; the group is kept and the position inside it
        // reversed, so 10 is group 8, position 2, giving 8 + 5 = 13; a saint already known leaves
        // the set unchanged.
        var low = _random.Below(17 * 8);
        Saints.Add((low & ~7) | (7 - (low & 7)));
    }

    /// <summary>
    /// A formula learned again raises its count rather than adding a new entry.
    /// </summary>
    private void LearnRandomFormula() => FormulaBytes[_random.Below(22)]++;

    private void AddItem(int code)
    {
        // Codes past the item table get a zero type, quality and weight instead of failing.
        var definition = code < _items.Count ? _items[code] : null;
        var type = (byte)(definition?.Type ?? 0);
        var quality = (byte)(definition?.Quality ?? 0);
        var weight = (byte)(definition?.Weight ?? 0);

        // Stacks merge on code, type and quality; a new stack is added only while the kit holds
        // fewer than 64, otherwise the item is dropped.
        var existing = Kit.FindIndex(s => s.Code == code && s.Type == type && s.Quality == quality);
        if (existing >= 0)
            Kit[existing] = Kit[existing] with { Count = Kit[existing].Count + 1 };
        else if (Kit.Count < 64)
            Kit.Add(new ItemStack(code, type, quality, 1, weight));
    }

    /// <summary>The skill a row of the skills page stands for, past the two rows that hold none.</summary>
    public static int SkillOfRow(int row)
    {
        // Rows 7 and 14 hold no skill, so rows 0-6 map to skills 0-6, rows 8-13 to 7-12 and rows
        // 15-20 to 13-18; row 20 becomes 19, then 18.
        if (row >= 14) row--;
        if (row >= 8) row--;
        return row;
    }

    public void MoveCursor(int step)
    {
        // On the attribute page the cursor wraps within rows 0-5, and a backward step that leaves
        // the range lands on row 5.
        if (Stage == CreationStage.ChildhoodAttributes)
        {
            Cursor += step;
            if (step < 0 && (Cursor < 0 || Cursor >= 6)) Cursor = 5;
            if (step > 0 && Cursor >= 6) Cursor = 0;
            return;
        }

        if (Stage == CreationStage.OccupationSkills)
        {
            Cursor += step;
            // Landing on a blank row steps once more in the same direction, so from row 6 a step
            // of 1 reaches 8.
            if (Cursor is 7 or 14) Cursor += step; // rows 7 and 14 are skipped
            // Wraps between 0 and 20, the 21 rows of the skills page.
            if (Cursor < 0) Cursor = 20;
            if (Cursor > 20) Cursor = 0;
        }
    }

    public void SelectRow(int row) => Cursor = row;

    /// <summary>Raising a score costs the points traded for it; lowering gives them back.</summary>
    public static int AttributeCost(int value) => value < 39 ? value < 29 ? 1 : 2 : 3;
    /// <summary>
    /// Cost per point by the current value: attributes cost 1 below 29, 2 from 29 to 38 and 3 from
    /// 39; skills cost 1 below 49, 2 from 49 to 78 and 3 from 79.
    /// </summary>
    public static int SkillCost(int value) => value < 79 ? value < 49 ? 1 : 2 : 3;

    /// <summary>Spend a point on the highlighted score.</summary>
    public bool Raise()
    {
        if (Stage == CreationStage.ChildhoodAttributes)
        {
            // The cursor row serves both as the attribute index and as the counter number; rows
            // 0-5 read Attributes and AttributePointsSpent.
            var row = Cursor;
            var value = ByteAt(row);
            var cost = AttributeCost(value);
            // Refused when the cost would overdraw the term's experience, forty points were
            // already bought on the row, or the attribute has reached 40; at 29 with 1 point left,
            // the cost of 2 is refused.
            if (Experience - cost < 0 || SpentWord(row) >= 40 || value >= 40)
                return false;

            SetSpentWord(row, SpentWord(row) + 1);
            SetByteAt(row, value + 1);
            Experience -= cost;
            return true;
        }

        if (Stage == CreationStage.OccupationSkills)
        {
            var skill = SkillOfRow(Cursor);
            var cost = SkillCost(Skills[skill]);
            // The last career's SkillLimits caps the points bought per skill this term, and any
            // skill stops at 89.
            if (Experience - cost < 0 || _tables.Occupations[LastOccupation].SkillLimits[skill] <= SkillPointsSpent[skill] ||
                Skills[skill] >= 89)
                return false;

            SkillPointsSpent[skill]++;
            Skills[skill]++;
            Experience -= cost;
            return true;
        }

        return false;
    }

    /// <summary>Take back a point spent this term, refunding its cost.</summary>
    public bool Lower()
    {
        if (Stage == CreationStage.ChildhoodAttributes)
        {
            var row = Cursor;
            // Nothing to refund when the term's experience is untouched or no point was bought on
            // this row this term.
            if (Experience >= TermExperience || SpentWord(row) == 0) return false;

            var value = ByteAt(row);
            // The refund is judged on the raised value, which matches what the raise cost: going
            // from 29 to 30 cost 2, and lowering from 30 refunds 2.
            Experience += value >= 40 ? 3 : value >= 30 ? 2 : 1;
            SetSpentWord(row, SpentWord(row) - 1);
            SetByteAt(row, value - 1);
            return true;
        }

        if (Stage == CreationStage.OccupationSkills)
        {
            var skill = SkillOfRow(Cursor);
            if (Experience >= TermExperience || SkillPointsSpent[skill] == 0) return false;

            // Same rule for skills: going from 49 to 50 cost 2, and lowering from 50 refunds 2.
            Experience += Skills[skill] is >= 80 ? 3 : Skills[skill] >= 50 ? 2 : 1;
            SkillPointsSpent[skill]--;
            Skills[skill]--;
            return true;
        }

        return false;
    }

    /// <summary>The words behind the counters, in the word numbers the points use.</summary>
    private int SpentWord(int c) =>
        c >= 14 ? c < 33 ? SkillPointsSpent[c - 14] : _pictureHandles[c == 13 ? 5 : c - 7]
        : c >= 6 ? c switch { 6 => ThirdLastOccupation, 12 => (int)Stage, _ => _pictureHandles[c == 13 ? 5 : c - 7] }
        : AttributePointsSpent[c];

    /// <summary>
    /// Counter numbers below 6 address AttributePointsSpent, which is all that the attribute page's
    /// cursor rows 0-5 reach.
    /// </summary>
    private void SetSpentWord(int c, int value)
    {
        if (c >= 14) { if (c < 33) SkillPointsSpent[c - 14] = value; else _pictureHandles[c == 13 ? 5 : c - 7] = value; }
        else if (c >= 6) switch (c) { case 6: ThirdLastOccupation = value; break; case 12: Stage = (CreationStage)value; break; default: _pictureHandles[c == 13 ? 5 : c - 7] = value; break; }
        else AttributePointsSpent[c] = value;
    }

    /// <summary>
    /// Numbers below 7 read an attribute, higher ones the skill at the number minus 7.
    /// </summary>
    private int ByteAt(int c) => c < 7 ? Attributes[c] : Skills[c - 7];
    /// <summary>
    /// Writes pass through a signed-byte cast, so stored values wrap into -128..127.
    /// </summary>
    private void SetByteAt(int c, int value) { if (c < 7) Attributes[c] = (sbyte)value; else Skills[c - 7] = (sbyte)value; }

    /// <summary>Half the percentage of the term's experience already spent.</summary>
    public int SpentGauge =>
        Stage is CreationStage.ChildhoodAttributes or CreationStage.OccupationSkills && TermExperience != 0
            ? (Experience * -100 / TermExperience + 100) / 2
            : 0;

    // The table entry the page shows: the hovered row while a list is up, otherwise the one chosen.
    public int ShownEntry(int hoveredRow) => Stage switch
    {
        CreationStage.FamilyBackground or CreationStage.Occupation => hoveredRow == -1 ? RecordBufferWord
            : hoveredRow >= 0 && hoveredRow < _choices.Length ? _choices[hoveredRow] : -1,
        CreationStage.ChildhoodAttributes => Background,
        _ => LastOccupation,
    } is var entry && entry != -1 ? entry : 0;

    /// <summary>
    /// ShownEntry returns this when the hovered row is -1 on a list page; it holds whatever the
    /// caller last stored.
    /// </summary>
    public int RecordBufferWord { get; set; }

    /// <summary>A background row, or past the six backgrounds an occupation.</summary>
    private Occupation BackgroundEntry(int row) => row < 0 || row >= 6 ? OccupationEntry(row - 6) : _tables.Backgrounds[row];

    /// <summary>An occupation, else the tables' own entry for the number, else a blank one.</summary>
    private Occupation OccupationEntry(int k) => k >= 0 && k < _tables.Occupations.Count ? _tables.Occupations[k]
        : _tables.EntryAt?.Invoke(k) ?? new Occupation(k, "", 0, new int[6], new int[19], new int[19], 0);

    /// <summary>The experience figure the page shows for an entry.</summary>
    public int? ShownExperience(int entry) => Stage switch
    {
        CreationStage.NameAndSex => null,
        CreationStage.FamilyBackground => BackgroundEntry(entry).Experience,
        CreationStage.Occupation => OccupationEntry(entry).Experience + (Age >= 25 ? 0 : Age >= 20 ? 5 : 20),
        _ => Experience,
    };

    /// <summary>The attribute the page shows for an entry.</summary>
    public int ShownAttribute(int entry, int attribute) => Stage switch
    {
        CreationStage.ChildhoodAttributes or CreationStage.OccupationSkills => Attributes[attribute],
        _ when Age < ChildhoodYears => Attributes[attribute] + BackgroundEntry(entry).AttributeChanges[attribute],
        _ => Attributes[attribute]
            + _tables.AgingPenalties[Math.Clamp((Age - 25) / 5, 0, _tables.AgingPenalties.Count - 1)][attribute]
            + (Age > 40 && attribute < 2 ? 0 : OccupationEntry(entry).AttributeChanges[attribute]),
    };

    /// <summary>A skill's change for the record, counted up to the cap.</summary>
    public string ShownSkillChange(int entry, int skill)
    {
        // Room is this entry's cap on the skill less the points bought this term; the text is the
        // change right-aligned in two places, a colon and room as two digits, so change 3 with
        // room 4 gives " 3:04".
        var room = OccupationEntry(entry).SkillLimits[skill] - SkillPointsSpent[skill];
        // On the occupation list the age shown is from before the term, so the threshold drops to
        // 20: at 15 the +2 of a career started before nineteen still shows, at 20 it does not.
        if (Age >= 25 - (Stage == CreationStage.Occupation ? 5 : 0) && Stage != CreationStage.ChildhoodAttributes)
            return $"{OccupationEntry(entry).SkillChanges[skill],2}:{room:00}";
        if (Age >= ChildhoodYears && Stage != CreationStage.ChildhoodAttributes)
            return $"{OccupationEntry(entry).SkillChanges[skill] + 2,2}:{room:00}";
        // Before any career has been served, the background's change is shown with no room.
        if (Stage != CreationStage.NameAndSex)
            return $"{BackgroundEntry(entry).SkillChanges[skill],2}:00";
        return "0:00";
    }

    /// <summary>Copy the text into a fixed buffer, null-terminated and cut to length.</summary>
    private static void Keep(byte[] buffer, string text, int max)
    {
        // Latin-1 gives one byte per character; the count never exceeds the buffer length less
        // one, so the zero terminator fits, and bytes past it keep earlier text.
        var bytes = Encoding.Latin1.GetBytes(text);
        var count = Math.Min(Math.Min(bytes.Length, max), buffer.Length - 1);
        Array.Copy(bytes, buffer, count);
        buffer[count] = 0;
    }

    /// <summary>A fresh original record with the name at 37 and the nickname at 62.</summary>
    private static byte[] ResetRecord()
    {
        var record = new byte[128];
        // The name lands at bytes 37 to 61 and the nickname at 62 to 72, copied from the static
        // buffers as they stand at this call.
        s_nameBuffer.CopyTo(record, OccupationCount);
        s_nickBuffer.CopyTo(record, 62);
        record[4] = 16;
        record[5] = 1;
        record[6] = 80;
        record[24] = 0xFF;
        record[74] = 0xFF;
        return record;
    }

    private CreationOutcome BeginAdventuring()
    {
        var best = 0;
        // Strict comparison keeps the lowest index on ties, so equal skills give the earlier
        // skill's weapon.
        for (var skill = 0; skill < 7; skill++)
            if (Skills[skill] > Skills[best]) best = skill;

        AddItem(WeaponForSkill[best]);

        // One item per formula with a nonzero count, coded 95 plus the formula's index, whatever
        // the count.
        for (var i = 0; i < 22; i++)
            if (FormulaBytes[i] != 0)
                AddItem(95 + i);

        Finished = new Character
        {
            Name = Name,
            ShortName = Nickname,
            Age = Age,
            IsFemale = IsFemale,
            Status = CharacterStatus.Empty,
            ShieldLetter = 'A',
            Encumbrance = 10,
            Weapon = new EquippedItem(-1, 0),
            MissileWeapon = new EquippedItem(-1, 0),
            VitalArmor = new EquippedItem(-1, 0),
            LimbArmor = new EquippedItem(-1, 0),
            Shield = new EquippedItem(-1, 0),
            OriginalRecord = ResetRecord(),
        };
        // Maximums start equal to the scores, and the seventh attribute slot is copied along with
        // the rest.
        Attributes.CopyTo(Finished.Attributes, 0);
        Attributes.CopyTo(Finished.AttributeMaximums, 0);
        Skills.CopyTo(Finished.Skills, 0);
        // The pack gets the last career's kit plus the weapon and formula items added above.
        Finished.Pack.AddRange(Kit);
        Finished.Saints.UnionWith(Saints);
        FormulaBytes.CopyTo(Finished.Formulas.Bytes, 0);

        return CreationOutcome.Finished;
    }
}
