using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// The battle that can be played out on a real map: <see cref="Battle"/>
/// with the furniture overlays in front of its sight, passability and paths,
/// so that combatants are placed on the map, move over its cells without
/// passing walls or people, meet its traps, shoot along its lines of sight,
/// and trigger its floor activations.
/// </summary>
public sealed partial class TacticalBattle : IBattleEndActions
{
    readonly bool[] _inReach = new bool[16];
    readonly byte[] _preference = new byte[13];
    readonly (int Distance, int Slot)[] _best = new (int Distance, int Slot)[13];
    /// <summary>
    /// Entry i has 8 - i bits set (255 has eight, 170 has four, 128 has one). RotateSpeedMasks
    /// turns the first eight one bit per tick, so each pattern repeats every 8 ticks. The two zero
    /// entries never have a bit set.
    /// </summary>
    readonly byte[] _speedMasks = { 255, 254, 238, 182, 170, 148, 136, 128, 0, 0 };
    public AnimationSlot[] Slots { get; } = new AnimationSlot[11];
    public string[] SlotCodes { get; } = Enumerable.Repeat("", 7).ToArray();
    public string[] SlotWeapons { get; } = Enumerable.Repeat("", 7).ToArray();
    public int[] EnemySlotIdentity { get; } = new[] { -1, -1 };
    public CursorKeyState CursorKeys { get; set; } = new();
    public int PendingOrderMember { get; set; } = -1;
    public byte[] InitialSpotRecord { get; } = new byte[14];
    readonly List<(int Offset, byte Value)> _unsavedLevelBytes = new();
    readonly byte[] _doorsBeforeSearch = new byte[40];
    readonly bool[] _twinDoor = new bool[40];
    public BattleMenus Menus { get; } = new();
    public GenerationProcessMemory ProgramMemory { get; set; } = new();
    readonly BattleMap.ClipResidue _seesResidue = new();
    readonly BattleMap.ClipResidue _turnResidue = new();
    readonly byte[] _fireBlocked = new byte[13];
    public byte[] SavedPath { get; } = new byte[250];
    readonly List<ItemStack> _lootList = new();
    public List<Missile> Missiles { get; } = new();
    public List<Recoverable> Recoverables { get; } = new();
    readonly List<Missile> _arrivedShown = new();
    public int Selected { get; private set; } = -1;
    public int OrderAction { get; private set; } = -1;
    public int PlaceOrder { get; private set; } = -1;
    public int CursorTarget { get; private set; } = -1;
    readonly int[] _slotKind = new int[7];
    readonly int[] _slotFollows = new int[7];

    public TacticalBattle(Battle battle, GeneratedBattlefield field,
        IReadOnlyList<FurnitureShape> furniture, IAnimationLibrary library,
        ITacticalView view)
    {
        Battle = battle;
        Field = field;
        _levels = field.Levels;
        _library = library;
        _view = view;
        Map = new(battle, _levels[Math.Clamp(field.StartLevel, 0,
            _levels.Count - 1)], furniture, field.Terrain.FirstSightBlockingFurniture);
        Map.OwnLevel = (who) =>
        {
            // A level is given only for a combatant on a valid floor other than the one shown;
            // every other case returns null.
            if (Battle.Behaviour.FixWalkingOnOwnLevel && who >= 0 && who < 13)
            {
                int floor = Battle[who].Floor;
                if (floor >= 0 && floor < _levels.Count && floor != Battle.FloorShown)
                    return _levels[floor];
            }
            return null;
        };
        Paths = new PathFinder(Map);
        Paths.UseHalfSizes(
            k => battle[k].HalfWidth, k => battle[k].HalfHeight);
        Effects = new(battle, Map, n => view.Sound(n),
            ReadyWeapon, slot => SlotWeapons[slot], () => PauseByte != 0)
        {
            Terrain = field.Terrain,
        };
        Effects.Landed += () => DelayedStart = false;
        Effects.PanelRedrawn += () => view.RowChanged(-1);
        battle.Clouds = Effects;
        for (int i = 0; i < Slots.Length; i++)
            Slots[i] = new();
        // Each party member animates in its own slot, 0 to 4, under its figure's code.
        for (int i = 0; i < 5; i++)
            (SlotCodes[i], battle[i].AnimationSlot) = (battle[i].Member?.Image ?? "", i);
        for (int i = 0; i < 16; i++)
            Activations[i] = field.Forces.Groups[i] ?? new();
    }

