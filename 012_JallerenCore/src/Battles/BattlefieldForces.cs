/*
 * Builds each level's enemy roster in two phases. First, AddKind turns a catalogue type and
 * quality into a fully kitted EnemyKind, or returns the existing index when that template is
 * already on the level, and AddGroup hands out formations whose slots the caller points at kind
 * indices. AddKind appends to Kinds[level] and Templates[level] together, so index i names the
 * same kind in both, and group slots use that index. FixKinds then recolours, caps or demotes
 * ranged troops, merges look-alikes, rolls bonuses and training, and cross-marks levels. FixGroups
 * prunes empty slots and groups, checks reinforcements and rolls money. Both passes read the group
 * counts, so groups should be filled before either runs.
 */
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
namespace Jalleren.Core.Battles;

/// <summary>
/// Random generation of the enemies on a fight screen. It holds the kind lists of each level and
/// the formation groups. It also does the levelling that fills in each kind's weapon, armour and
/// shield kit, carried items, stats and skills, and each group's money.<br/>
/// <br/>
/// All dice come from one random source, so a seeded fight reproduces.
/// <see cref="OriginalBehaviour.FixEnemyGroupCompaction"/> decides which emptied groups are removed:
/// each emptied group, or every group from the first emptied one on.
/// </summary>
public sealed class BattlefieldForces
{
    /// <summary>
    /// MaxLevels also caps a kind's item stacks at 16 in AddKind's potion loop, and MaxGroups also
    /// sets the ten component dice slots. FixKinds sizes its per-kind arrays with MaxKinds, so a
    /// level must hold at most 12 kinds.
    /// </summary>
    public const int MaxLevels = 16, MaxKinds = 12, MaxGroups = 10;

    /// <summary>
    /// Read only by FixGroups, to choose how emptied groups are removed.
    /// </summary>
    public OriginalBehaviour Behaviour { get; set; } = OriginalBehaviour.Faithful;

    /// <summary>Per level: the kinds and the catalogue template behind each.</summary>
    public List<EnemyKind>[] Kinds { get; }
    /// <summary>
    /// Holds the variant template chosen for each kind, which is not always the first template of
    /// its family. AddKind matches against it to reuse kinds.
    /// </summary>
    public List<int>[] Templates { get; }

    /// <summary>Per level: the formations.</summary>
    public List<EnemyGroup>[] Groups { get; }

    private readonly EnemyCatalogue _catalogue;
    /// <summary>
    /// Indexed by item code and used only for weights. Codes outside the list weigh 0.
    /// </summary>
    private readonly IReadOnlyList<Jalleren.Core.Items.ItemDefinition> _items;
    private readonly CombatTables _tables;
    private readonly IRandomSource _random;

    public BattlefieldForces(EnemyCatalogue catalogue, IReadOnlyList<Jalleren.Core.Items.ItemDefinition> items,
        CombatTables tables, IRandomSource random)
    {
        _catalogue = catalogue; _items = items; _tables = tables; _random = random;
        // Every level gets empty lists up front, so callers never meet a null list. Level indices
        // must lie in 0 to 15.
        Kinds = new List<EnemyKind>[MaxLevels]; Templates = new List<int>[MaxLevels]; Groups = new List<EnemyGroup>[MaxLevels];
        for (int level = 0; level < MaxLevels; level++)
        {
            Kinds[level] = new List<EnemyKind>(); Templates[level] = new List<int>(); Groups[level] = new List<EnemyGroup>();
        }
    }

    /// <summary>The sum of <paramref name="n"/> <c>Random(d)+1</c> draws. <paramref name="d"/> &lt; 1 and <paramref name="n"/> &lt; 1 both give 0.</summary>
    public int RollDice(int n, int d)
    {
        // With d == 1 the result is n and no random value is drawn, which keeps the draw sequence
        // unchanged. Example: RollDice(2, 6) adds two draws of NextRaw() % 6 + 1, giving 2 to 12.
        if (d < 1 || n < 1) return 0;
        if (d == 1) return n;
        int sum = 0; for (int i = 0; i < n; i++) sum += _random.NextRaw() % d + 1;
        return sum;
    }