    public Battle Battle { get; }
    public EffectField Effects { get; }
    public GeneratedBattlefield Field { get; }
    public BattleMap Map { get; }
    public PathFinder Paths { get; }

    /// <summary>The level being played out.</summary>
    public BattlefieldLevel Level => Map.Level;

    /// <summary>One of the levels of the floor being played.</summary>
    public BattlefieldLevel LevelAt(int floor) => _levels[floor];

    /// <summary>The number of levels on the floor being played.</summary>
    public int LevelCount => _levels.Count;

    int _turnRotation { get => ProgramMemory.TurnRotation;
        set => ProgramMemory.TurnRotation = value; }

    /// <summary>The loot cases of the floor's roster (one per roster row).</summary>
    public List<LootPile> LootPiles => Store.Loot.Piles;

    public Money Purse { get; set; }

    public int TimerRate { get; set; } = 1;
    public int TimerCallbacks { get; set; }
    public bool Paused {
        get => PauseByte == 1;
        private set => PauseByte = (byte)(value ? 1 : 0);
    }
    public byte PauseByte { get; set; }
    bool Running => PauseByte == 0;
    public int MoveMode { get; private set; }

    // The party's marching order: members form a line behind the leader
    public List<int> MarchingOrder { get; } = new();
    public byte[] MarchingOrderBytes { get; } = new byte[5];
    void StoreMarchingOrderBytes()
    {
        // At most five entries are written; bytes past the order's count keep their old values.
        for (int i = 0; i < MarchingOrder.Count && i < MarchingOrderBytes.Length; i++)
            MarchingOrderBytes[i] = (byte)MarchingOrder[i];
    }
        /// <summary>Reads the partied marching list (five members included).</summary>
    public void LoadMarchingOrder(ReadOnlySpan<byte> order)
    {
        // The span must hold at least five bytes, or the slice throws.
        order[..MarchingOrderBytes.Length].CopyTo(MarchingOrderBytes);
        MarchingOrder.Clear();
        MarchingOrder.AddRange(MarchingOrderChoice.Entries(order.ToArray()));
    }

    /// <summary>Writes the partied marching list (five members plus count).</summary>
    public void StoreMarchingOrder(Span<byte> order)
    {
        StoreMarchingOrderBytes();
        MarchingOrderBytes.CopyTo(order);
        // The count goes in the byte after the five members, so the span needs six bytes.
        order[MarchingOrderBytes.Length] = (byte)MarchingOrder.Count;
    }

    public int Ticks { get; private set; }
    public ushort NextTickAt { get; private set; }
    public ushort ActivationsAt { get; set; }
    public ushort CombatBoxRetryAt { get; set; }
    public ushort AlarmAt { get; set; }
    public ushort DelayedStartAt { get; set; }
    public bool DelayedStart { get; set; }
    public bool ActivationsEnabled { get; private set; }
    public bool WavesEnabled { get; private set; }
    public int WaveKills { get; private set; }
    public EnemyGroup WaveGroup { get; private set; }
    public bool KeyMoved { get; set; } // a directional key was just pressed

    public bool TickToDraw { get => _tickToDraw; }
    /// <summary>
    /// The draw flag is handed over once; reading it this way clears it.
    /// </summary>
    public bool TakeTickToDraw() { bool a = _tickToDraw; _tickToDraw = false; return a; }
    public bool GroupMoveAllowed { get; private set; } // all on the same floor

    public (MapPoint, int) InitialEnemySpot { get; set; }

    public int AnimationSet(int i)
    {
        Combatant c = Battle[i];
        int index = c.AnimationSlot;
        // Slots below 5 never change with pose. Above that, a hit or drawing pose adds 2 and dying
        // adds 4, so slot 6 dying uses entry 10, the last of Slots.
        if (index < 5)
            return index;
        return c.Pose switch
        {
            Pose.GettingHit or Pose.DrawingWeapon => index + 2,
            Pose.Dying => index + 4,
            _ => index,
        };
    }

    AnimationSlot SetOf(int i) => Slots[AnimationSet(i)];

    ushort Clock => Battle.Clock;

    void KeepPlaces(IReadOnlyList<(MapPoint Position, int Facing, int Sprite)?> kept)
    {
        // A slot without a kept spot is placed fresh (brought members): when
        // one in use lacks one, the whole party is placed by level instead
        bool placeFresh = false;
        for (int i = 0; i < 5; i++)
            placeFresh |= Battle[i].Status != CharacterStatus.Empty && (i >= kept.Count || kept[i] == null);
        if (placeFresh)
            PlaceParty(Level.PartyStart.X, Level.PartyStart.Y, Level.PartyFacing);
        for (int i = 0; i < 5 && i < kept.Count; i++)
        {
            if (kept[i] is not { } k || Battle[i].Status == CharacterStatus.Empty)
                continue;
            Battle[i].Position = k.Position; Battle[i].Facing = k.Facing;
            Battle[i].SpriteFacing = k.Sprite;
            // The kept floor is used only when it names one of this floor's levels.
            if (Battle.Behaviour.FixFloorsOfResumedBattle && Store.PartyFloors[i] is var pf && pf >= 0 && pf < _levels.Count)
                Battle[i].Floor = pf;
        }
    }

    int Scaled(int n) => Battle.RollScaled(n);