    /// <summary>
    /// An enemy-kind index on <paramref name="level"/>'s list. It is looked up by template, or the
    /// kind is added. Returns -1 for a type outside the catalogue.
    /// </summary>
    public int AddKind(int level, int type, int quality)
    {
        // Only types 0 to 81 are accepted.
        if (type is < 0 or >= 82) return -1;
        int t = type;
        EnemyType kind = _catalogue.Types[t];
        if ((kind.Flags & 0x3F) == 0)                              // No weapon flag: fall back to the nearest type below that has one.
        {
            // The search stops at type 0 even if that type has no weapon flag.
            for (; t > 0; t--) if ((_catalogue.Types[t].Flags & 0x3F) != 0) break;
            kind = _catalogue.Types[t];
        }
        int firstTemplate = kind.Template;
        // Walks back from the type's template past entries with a negative VariantCount to the
        // family's first template, stopping at 0.
        for (; _catalogue.Templates[firstTemplate].VariantCount < 0; firstTemplate--) { if (firstTemplate <= 0) break; }
        // Quality picks the variant, clamped to 1..VariantCount. Example: VariantCount 3 and
        // quality 5 give colours 3 and template first+2, while quality 0 gives the first template
        // itself.
        int colours = Math.Max(Math.Min(_catalogue.Templates[firstTemplate].VariantCount, quality), 1);
        int template = firstTemplate + colours - 1;

        var list = Kinds[level]; var templates = Templates[level];
        // A template already on the level returns its kind index, and no dice are rolled.
        for (int i = 0; i < list.Count; i++) if (templates[i] == template) return i;

        EnemyTemplate tpl = _catalogue.Templates[template];
        // Identity and Appearance keep the family's first template in their high byte. The low
        // byte is filled in below from the weapon, missile or spell code.
        EnemyKind k = new()
        {
            Identity = (ushort)((firstTemplate & 0xFF) << 8), Appearance = (ushort)((firstTemplate & 0xFF) << 8),
            LevelMask = (ushort)(1 << level), BaseLoad = tpl.Load,
        };
        // The scheme roll is drawn even for type 77, which is then forced to scheme 3. FixKinds
        // later replaces every scheme with one from its seed.
        int scheme = RollDice(1, tpl.ColourSchemes);
        if (type == 77) scheme = 3;
        // Example: FirstPalette 10, PalettesPerScheme 3 and scheme 2 give palettes 13, 14 and 15.
        int firstPalette = tpl.FirstPalette + (scheme - 1) * tpl.PalettesPerScheme;
        for (int i = 0; i < tpl.PalettesPerScheme; i++) k.Palettes[i] = (sbyte)(firstPalette + i);
        // Byte27 starts from the template's Byte12. It is set to 2 for missile and spell users,
        // and DemoteToMelee sets it back.
        k.Image = tpl.Image; k.Name = kind.Name; k.Byte26 = tpl.Byte13; k.Byte27 = tpl.Byte12;

        byte possible = 0, available = 0; int c; int weapon = 0;
        // The loop stops at the first negative weapon slot, so c ends as the number of slots to
        // roll over. possible marks the slots the type's flags allow. available marks the allowed
        // slots whose weapon differs from that of any kind of the same family already on the
        // level.
        for (c = 0; c < 6 && tpl.WeaponTypes[c] >= 0; c++) { if ((kind.Flags & 1 << c) == 0) continue; possible |= (byte)(1 << c);
            for (int i = 0; i < list.Count; i++) { int placed = templates[i]; if (placed >= firstTemplate && placed <= _catalogue.Templates[firstTemplate].VariantCount + firstTemplate - 1)
                if (list[i].WeaponType != tpl.WeaponTypes[c]) available |= (byte)(1 << c); } }
        // When nothing qualifies, such as for the family's first kind, every allowed slot may be
        // rolled.
        if (available == 0) available = possible;
        // This rejection loop redraws 1..c until it hits a marked slot. Example: c 4 and available
        // 0b0101 accept only slot 0 or slot 2. With possible 0, no dice are drawn and slot 0 is
        // used.
        if (possible != 0) { do { weapon = RollDice(1, c) - 1; } while ((available & 1 << weapon) == 0); }
        k.WeaponType = tpl.WeaponTypes[weapon];
        // Class codes: 2 casts spells, 1 uses missiles, 0 fights in melee. FixKinds,
        // TrainSpecialTroops and FixGroups branch on these values.
        if (kind.CastsSpells) { k.Identity |= 132; k.Class = 2; k.MissileFlag = 0x80; k.Byte27 = 2; }
        else if (kind.UsesMissiles) { k.Identity |= (byte)tpl.MissileType; k.Class = 1; k.MissileFlag = 0x80; k.Byte27 = 2; }
        else { k.Identity |= (byte)k.WeaponType; k.Class = 0; }
        // Appearance always takes the weapon code in its low byte, even when Identity holds a
        // missile or spell code.
        k.Appearance += (byte)k.WeaponType; k.WeaponQuality = tpl.WeaponQuality;
        AddDrop(k, tpl.WeaponDrop, k.WeaponType, tpl.WeaponItems[weapon], tpl.WeaponQuality);
        // Only missile users get the missile kit and its drop.
        if (k.Class == 1) { k.MissileType = tpl.MissileType; k.MissileQuality = tpl.MissileQuality;
            AddDrop(k, tpl.MissileDrop, k.MissileType, tpl.MissileItem, tpl.MissileQuality); }
        if (tpl.AmmunitionType >= 0 && tpl.AmmunitionItem >= 0)
        {
            // Load is the item weight times the count, wrapped to a byte. Example: weight 2 and 20
            // rounds give 40.
            int load = WeightOf(tpl.AmmunitionItem) * tpl.AmmunitionCount;
            k.Items.Add(new Jalleren.Core.Characters.ItemStack(tpl.AmmunitionItem, tpl.AmmunitionType, 25, tpl.AmmunitionCount, (byte)load));
            k.Load = (byte)(k.Load + (byte)load);
        }
        // For each armour drop pair, -1 means no drop, a negative type uses the worn armour type,
        // and a negative kind uses the template's armour quality.
        for (int i = 0; i < 2; i++)
        {
            k.ArmourTypes[i] = tpl.ArmourTypes[i]; k.ArmourQualities[i] = tpl.ArmourQuality;
            var (itemType, itemKind) = tpl.ArmourDrops[i];
            if (itemType == -1) continue;
            int wornType = itemType >= 0 ? itemType : k.ArmourTypes[i];
            if (wornType < 0) continue;
            int code = tpl.ArmourItems[i]; int kindOut = itemKind >= 0 ? itemKind : tpl.ArmourQuality;
            // Only slot 0 types up to 75 and slot 1 types up to 84 add weight. Example: a slot 0
            // type of 80 enters the list with load 0.
            bool counted = (i == 0 && (byte)wornType <= 75) || (i == 1 && (byte)wornType <= 84);
            int load = counted ? WeightOf(code) : 0;
            k.Items.Add(new Jalleren.Core.Characters.ItemStack(code, (byte)wornType, kindOut, 1, load));
            if (counted) k.Load = (byte)(k.Load + load);
        }
        k.ShieldType = tpl.ShieldType; k.ShieldQuality = tpl.ShieldQuality;
        // A shield item is added only when the drop type is not -1 and the shield quality is not
        // -1.
        if (tpl.ShieldDrop.Item1 != -1 && tpl.ShieldQuality != -1) AddDrop(k, tpl.ShieldDrop, k.ShieldType, tpl.ShieldItem, tpl.ShieldQuality);
        // Maximums and current attributes both start at the template values. ApplyGroupBonuses
        // later raises only the current ones.
        for (int i = 0; i < 7; i++) { k.Maximums[i] = tpl.Attributes[i]; k.Attributes[i] = tpl.Attributes[i]; }
        tpl.Skills.CopyTo(k.Skills, 0); k.Byte57 = tpl.ByteB9;
        for (int i = 0; i < 2; i++) { k.StrengthBonusDice[i] = tpl.StrengthBonusDice[i];
            k.EnduranceBonusDice[i] = tpl.EnduranceBonusDice[i]; k.SkillBonusDice[i] = tpl.SkillBonusDice[i]; }
        k.EffectImmunity = tpl.EffectImmunity;
        for (int i = 0; i < MaxGroups; i++)
        { var d = tpl.ComponentDice[i]; int v = RollDice(1, d.Sides) + d.Add;
            if (v > 0) { k.Components[i] = (sbyte)v; k.ComponentQualities[i] = d.Quality; } }
        for (int i = 0; k.Items.Count < MaxLevels; i++)
        { if (i >= 22) break; var d = tpl.PotionDice[i]; int v = RollDice(1, d.Sides) + d.Add;
            if (v > 0) { int code = i + 95; int wt = WeightOf(code);
                // The type byte wraps: entry 0 gives 132 and entry 21 gives 153. The load adds
                // count times weight, wrapped to a byte.
                k.Items.Add(new Jalleren.Core.Characters.ItemStack(code, (byte)(i - 124), (int)d.Quality, (byte)v, wt)); k.Load = (byte)(k.Load + (sbyte)v * wt); } }
        // Kinds of family template 61 always carry one extra item 115.
        if (firstTemplate == 61) { int wt = WeightOf(115); k.Items.Add(new Jalleren.Core.Characters.ItemStack(115, 152, 40, 1, wt)); k.Load = (byte)(k.Load + wt); }
        // Both lists grow together, which keeps kind and template indices in step.
        list.Add(k); templates.Add(template); return list.Count - 1;
    }