    public void Start(bool arrivedThroughDoor = false, bool delayedStart = false, int combatFlags = 0,
        IReadOnlyList<(MapPoint Position, int Facing, int Sprite)?>? keptPlaces = null)
    {
        for (int i = 0; i < 13; i++)
        {
            var flags = StaleFlags;
            // Only the bits in mask 0x6E00 carry over from the kept flags; the rest start cleared.
            Battle[i].Flags = (TacticalFlags)(flags != null && i < flags.Count ? flags[i] & 0x6E00 : 0);
            if (StalePaths is { } paths)
            {
                // Kept paths are 250-byte blocks laid end to end, one per combatant.
                Array.Copy(paths.Item1, i * 250, Battle[i].Path, 0, 250);
                Battle[i].PathIndex = paths.Item2[i];
            }
            Battle[i].Exchange = Exchange.Placed;
            if (StaleVariables is { } variables)
            {
                Battle[i].AttackFacing = (sbyte)variables[5580 + i];
                Battle[i].PlacedBaseLoad = (sbyte)variables[5762 + i];
            }
        }
        if (StaleVariables is { } saved)
        {
            // A little-endian 16-bit length.
            SavedPathLength = (short)(saved[6261] | saved[6262] << 8);
            Array.Copy(saved, 6265, SavedPath, 0, SavedPath.Length);
        }
        TimerRate = 1;
        ActivationsEnabled = true;
        Battle.Alarm = 0;
        Battle.RealCombat = false;
        Map.IgnorePeople = false;
        _stopped = false;
        Battle.ResultCard = -1;
        ResetDragonFight();
        Ticks = 0;
        InitMenus();
        RebuildMarchingOrder(false);
        // Read before PrepareLevels runs, so it reflects the state on entry. It decides both
        // placing at the start spot and the save rules message.
        bool prepared = !Store.Prepared;
        PrepareLevels();
        KeepLevelFiles();
        for (int i = 0; i < 5; i++)
            Battle[i].Floor = Battle.FloorShown;
        Battle.PartyFloor = Battle.FloorShown;
        for (int i = 0; i < 5; i++)
        {
            var size = ProgramMemory.PartySizes?[i] ?? default;
            Battle[i].HalfWidth = size.Item1;
            Battle[i].HalfHeight = size.Item2;
            byte[]? table = ProgramMemory.PartyTables;
            // Each field is five bytes, one per member, starting at the field's offset. For member
            // 2, T(5502) reads table index 7.
            int T(int fx) => table != null ? (sbyte)table[fx - 5497 + i] : 0;
            Battle[i].Door = T(5497);
            Battle[i].DoorOpens = T(5502) != 0;
            Battle[i].DoorSide = T(5507);
            Battle[i].StairsExit = T(5512);
            Battle[i].Chest = T(5517);
            Battle[i].DissolveSlot = T(5522);
            Battle[i].ExitZone = T(5527);
            Battle[i].StairsBack = T(5532);
        }
        bool placeAtStart = keptPlaces == null && prepared && !arrivedThroughDoor;
        if (placeAtStart && Battle.FloorShown >= 0 && Battle.FloorShown < _levels.Count)
        {
            Map.Level = _levels[Battle.FloorShown];
            PlaceParty(Level.PartyStart.X, Level.PartyStart.Y, Level.PartyFacing);
        }
        else
            placeAtStart = false;
        SwitchLevel(Battle.FloorShown);
        if (arrivedThroughDoor && Level.PartyRoom >= 0)
        {
            RevealGroup(Level.PartyRoom);
            LevelChanged = true;
            _redraw = true;
        }
        // A second visit resumes where the last one ended
        if (keptPlaces != null)
            KeepPlaces(keptPlaces);
        else if (!placeAtStart)
            PlaceParty(Level.PartyStart.X, Level.PartyStart.Y, Level.PartyFacing);
        // This runs only with flag 4 set. The trigger count is a signed byte, so a negative count
        // runs no iterations, and only the first trigger matching AlarmTrigger is handled.
        for (int i = 0; (combatFlags & 4) == 4 && i < (sbyte)Level.GetByte(8580); i++)
        {
            var (ax, ay, aw, ah) = Box(TriggersAt + TriggerSize * i);
            if ((ax, ay, aw, ah) == AlarmTrigger)
            {
                var handler = (TriggerHandler)Level.GetWord(TriggersAt + TriggerSize * i + 6);
                if (handler == TriggerHandler.FurnitureAlarm)
                    RemoveFurniture((byte)Level.GetWord(TriggersAt + TriggerSize * i + 10), i);
                else if (handler == TriggerHandler.WallAlarm)
                    RemoveWall((byte)Level.GetWord(TriggersAt + TriggerSize * i + 10), i);
                break;
            }
        }
        // Setting the first element to -1 means no later trigger box compares equal to it.
        AlarmTrigger = (-1, AlarmTrigger.Item2, AlarmTrigger.Item3, AlarmTrigger.Item4);
        var prepared7 = Activations[Battle.FloorShown];
        if ((combatFlags & 8) == 8)
        {
            // Only the first group with a negative X is flipped positive.
            int x = prepared7.FindIndex(g => g.X < 0);
            if (x >= 0) prepared7[x].X = (short)-prepared7[x].X;
        }
        RepeatActivation(combatFlags);
        // This zeroes the clock and every timer, so the delayed start, the first tick and the
        // activations must be scheduled after it. The delayed start thus falls at 600.
        ClearTimers();
        _view.SetUpTime(0);
        if (delayedStart) { DelayedStartAt = (ushort)(Clock + 60u * 10); DelayedStart = true; }
        CheckActivations();
        for (int i = 0; i < 13; i++)
        {
            var c = Battle[i];
            c.ClearOrders();
            if (c.Status == CharacterStatus.Empty || (i >= 5 && c.EnemyClass != 0))
                continue;
            ReadyWeapon(i, c.DefaultWeapon, 0);
        }
        // The sizes set above are in force while the party is placed and weapons are readied.
        // These slot sizes replace them afterwards.
        for (int i = 0; i < 5; i++)
        {
            var size = ProgramMemory.PartySlotSizes?[i] ?? (Slots[i].HalfWidth, Slots[i].HalfHeight);
            Battle[i].HalfWidth = size.Item1;
            Battle[i].HalfHeight = size.Item2;
            if (Battle[i].Status != CharacterStatus.Empty)
                SetPose(i, Pose.Walking);
        }
        _view.SetUpTime(1);
        EnemyTurn(); // and they act at once
        Battle.Result = BattleResult.Running;
        foreach (var c in Battle.Combatants) c.QueuedStep = -1; // no step already chosen
        _partyRethinkSlot = 0;
        _enemyRethinkSlot = 4;
        _enemyRethinkInterval = 16; // enemy supervision period
        SelectMember(Battle.Leader);
        PendingOrderMember = Battle.ActiveMember;
        MoveMode = 0;
        _view.MapChanged();
        _view.SetUpScreenPlaces();
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
        _view.SetUpTime(2);
        NextTickAt = (ushort)(Clock + 16u / 2);
        _view.SetUpTime(3);
        ActivationsAt = (ushort)(Clock + 120);
        _view.SetUpTime(4);
        SaveRulesMessage(prepared);
    }