    private void AddDrop(EnemyKind kind, (sbyte ItemType, sbyte ItemKind) drop, int wornType, int code, int wornQuality)
    {
        // AddDrop uses the same pair rules as the armour loop: -1 skips the drop, a negative type
        // takes the worn type, and a negative kind takes the worn quality. The stack holds one
        // item, and its weight is added to the byte-sized load.
        if (drop.ItemType == -1) return;
        int itemType = drop.ItemType >= 0 ? drop.ItemType : wornType;
        if (itemType < 0) return;
        int wt = WeightOf(code);
        kind.Items.Add(new Jalleren.Core.Characters.ItemStack(code, (byte)itemType, drop.ItemKind >= 0 ? drop.ItemKind : wornQuality, 1, wt));
        kind.Load = (byte)(kind.Load + wt);
    }

    private int WeightOf(int code) => code >= 0 && code < _items.Count ? _items[code].Weight : 0;

    /// <summary>A fresh formation on a level; the caller fills in the kinds and counts.</summary>
    public EnemyGroup AddGroup(int level)
    {
        // The group is already in the level's list, so the caller's changes to it take effect
        // there.
        var group = new EnemyGroup(); Groups[level].Add(group); return group;
    }

    /// <summary>
    /// The level fix-ups, run for each level:
    /// <list type="bullet">
    /// <item>colour schemes from <paramref name="variantSeed"/>;</item>
    /// <item>missile and spell users where several templates share the field: capped to one per group slot for some templates, demoted to melee for the rest;</item>
    /// <item>merged duplicates, the group bonuses and the special troops' training.</item>
    /// </list>
    /// Then every kind is marked on each level that holds an identical one.
    /// </summary>
    public void FixKinds(int levels, int variantSeed)
    {
        for (int level = 0; level < levels; level++)
        {
            // Here firstTemplate is Templates[level], the variant template of each kind.
            // template[] below holds the family's first template, and count is indexed by that, so
            // first templates must be below 71.
            var kinds = Kinds[level]; var firstTemplate = Templates[level]; var groups = Groups[level];
            int[] template = new int[MaxKinds];
            Array.Fill(template, -1);
            int[] figures = new int[MaxKinds];
            int[] count = new int[71];
            int distinct = 0;
            bool anyMissile;

            for (int i = 0; i < kinds.Count; i++)
            {
                EnemyTemplate tpl = _catalogue.Templates[firstTemplate[i]];
                // The seed replaces the random scheme from AddKind, including type 77's forced
                // one. Example: seed 7 and three schemes give scheme 2.
                int scheme = variantSeed % tpl.ColourSchemes + 1;
                int firstPalette = tpl.FirstPalette + (scheme - 1) * tpl.PalettesPerScheme;
                for (int p = 0; p < tpl.PalettesPerScheme; p++) kinds[i].Palettes[p] = (sbyte)(p + firstPalette);
            }

            foreach (var group in groups)
                for (int part = 0; part < 3; part++)
                {
                    int kind = group.Kinds[part];
                    // Figures per kind are summed over every group slot. Negative counts and
                    // out-of-range kinds add nothing.
                    if (kind >= 0 && kind < kinds.Count) figures[kind] += group.Counts[part] >= 0 ? group.Counts[part] : 0;
                }

            for (int i = 0; i < kinds.Count; i++)
            {
                int tpl = firstTemplate[i];
                for (; tpl > 0; tpl--) if (_catalogue.Templates[tpl].VariantCount >= 0) break;
                bool seen = false;
                for (int j = 0; j < i; j++) if (template[j] == tpl) { seen = true; break; }
                if (!seen) distinct++;
                // Afterwards, distinct is the number of template families on the level, and
                // count[family] is that family's total figures.
                template[i] = tpl;
                count[tpl] += figures[i];
            }

            anyMissile = false;
            for (int i = 0; i < kinds.Count; i++)
            {
                EnemyKind kind = kinds[i];
                // anyMissile is set before any demotion below, so MergeDuplicates sees the classes
                // as AddKind made them.
                if (kind.Class is 1 or 2) anyMissile = true;
                // Ranged kinds are changed only when more than one family shares the level and
                // their own family fields more than one figure.
                if (kind.Class is not (1 or 2) || distinct <= 1 || count[template[i]] <= 1) continue;
                switch (template[i])
                {
                    case 21: case 22: case 25: case 26: case 27: case 28: case 29: case 35: case 45: case 51: case 53:
                        foreach (var group in groups)
                            for (int part = 0; part < 3; part++)
                                if (group.Kinds[part] == i) group.Counts[part] = group.Counts[part] > 1 ? (sbyte)1 : group.Counts[part];
                        break;
                    default:
                        DemoteToMelee(kind, firstTemplate[i]); break;
                }
            }

            // The order matters: merging copies classes after the demotions, bonuses roll on the
            // merged kinds, and training comes last.
            MergeDuplicates(kinds, template, anyMissile);
            ApplyGroupBonuses(kinds, firstTemplate, groups);
            TrainSpecialTroops(kinds, firstTemplate);
        }

        // Each kind gets a LevelMask bit for every level, its own included, that holds a kind with
        // the same Identity and Appearance.
        for (int level = 0; level < levels; level++)
            foreach (var kind in Kinds[level])
                for (int other = 0; other < levels; other++)
                    foreach (var theirs in Kinds[other])
                        if (theirs.Identity == kind.Identity && theirs.Appearance == kind.Appearance)
                            kind.LevelMask |= (ushort)(1 << other);
    }

    private void DemoteToMelee(EnemyKind kind, int template)
    {
        // The kind returns to melee. Byte27 goes back to the template's Byte12, and Identity's low
        // byte becomes the weapon code while the family byte is kept.
        kind.Class = 0; kind.MissileFlag = 0; kind.Byte27 = _catalogue.Templates[template].Byte12;
        kind.Identity = (ushort)((kind.Identity & 0xFF00) | (byte)kind.WeaponType);
    }

    /// <summary>
    /// A kind that shares its first template with an earlier kind takes that kind's palettes. While
    /// more than two kinds are left unmerged, or any missile user is on the level, it also takes the
    /// earlier kind's weapon, identity, appearance and class.
    /// </summary>
    private static void MergeDuplicates(List<EnemyKind> kinds, int[] firstTemplate, bool anyMissile)
    {
        // Here firstTemplate holds family templates. free counts kinds not yet fully merged and
        // drops by one with each full merge.
        int free = kinds.Count;
        for (int t = 0; t < kinds.Count; t++)
            for (int s = 0; s < t; s++)
                if (firstTemplate[s] == firstTemplate[t])
                {
                    EnemyKind kind = kinds[t], skeleton = kinds[s];
                    // Example: four kinds with three repeats and no ranged users. The first two
                    // repeats merge fully, taking free from 4 to 2, and the third copies only
                    // palettes.
                    if (free > 2 | anyMissile)
                    {
                        for (int slot = 0; slot < kind.Items.Count; slot++)
                            if ((kind.Items[slot].Type & 0xFF) == kind.WeaponType)
                            { kind.Items[slot] = kind.Items[slot] with { Type = (byte)skeleton.WeaponType, Quality = skeleton.WeaponQuality }; break; }
                        kind.WeaponType = skeleton.WeaponType; kind.Identity = skeleton.Identity; kind.Appearance = skeleton.Appearance;
                        kind.Class = skeleton.Class; kind.MissileFlag = skeleton.MissileFlag; free--;
                    }
                    for (int p = 0; p < 3; p++) kind.Palettes[p] = skeleton.Palettes[p];
                    // Only the first earlier kind of the same family serves as the model.
                    break;
                }
    }