    /// <summary>
    /// Whether the floor being played is the keep: in the keep the save
    /// rules text is not given and the map has no save icon.
    /// </summary>
    public bool IsKeep => string.Equals(
        Field.Terrain.SetName(TileKind.Floor), "keep", StringComparison.OrdinalIgnoreCase);

    void SaveRulesMessage(bool shown)
    {
        if (!shown || !Battle.Persistent || IsKeep) return;
        _view.Message(SaveRulesText, 150);
    }

    void OfferSave() =>
        Menus.SaveGame = (byte)(!Battle.Persistent || IsKeep || Battle.RealCombat ? 2 : 1);

    void RepeatActivation(int combatFlags)
    {
        if ((combatFlags & 0x80) != 0x80) return;
        var groups = Activations[Battle.FloorShown];
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].X < 0) { groups.Add(groups[i].Clone()); groups[i].X = (short)-groups[i].X; break; }
    }

    void ClearTimers()
    {
        Battle.Clock = 0;
        Battle.TimedExitTime = 0;
        ActivationsAt = DelayedStartAt = AlarmAt = CombatBoxRetryAt = 0;
        _partyRethinkAt = _enemyRethinkAt = 0;
        foreach (var c in Battle.Combatants)
        {
            c.NextStepAt = c.NextFrameAt = c.EngageAt = c.RepathAt = c.GiveUpUntil = 0;
            c.ReloadStartAt = c.AimStartAt = c.AimEndAt = c.DamageNumberUntil = c.RecoverAt = c.FlashUntil = 0;
            c.StepDelay = c.FrameDelay = 8; // timer rate 1
            c.Modifiers.AttributesUntil = c.Modifiers.SkillsUntil = c.Modifiers.HeldUntil = 65000;
        }
    }

    /// <summary>
    /// One iteration of the clock timer's routine: the clock rebasing, the
    /// combat boxes follow-up print, the party recovering its wind, ending the
    /// battle, and the monsters are taken their turn; returns when the battle
    /// is over.  Repeatedly returning false is the caller's frame loop.
    /// </summary>
    public bool Iterate() => IterateHead() || IterateRest();

    /// <summary>
    /// The first part of one tick routine iteration: battle end, combat
    /// boxes retry, the alarm, the movement choice retracted, the clock
    /// rebasing, the out of combat endurance recovery.
    /// Returns when the iteration should not continue.
    /// </summary>
    public bool IterateHead()
    {
        OfferSave();
        // The end check comes first; once the battle is over, nothing else in the iteration runs.
        if (BattleEnd.IsOver(Battle, this)) { AfterBattle(); return true; }
        if (Battle.RealCombat && CombatBoxRetryAt < Clock)
        {
            RetryCombatBoxes();
            // Combat boxes are retried every 300 clock units while real combat lasts.
            CombatBoxRetryAt = (ushort)(Clock + 300);
        }
        if (Battle.Alarm == 1 && !Battle.RealCombat && AlarmAt < Clock)
        {
            Battle.Alarm = EaterWater; Battle.RealCombat = true; Menus.Set(OrdersItem.Surrender, 1);
            CombatBoxRetryAt = (ushort)(Clock + 300);
            for (int i = 0; i < 13; i++) JoinFight(i);
        }
        // Real combat cancels group movement and clears every member's target and action.
        if (Battle.RealCombat && MoveMode != 0)
        {
            MoveMode = 0; _view.Message(TravelIndividuallyText, 60);
            for (int i = 0; i < 5; i++) { var c = Battle[i]; c.Target = -1; c.Moving = false; c.Action = CombatAction.None; c.Exchange = Exchange.None; }
        }
        // Rebasing well below the 16-bit limit leaves room for timers set up to 15535 ahead.
        if (Clock > 50000) Rebase();
        if (!Battle.RealCombat) RecoverEndurance();
        return false;
    }

    /// <summary>
    /// The second part: the carried frame reset, the clock-timed activations,
    /// the delayed start, and the monsters and the party are taken their turn.
    /// </summary>
    public bool IterateRest()
    {
        // Frames are reset only in an iteration where no direction key was pressed; the flag
        // covers one iteration and is cleared at its end.
        if (!KeyMoved)
            foreach (var c in Battle.Combatants)
                if (c.IsAble && c.Frame != 0 && !c.Moving && c.Pose == Pose.Walking)
                    c.Frame = 0;
        ClockPhase?.Invoke(-7);
        if (ActivationsAt < Clock)
        {
            if (CheckActivations()) _view.Sound(14);
            EnemyTurn();
        }
        ClockPhase?.Invoke(-3);
        // While activations are off, the initial enemies wait for the delayed start time.
        if (!ActivationsEnabled && DelayedStartAt < Clock) PlaceInitialEnemies();
        Tick();
        // The damage number shows for as long as its timer runs.
        foreach (var c in Battle.Combatants)
            if (c.DamageNumber != 0 && c.DamageNumberUntil < Clock) c.DamageNumber = 0;
        KeyMoved = false;
        return false;
    }

    void Rebase()
    {
        // Adding 16536 to a 16-bit time wraps round and takes 49000 off it, so a clock of 50001
        // becomes 1001. Every timer still ahead of 49000 is shifted by the same amount, which keeps
        // the gaps between the clock and its timers as they were; earlier times have already
        // passed and become 0.
        static ushort R(ushort t) => t < 49000 ? (ushort)0 : (ushort)(t + 16536);
        Battle.Clock = R(Battle.Clock);
        NextTickAt = R(NextTickAt);
        _partyRethinkAt = R(_partyRethinkAt); _enemyRethinkAt = R(_enemyRethinkAt);
        ActivationsAt = R(ActivationsAt);
        DelayedStartAt = R(DelayedStartAt); Battle.TimedExitTime = R(Battle.TimedExitTime); Battle.EndTime = R(Battle.EndTime); CombatBoxRetryAt = R(CombatBoxRetryAt); AlarmAt = R(AlarmAt);
        foreach (var c in Battle.Combatants)
            { c.NextStepAt = R(c.NextStepAt); c.NextFrameAt = R(c.NextFrameAt); c.EngageAt = R(c.EngageAt); c.RepathAt = R(c.RepathAt); c.GiveUpUntil = R(c.GiveUpUntil); c.ReloadStartAt = R(c.ReloadStartAt); c.AimStartAt = R(c.AimStartAt); c.AimEndAt = R(c.AimEndAt); c.DamageNumberUntil = R(c.DamageNumberUntil); c.RecoverAt = R(c.RecoverAt); c.FlashUntil = R(c.FlashUntil);
              // A value of 65000 means "no expiry", as set in ClearTimers, so it is left alone;
              // shifting it would make it a small time that runs out at once.
              if (c.Modifiers.AttributesUntil != 65000) c.Modifiers.AttributesUntil = R(c.Modifiers.AttributesUntil);
              if (c.Modifiers.SkillsUntil != 65000) c.Modifiers.SkillsUntil = R(c.Modifiers.SkillsUntil);
              if (c.Modifiers.HeldUntil != 65000) c.Modifiers.HeldUntil = R(c.Modifiers.HeldUntil); }
        Effects.Rebase(R);
    }

    /// <summary>The clock timer's phase callback.</summary>
    public static Action<int>? ClockPhase { get; set; }

    /// <summary>
    /// Advance one movement tick.  Returns false when the clock has not
    /// reached the next tick yet (frame loop).
    /// </summary>
    public bool Tick()
    {
        // Waits while the clock is short of the next tick, and always while stopped. When paused,
        // it stops waiting once 8 timer callbacks have been counted.
        while (_stopped || (Clock < NextTickAt && (!Paused || TimerCallbacks < 8)))
        {
            ushort t = Clock;
            ClockPhase?.Invoke(-6);
            // If the phase callback did not move the clock, control goes back to the caller's
            // frame loop instead of spinning.
            if (_stopped || Clock == t) return false;
        }
        TimerCallbacks = 0;
        Ticks++;
        GroupMoveAllowed = !Battle.RealCombat; // battle's check: every active member on the same floor
        {
            // The first able member is the anchor. With no able member, group movement depends
            // only on real combat being off.
            int anchor = Array.FindIndex(Battle.Combatants, 0, 5, c => c.IsAble);
            if (anchor >= 0)
                for (int i = anchor + 1; i < 5; i++)
                    if (Battle[i].IsAble && Battle[i].Floor != Battle[anchor].Floor) { GroupMoveAllowed = false; break; }
        }
        GroupEntries();
        _arrivedShown.Clear();
        if (Running)
        {
            AiTick();
            PartyLocations();
            MeleeExchanges();
            RotateSpeedMasks();
            CombatActions();
        }
        ClockPhase?.Invoke(-4);
        NextTickAt = (ushort)(Clock + 16u / 2);
        // After a battle end stops the map, none of the drawing below runs, though the tick still
        // counts.
        if (_stopped) return true; // battle end closed the map
        if (FollowsActive && _view.KeepInView(Battle.ActiveMember))
        {
            ClockPhase?.Invoke(-5);
            NextTickAt = (ushort)(Clock + 16u / 2);
        }
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
        _tickToDraw = true;
        return true;
    }

    /// <summary>
    /// Walking speeds: the per-direction speed bytes are rotated right once
    /// each tick.
    /// </summary>
    void RotateSpeedMasks()
    {
        for (int i = 0; i < 8; i++) _speedMasks[i] = (byte)((_speedMasks[i] >> 1) | (_speedMasks[i] << 7));
    }

    void RecoverEndurance()
    {
        for (int i = 0; i < 5; i++)
        {
            var c = Battle[i];
            if (c.Status is not (CharacterStatus.Able or CharacterStatus.Unconscious)) continue;
            // This hook runs for every able member on every iteration, before the timer check.
            RegainRead?.Invoke(i);
            if (c.RecoverAt >= Clock) continue;
            int max = c.MaximumEndurance, cur = c.Endurance;
            // No recovery at three quarters of maximum or above. For maximum 40 the threshold is
            // 10 + 20 = 30, and a member at 30 or more only has the timer pushed 2700 on.
            if ((max >> 2) + (max >> 1) <= cur) { c.RecoverAt = (ushort)(Clock + 2700); continue; }
            c.Endurance = (sbyte)(cur + 1);
            // Lower endurance recovers faster. With maximum 40: below 5 waits 300, below 10 waits
            // 900, below 20 waits 1800, and otherwise waits 2700, one point each time.
            c.RecoverAt = (ushort)(Clock + ((max >> 3) > cur ? 300u : (max >> 2) > cur ? 900u : (max >> 1) > cur ? 1800u : 2700u));
            _view.RowChanged(i);
        }
    }

    public static Action<int>? RegainRead { get; set; }

        void AfterBattle()
    {
        // The level is saved or restored before the enemy slots are freed.
        SaveLevelOrLoseUnsaved();
        Effects.EndPartyModifiers(false);
        if (Battle.Result != BattleResult.FellIntoPit)
            BattleEnd.ImproveSkills(Battle, (m, skill, from, to) =>
                _view.MemberMessage(m, $"{MemberRules.SkillNames[skill]} changed from {from} to {to}", to > from ? 15 : 12));
        FreeEnemySlots();
    }

        /// <summary>How many times the visible floor changed.</summary>
    public int LevelSwitches { get; private set; }

    /// <summary>Whether the party changed the floor's levels this battle.</summary>
    public bool LevelChanged { get; set; }

    /// <summary>Save the visible level when the battle changed it, else restore its byte changes.</summary>
    void SaveLevelOrLoseUnsaved()
    {
        if (LevelChanged) { SaveLevelFiles(); return; }
        // The level as it was when shown is a byte copy of its source file;
        // restoring that copies it back wholesale
        int index = Enumerable.Range(0, _levels.Count).FirstOrDefault(i => ReferenceEquals(_levels[i], Map.Level), -1);
        var file = Store.FloorFiles;
        // The whole image is copied back only when the kept file has the same length as the image.
        // Otherwise the recorded byte changes are undone one by one.
        if (file != null && index >= 0 && index < file.Length && file[index].Length == Level.Image.Length)
            file[index].CopyTo(Level.Image, 0);
        else
            for (int i = _unsavedLevelBytes.Count - 1; i >= 0; i--)
                Level.SetByte(_unsavedLevelBytes[i].Offset, _unsavedLevelBytes[i].Value);
        _unsavedLevelBytes.Clear();
        LevelChanged = false;
    }

    /// <summary>The enemy groups to activate, per level.</summary>
    public List<EnemyGroup>?[] Activations { get; } = new List<EnemyGroup>?[16];
    void KeepLevelFiles()
    {
        // Only the first start keeps the files; later starts reuse the ones already stored.
        if (Store.FloorFiles != null) return;
        // Clones, so later edits to a level's image do not change its kept file.
        Store.FloorFiles = _levels.Select(level => (byte[])level.Image.Clone()).ToArray();
        Store.ActivationFiles = Enumerable.Range(0, _levels.Count).Select(ActivationFile).ToArray();
    }

    /// <summary>
    /// Write back the level file of the level being played, and its
    /// activation file.
    /// </summary>
    void SaveLevelFiles()
    {
        for (int i = 0; Store.FloorFiles != null && i < _levels.Count && i < Store.FloorFiles.Length; i++)
            if (ReferenceEquals(_levels[i], Map.Level))
            {
                Store.FloorFiles[i] = (byte[])Map.Level.Image.Clone();
                Store.ActivationFiles![i] = ActivationFile(i);
            }
    }

    byte[] ActivationFile(int level)
    {
        // A level at or above FlagsHighByte writes an empty record.
        var groups = level < FlagsHighByte ? Activations[level] : new();
        // One count byte, then 30 bytes per group; 3 groups give 91 bytes. The count is held in a
        // single byte.
        var bytes = new byte[1 + groups.Count * 30];
        bytes[0] = (byte)groups.Count;
        for (int i = 0; i < groups.Count; i++)
            groups[i].ToRecord().CopyTo(bytes, 1 + 30 * i);
        return bytes;
    }

    /// <summary>
    /// Shows another level of the floor: the moving ground of the floor is
    /// rebuilt and the screen along with every open display redrawn (the
    /// party and potions are put on by the consumers of the change).
    /// </summary>
    public void SwitchLevel(int floor)
    {
        // An out-of-range floor is ignored and LevelSwitches is not counted.
        if (floor < 0 || floor >= _levels.Count) return;
        LevelSwitches++;
        // This must run before Map.Level is replaced, because it saves or restores whatever level
        // is shown at that moment.
        SaveLevelOrLoseUnsaved();
        Battle.FloorShown = floor; Map.Level = _levels[floor]; Battle.ExitCards = Map.Level.ExitCards;
        LevelShown();
        if (Field.Terrain[180 - 171 + 171] != 0) VaryFurniture();
        _view.MapChanged();
    }
}