    /// <summary>
    /// Stat bonus dice: rolled once per present figure, and for each stat the highest roll is kept.
    /// The bonuses are then added to every kind of the level, capped at 127.
    /// </summary>
    private void ApplyGroupBonuses(List<EnemyKind> kinds, List<int> templates, List<EnemyGroup> groups)
    {
        // The bonuses start at 0, so a negative roll never lowers a stat.
        int strength = 0, endurance = 0, skill = 0;
        foreach (var group in groups)
            for (int part = 0; part < 3; part++)
            {
                int index = group.Kinds[part];
                if (index < 0 || index >= kinds.Count) continue;
                EnemyTemplate tpl = _catalogue.Templates[templates[index]];
                // Kinds whose template has every bonus die part at or below 0 roll nothing.
                if (tpl.StrengthBonusDice[0] <= 0 && tpl.StrengthBonusDice[1] <= 0 && tpl.EnduranceBonusDice[0] <= 0
                    && tpl.EnduranceBonusDice[1] <= 0 && tpl.SkillBonusDice[0] <= 0 && tpl.SkillBonusDice[1] <= 0) continue;
                // Each figure in the slot rolls; zero or negative counts roll nothing. Example:
                // dice (6, 2) over three figures rolling 1, 5 and 3 keep 7.
                for (int figure = 0; figure < group.Counts[part]; figure++)
                {
                    strength = Math.Max(RollDice(1, tpl.StrengthBonusDice[0]) + tpl.StrengthBonusDice[1], strength);
                    endurance = Math.Max(RollDice(1, tpl.EnduranceBonusDice[0]) + tpl.EnduranceBonusDice[1], endurance);
                    skill = Math.Max(RollDice(1, tpl.SkillBonusDice[0]) + tpl.SkillBonusDice[1], skill);
                }
            }
        // Every kind gets the bonuses, even kinds that no group uses. Attribute 1 takes strength,
        // attribute 0 endurance, and skills 0 to 3 the skill bonus.
        foreach (var kind in kinds)
        {
            kind.Attributes[1] = (sbyte)Math.Min(kind.Attributes[1] + strength, 127);
            kind.Attributes[0] = (sbyte)Math.Min(kind.Attributes[0] + endurance, 127);
            for (int s = 0; s < 4; s++) kind.Skills[s] = (sbyte)Math.Min(kind.Skills[s] + skill, 127);
        }
    }

    /// <summary>
    /// For each special template on the level, every kind gets random training. This can raise
    /// missile skills, weapon or missile quality, the weapon bonus nibbles, protection and armour quality.
    /// </summary>
    private void TrainSpecialTroops(List<EnemyKind> kinds, List<int> templates)
    {
        // Each special template on the level trains every kind of the level once more, so two such
        // templates train all kinds twice.
        foreach (int template in templates.ToList())
        {
            int missileChance, missileSkill, qualityChance, qualityBoost, lowChance, lowBonus, highChance, highBonus, armourChance, protection, armourBoost;
            switch (template)
            {
                case 21: missileChance = 3; missileSkill = 30; qualityChance = 2; qualityBoost = 22; lowChance = 1; lowBonus = 2; highChance = 2; highBonus = 4; armourChance = 0; protection = 0; armourBoost = 0; break;
                case 22: missileChance = 4; missileSkill = 40; qualityChance = 3; qualityBoost = 30; lowChance = 2; lowBonus = 3; highChance = 3; highBonus = 5; armourChance = 2; protection = 1; armourBoost = 11; break;
                case 27: missileChance = 1; missileSkill = 20; qualityChance = 1; qualityBoost = 14; lowChance = 0; lowBonus = 0; highChance = 1; highBonus = 3; armourChance = 0; protection = 0; armourBoost = 0; break;
                case 28: missileChance = 2; missileSkill = 20; qualityChance = 2; qualityBoost = 14; lowChance = 0; lowBonus = 0; highChance = 2; highBonus = 3; armourChance = 0; protection = 0; armourBoost = 0; break;
                case 29: missileChance = 3; missileSkill = 20; qualityChance = 3; qualityBoost = 14; lowChance = 0; lowBonus = 0; highChance = 3; highBonus = 3; armourChance = 0; protection = 0; armourBoost = 0; break;
                case 45: case 53: missileChance = 0; missileSkill = 0; qualityChance = 0; qualityBoost = 0; lowChance = 2; lowBonus = 1; highChance = 2; highBonus = 1; armourChance = 2; protection = 1; armourBoost = 9; break;
                default: continue;
            }
            foreach (var kind in kinds)
            {
                // Each chance is out of five: a roll of 1..5 at or below it succeeds, so 3 means
                // 60% and 0 never. The missile roll is drawn only for class 1 kinds, but the other
                // rolls are drawn even at chance 0.
                if (kind.Class == 1 && RollDice(1, 5) <= missileChance)
                    for (int s = 4; s <= 6; s++) kind.Skills[s] = (sbyte)(kind.Skills[s] + missileSkill);
                switch (_tables.SkillCategory(kind.WeaponType))
                {
                    case 1: case 2: case 6:
                        if (RollDice(1, 5) <= qualityChance)
                        {
                            // Skill category 6 raises missile quality instead of weapon quality.
                            if (_tables.SkillCategory(kind.WeaponType) == 6) kind.MissileQuality = (sbyte)(kind.MissileQuality + qualityBoost);
                            else kind.WeaponQuality = (sbyte)(kind.WeaponQuality + qualityBoost);
                        }
                        break;
                    case 0: case 3:
                        // The bonuses are OR-ed into nibbles, not added. Example: highBonus 4 sets
                        // 0x40, and a repeat leaves it unchanged.
                        if (RollDice(1, 5) <= lowChance) kind.WeaponBonus |= (byte)(lowBonus & 0xF);
                        if (RollDice(1, 5) <= highChance) kind.WeaponBonus |= (byte)(highBonus << 4);
                        break;
                    default:
                        if (RollDice(1, 5) <= highChance) kind.WeaponBonus |= (byte)(highBonus << 4);
                        break;
                }
                if (RollDice(1, 5) <= armourChance)
                {
                    // Protection is set, not added, while both armour qualities are raised.
                    kind.Protection = (byte)protection;
                    kind.ArmourQualities[0] = (sbyte)(kind.ArmourQualities[0] + armourBoost);
                    kind.ArmourQualities[1] = (sbyte)(kind.ArmourQualities[1] + armourBoost);
                }
            }
        }
    }

    /// <summary>
    /// Clears the group slots that hold no valid kind or no figures, then removes emptied groups.
    /// Reinforcements that cannot fight are dropped, and missile users among them are turned to melee.
    /// Each group's money is rolled last.
    /// </summary>
    public void FixGroups(int levels)
    {
        for (int level = 0; level < levels; level++)
        {
            var kinds = Kinds[level]; var groups = Groups[level];
            int[] live = new int[groups.Count];
            for (int g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                for (int part = 0; part < 3; part++)
                {
                    // A slot counts as live only with a valid kind index and a positive count.
                    // Every other slot is reset to kind -1 and count 0, which the money loop
                    // relies on.
                    if (group.Kinds[part] >= 0 && group.Kinds[part] < kinds.Count && group.Counts[part] > 0) live[g]++;
                    else { group.Kinds[part] = -1; group.Counts[part] = 0; }
                }
            }

            int firstEmpty = Array.FindIndex(live, n => n == 0);
            if (Behaviour.FixEnemyGroupCompaction)
            {
                // Removing from the back keeps the remaining indices in live valid. Example: live
                // [2, 0, 1] leaves groups 0 and 2 here, but only group 0 in the branch below.
                for (int g = live.Length - 1; g >= 0; g--) if (live[g] == 0) groups.RemoveAt(g);
            }
            else if (firstEmpty >= 0) groups.RemoveRange(firstEmpty, groups.Count - firstEmpty);

            foreach (var group in groups)
                if (group.HasReinforcements != 0)
                {
                    int reinforcement = group.ReinforcementKind;
                    // A reinforcement with an invalid kind or a spell caster loses its flag. A
                    // missile user is demoted, which changes that kind in every group that uses
                    // it.
                    if (reinforcement < 0 || reinforcement >= kinds.Count || kinds[reinforcement].Class == 2) group.HasReinforcements = 0;
                    else if (kinds[reinforcement].Class == 1) DemoteToMelee(kinds[reinforcement], Templates[level][reinforcement]);
                }

            foreach (var group in groups)
            {
                group.Florins = 0; group.Groschen = 0; group.Pfennigs = 0;
                for (int part = 0; part < 3; part++)
                {
                    if (group.Kinds[part] < 0) continue;
                    EnemyTemplate tpl = _catalogue.Templates[Templates[level][(int)group.Kinds[part]]];
                    for (int head = 0; head < group.Counts[part]; head++)
                    {
                        // Money is rolled per figure, and only positive rolls are added to the
                        // short totals, which wrap on overflow.
                        int v = RollDice(1, tpl.MoneyDiceSides[0]) + tpl.MoneyDiceAdd[0]; if (v > 0) group.Florins = (short)(group.Florins + v);
                        v = RollDice(1, tpl.MoneyDiceSides[1]) + tpl.MoneyDiceAdd[1]; if (v > 0) group.Groschen = (short)(group.Groschen + v);
                        v = RollDice(1, tpl.MoneyDiceSides[2]) + tpl.MoneyDiceAdd[2]; if (v > 0) group.Pfennigs = (short)(group.Pfennigs + v);
                    }
                }
            }
        }
    }
}
