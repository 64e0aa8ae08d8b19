/*
 * Moves soldiers in a tactical battle. In real combat, Schedule picks a few fighters in rotation
 * on each call. Rethink then either walks each one toward its melee target or, once that target is
 * down, measures routes with PathCosts and chooses a new one. Party movement comes from keys and
 * menu orders that switch between individual (MoveMode 0), group (1) and single-file (2) travel; a
 * group move plans a rank at the destination with PlanGroupMove and Formation, then paths each
 * member to its spot. SetPose and its helpers load walking, fighting, hit and dying animations,
 * with enemies sharing slot kinds 5 and 6 and their pose slots two and four higher. Indices 0 to 4
 * are party members and 5 to 12 enemies, and Floor -99 marks a member who has left the field.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// One tactical battle: the map, units and the rules in between.
/// </summary>
public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>
    /// Picks which fighters reconsider their target on this call. Party and enemies each have a due
    /// time checked against Clock; when one has passed, its slot is added and the due time moves
    /// on, by 5 for the party and by _enemyRethinkInterval for enemies. Each due time advances only
    /// once per call, so a Clock far ahead is caught up over several calls.
    /// </summary>
    void Schedule()
    {
        if (!Battle.RealCombat)
        {
            return;
        }
        ClockPhase?.Invoke(-1);
        var thinkers = new List<int>(4);
        if (_partyRethinkAt < Clock)
        {
            thinkers.Add(_partyRethinkSlot);
            _partyRethinkAt += 5;
            // Party slots cycle 0, 1, 2, 3, 4 and back to 0.
            _partyRethinkSlot = (_partyRethinkSlot + 1) % 5;
        }
        if (_enemyRethinkAt < Clock)
        {
            thinkers.Add(_enemyRethinkSlot);
            // The enemy slot is paired with the one five above: 5 with 10, 6 with 11, 7 with 12.
            // For 8 and 9 the partner would be 13 or 14, past the last enemy, so -1 is added and
            // skipped in the loop below.
            thinkers.Add(_enemyRethinkSlot + 5 < 13 ? _enemyRethinkSlot + 5 : -1); // no partner for a four-wide block
            // Steps the enemy slot through 5 to 9: (5-4)%5+5 is 6, and (9-4)%5+5 wraps back to 5.
            _enemyRethinkSlot = (_enemyRethinkSlot - 4) % 5 + 5;
            _enemyRethinkAt += (byte)_enemyRethinkInterval;
        }
        foreach (var who in thinkers)
        {
            if (who == -1)
            {
                continue;
            }
            var actor = Battle[who];
            // Only able fighters with a target, on the party's floor and in a melee action are
            // reconsidered; the rest keep what they are doing.
            if (actor.IsAble && actor.Target != -1 && actor.Floor == Battle.PartyFloor && (actor.Action & CombatAction.Melee) != 0)
            {
                Rethink(who, actor.Target);
            }
        }
    }

    /// <summary>Chase the current target, or pick a new one once it has gone down.</summary>
    void Rethink(int i, int t)
    {
        if (Battle.DragonFight != 0 && i == 5) return; // the dragon keeps its own target
        var me = Battle[i];
        var them = Battle[t];

        // A walk is started only toward a target on i's floor that i cannot yet reach, with
        // neither side caught in a push. Starting it does not end the method, so the retargeting
        // check below still runs.
        if (them.IsAble && !Battle.Reaches[i, t]
            && them.Exchange != Exchange.PushedBack
            && them.Floor == me.Floor
            && me.Exchange is not Exchange.PushedBack and not Exchange.PusherFollowing and not Exchange.AfterPush)
        {
            // Out of reach on our floor and not caught up in a push: walk toward the target.
            me.Destination = them.Position;
            if (FindPath(i))
            {
                GivePath(i);
                me.Moving = true;
                me.PathIndex = 0;
                me.ClearOrders();
                me.QueueOrder(Stance(i, t, force: false));
                me.Action = CombatAction.Walk;
                ClockAfterPathSearch();
                // The ushort cast wraps if Clock+30 passes 65535.
                me.RepathAt = (ushort)(Clock + 30);
            }
        }

        // Only a target that has gone down is given up for another.
        if (them.Status != CharacterStatus.Unconscious && (them.Flags & TacticalFlags.CorpseDone) == 0)
        {
            return;
        }

        // Gives the index range of the other side: 5 to 12 for a party member, 0 to 4 for an
        // enemy, with hi exclusive.
        var (lo, hi) = Opponents(i);
        PathCosts(i, lo, hi);
        // IndexOfMinimumCost scans all 13 entries of row i, not just the opponent range. PathCosts
        // has just set every entry to FarAway except reachable opponents, so the minimum lands on
        // an opponent whenever one is reachable.
        int fallback = IndexOfMinimumCost(i);

        // Nobody we are asked to fight can be reached at all: stand down and let the enemies come to us.
        if (Battle.Reaches.Cost(i * 5 + fallback) == FarAway)
        {
            // Party members drop their target and return to the walking pose; enemies only change
            // State and keep their Target.
            if (i < 5)
            {
                me.Target = -1;
                me.Action = CombatAction.None;
                me.Moving = false;
                SetPose(i, Pose.Walking);
            }
            else
            {
                // Nothing left within reach: enemies simply stop here.
                me.State = ActionState.Idle;
            }
            return;
        }

        // An opponent already meleeing this fighter takes priority: it becomes the new target and
        // the fighter is set Ready in a stance toward it, without consulting preferences.
        for (int j = lo; j < hi; j++)
        {
            var o = Battle[j];
            if (o.IsAble && o.Target == i && (o.Action & CombatAction.Melee) != 0)
            {
                me.Target = (sbyte)j;
                me.State = ActionState.Ready;
                me.Action = Stance(i, j, force: false);
                return;
            }
        }

        // _preference is indexed by combatant; 255 puts an entry out of the running in the loop
        // below.
        UpdatePreferences();

        // Nobody is going for us.
        if (_preference[IndexOfMinimum(_preference)] <= 32)
        {
            // Example: a preference of 20 with a route cost of 50 becomes 30. Entries already at
            // 255 and unreachable routes are left as they are.
            for (int j = 0; j < 13; j++)
            {
                int route = Battle.Reaches.Cost(i * 5 + j);
                // Weight the route by how wanted it is already, keeping the two comparable. 1180
                if (_preference[j] != 255 && route != FarAway) _preference[j] += (byte)(route / 5);
            }

            // Takes the lowest-scored combatant and looks for an opponent that targets it and has
            // a route cost under 9999; if several match, the last in the range wins. With no match
            // the candidate is set to 255 and the next lowest is tried, until every entry is 255.
            while (true)
            {
                int candidate = IndexOfMinimum(_preference);
                if (_preference[candidate] == 255) break;

                int pursued = -1;
                for (int j = lo; j < hi; j++)
                    if (Battle[j].Target == candidate && Battle.Reaches.Cost(i * 5 + j) < 9999)
                        pursued = j;

                if (pursued != -1)
                {
                    SetTarget(i, pursued);
                    return;
                }
                _preference[candidate] = 255;
            }
        }

        // Reached when no preference is at or below 32, or no candidate led anywhere: the nearest
        // reachable opponent is taken.
        SetTarget(i, fallback);
    }

    /// <summary>Measure the route to every able opponent and remember the shortest. 1156-1228</summary>
    void PathCosts(int i, int lo, int hi)
    {
        int best = FarAway;
        var me = Battle[i];
        if (me.IsAble)
        {
            for (int j = 0; j < 13; j++) Battle.Reaches.SetCost(i * 5 + j, FarAway);
            var slot = Slots[AnimationSet(i)];

            for (int t = lo; t < hi; t++)
            {
                if (!Battle[t].IsAble) continue;

                if (i >= 5)
                {
                    // An enemy will not queue up on someone three of its fellows already go for. 1169-1185
                    int already = 0;
                    // Counts every enemy from 5 to 12 that targets t while meleeing or walking, i
                    // included if it already targets t. At three or more, t gets no cost on this
                    // pass.
                    for (int k = 5; k < 13; k++)
                    {
                        var o = Battle[k];
                        if (o.Target == t && o.IsAble && ((o.Action & CombatAction.Melee) != 0 || o.Action == CombatAction.Walk)) already++;
                    }
                    if (already >= 3) continue;
                }

                int reach = Paths.TrackLength(i, t, me.Position, Battle[t].Position, me.Facing, slot.StepX, slot.StepY);
                // Only a non-negative track length is stored; anything else leaves that opponent
                // at FarAway.
                if (reach >= 0)
                {
                    Battle.Reaches.SetCost(i * 5 + t, reach);
                    if (reach < best) best = Battle.Reaches.Cost(i * 5 + t);
                }
            }
        }
        // _best keeps, per fighter, the pair of its shortest route cost and its own index.
        _best[i] = (best, i);
    }

    /// <summary>
    /// Ties go to the later index because of &lt;=; if every cost is equal, for example all
    /// FarAway, the result is 12.
    /// </summary>
    int IndexOfMinimumCost(int i)
    {
        int at = 0;
        for (int j = 1; j < 13; j++)
            if (Battle.Reaches.Cost(i * 5 + j) <= Battle.Reaches.Cost(i * 5 + at)) at = j;
        return at;
    }

    /// <summary>
    /// Uses the same tie rule: the last of equal minimum values wins.
    /// </summary>
    static int IndexOfMinimum(byte[] values)
    {
        int at = 0;
        for (int j = 1; j < values.Length; j++) if (values[j] <= values[at]) at = j;
        return at;
    }

    static (int Lo, int Hi) Opponents(int i) => i < 5 ? (5, 13) : (0, 5);

    /// <summary>
    /// Approximates the straight-line length of (a, b) with shifts instead of a square root. It
    /// takes the long side plus a quarter of the short side, adds a correction when the short side
    /// exceeds half the long one, then subtracts 1/64. Only the low 16 bits of each argument are
    /// used, read as signed. Example: (100, 100) gives 100+25=125, plus (100*3)&gt;&gt;4=18 makes
    /// 143, minus 143&gt;&gt;6=2 makes 141; (100, 0) gives 100-1=99.
    /// </summary>
    public static int Distance(int a, int b)
    {
        int dx = (short)a, dy = (short)b;
        uint ax = (uint)Math.Abs(dx), ay = (uint)Math.Abs(dy);
        // Swaps so that ax holds the larger magnitude.
        if (ax < ay) (ax, ay) = (ay, ax);
        ushort value = (ushort)(ax + (ay >> 2));
        var arc = (ushort)(ay * 2);
        var diag = (ushort)(arc - ax);
        if (arc > ax) value += (ushort)((ushort)(diag * 3) >> 4);
        return (ushort)(value - (value >> 6));
    }

    /// <summary>Switch a soldier to another posture, loading its animation only when it actually changes. 8881-8896, 17084-17121</summary>
    public void SetPose(int i, Pose mode)
    {
        // A party slot (below 5) holds every pose in one slot. An enemy slot keeps walking at its
        // own index, fighting and hit two above and dying four above, so slot 5 uses 5, 7 and 9.
        // The file name is code + posture + weapon, and a file is loaded only when that name
        // differs from the one in the target slot.
        Combatant me = Battle[i];
        Pose was = me.Pose;

        var slot = me.AnimationSlot;
        var other = slot;

        string posture = mode switch
        {
            Pose.Fighting or Pose.Hit => "CB",
            Pose.Dying => "DY",
            Pose.Walking => "WK",
            _ => "",
        };
        other += mode switch
        {
            Pose.Fighting or Pose.Hit when slot >= 5 => 2,
            Pose.Dying when slot >= 5 => 4,
            _ => 0,
        };
        // A body already down has nothing in its hands to swing any more.
        string weapon = mode == Pose.Dying ? "" : SlotWeapons[slot];
        string want = SlotCodes[slot] + posture + weapon;
        if (was == mode && string.Equals(want, Slots[other].FileName, StringComparison.OrdinalIgnoreCase)) return;

        // Pose is stored before the switch, so even a pose that falls to default is recorded.
        me.Pose = mode;
        bool loaded = string.Equals(want, Slots[other].FileName, StringComparison.OrdinalIgnoreCase);
        switch (mode)
        {
            case Pose.Walking:
                if (!loaded) LoadAnimation(i, other, SlotCodes[slot], posture, weapon);
                me.FollowSteps = -1;
                // Walking adds no slot offset, so reading FrameCount from slot is the same as from
                // other.
                me.SequenceLength = Slots[slot].FrameCount;
                // Walking uses frames 0 to 9 in order and returns early, leaving Frame at 0 rather
                // than the -1 the other poses get below.
                for (int f = 0; f <= 9; f++) me.Sequence[f] = f;
                if (!_keepFrame) me.Frame = 0;
                return;

            case Pose.Fighting:
                if (!loaded) LoadAnimation(i, other, SlotCodes[slot], posture, weapon);
                me.SequenceLength = Slots[other].AttackLength;
                // The fight sequence is copied from the loaded slot's own list, cut to
                // AttackLength and to the array size.
                for (int f = 0; f < me.SequenceLength && f < me.Sequence.Length; f++) me.Sequence[f] = Slots[other].Sequences[f];
                break;

            case Pose.Hit:
                if (!loaded) LoadAnimation(i, other, SlotCodes[slot], posture, weapon);
                me.SequenceLength = 2;
                // Writes three entries, 0 to 2, while the length is set to 2.
                for (int f = 0; f <= 2; f++) me.Sequence[f] = f;
                break;

            case Pose.Dying:
                if (!loaded) LoadAnimation(i, other, SlotCodes[slot], posture, "");
                // A party slot keeps whatever SequenceLength it had, which LoadAnimation sets to
                // the frame count when it loads a file. An enemy slot always takes the dying
                // slot's frame count.
                if (slot >= 5) me.SequenceLength = Slots[other].FrameCount;
                for (int f = 0; f <= me.SequenceLength && f < me.Sequence.Length; f++) me.Sequence[f] = f;
                break;

            default:
                return;
        }
        // Unless _keepFrame is set, the sequence starts over at -1; ShownFrame clamps -1 to the
        // first entry.
        if (!_keepFrame) me.Frame = -1;
    }
    void LoadAnimation(int i, int slot, string code, string posture, string weapon)
    {
        // Animation codes M73 and M90 mark the dragon fight.
        if (code.Length >= 3)
        {
            // A first letter above '_' is moved down by 32, so a lower-case 'm' matches as 'M'.
            // Codes that match neither pair leave DragonFight unchanged.
            char a = code[0] > '_' ? (char)(code[0] - 32) : code[0];
            if (a == 'M' && code[1] == '7' && code[2] == '3') Battle.DragonFight = 73;
            else if (a == 'M' && code[1] == '9' && code[2] == '0') Battle.DragonFight = 90;
        }

        // A name may not have the animation we asked for; then there is nothing to draw and the old frames stay.
        if (_library.Find(code, posture, weapon) is { } info)
        {
            Slots[slot].Load(info);
            // SequenceLength follows the new file. SetPose then overrides it for every pose except
            // dying on a party slot.
            Battle[i].SequenceLength = Slots[slot].FrameCount;
        }
    }
    void ReadyWeapon(int i, int weapon, int missileFlag)
    {
        // Attacks.ReadyWeapon reports the chosen weapon code through the callback, which stores it
        // for this combatant's animation slot, so the next SetPose builds its file name with that
        // weapon.
        Attacks.ReadyWeapon(Battle, i, weapon, missileFlag, code => SlotWeapons[Battle[i].AnimationSlot] = code);
    }

    /// <summary>The frame the soldier is currently showing. 7889</summary>
    public int ShownFrame(int i)
    {
        var me = Battle[i];
        // Frame may be -1 after SetPose, or past the end of the array; clamping maps these to the
        // first and last entries.
        int f = Math.Clamp(me.Frame, 0, me.Sequence.Length - 1);
        return me.Sequence[f];
    }

    /// <summary>
    /// Returns the name parts SetPose builds, but always against the combatant's own AnimationSlot.
    /// Any pose other than fighting, hit or dying reports the walking file.
    /// </summary>
    public (string Code, string Posture, string Weapon) ShownFile(int i)
    {
        var me = Battle[i];
        int s = me.AnimationSlot;
        return me.Pose switch
        {
            Pose.Fighting or Pose.Hit => (SlotCodes[s], "CB", SlotWeapons[s]),
            Pose.Dying => (SlotCodes[s], "DY", ""),
            _ => (SlotCodes[s], "WK", SlotWeapons[s]),
        };
    }

    /// <summary>
    /// Frees an enemy animation kind once no other enemy with a nonzero status still uses it. Only
    /// kinds 5 and 6 are released, together with their fighting and dying slots two and four above.
    /// Their identity entry is cleared so MoveToFreeSlot can hand the kind out again.
    /// </summary>
    void ReleaseEnemySlot(int i, int kind)
    {
        for (int j = 5; j < 13; j++)
            if (j != i && Battle[j].Status != 0 && Battle[j].AnimationSlot == kind) return;

        if (kind is 5 or 6)
        {
            EnemySlotIdentity[kind - 5] = -1;
            foreach (var at in new[] { kind, kind + 2, kind + 4 }) Slots[at].Free();
        }
    }

    void FreeEnemySlots()
    {
        // Clears both kinds and frees every slot from 5 to the end, whoever still uses them.
        EnemySlotIdentity[0] = EnemySlotIdentity[1] = -1;
        for (int i = 5; i < Slots.Length; i++) Slots[i].Free();
    }

    /// <summary>
    /// Moves an enemy from one kind to the other when the other is unclaimed, and claims it with
    /// the enemy's Appearance. EnemySlotIdentity[0] belongs to slot 5 and [1] to slot 6. Returns
    /// the new slot, or 0 when no move was made.
    /// </summary>
    int MoveToFreeSlot(int i)
    {
        var me = Battle[i];
        int was = me.AnimationSlot;
        int slot = 0;

        // A second of a kind goes to the twin slot rather than colliding with the first.
        if (was == 5 && EnemySlotIdentity[1] == -1) { slot = 6; EnemySlotIdentity[1] = me.Appearance; }
        else if (was == 6 && EnemySlotIdentity[0] == -1) { slot = 5; EnemySlotIdentity[0] = me.Appearance; }

        if (slot == 0) return 0;

        SlotCodes[slot] = SlotCodes[was];
        SlotWeapons[slot] = SlotWeapons[was];
        me.AnimationSlot = slot;
        // Other able enemies still on the old slot are only given PreferredSlot; their
        // AnimationSlot does not change here.
        for (int e = 5; e < 13; e++) if (Battle[e].IsAble && Battle[e].AnimationSlot == was) Battle[e].PreferredSlot = slot;
        // When the new slot has no buffer yet, the weapon is readied first, so SlotWeapons holds
        // it before LoadEnemyAnimation builds the walking file name.
        if (!SlotLoaded(slot)) { ReadyWeapon(i, me.DefaultWeapon, 0); LoadEnemyAnimation(i); me.Frame = 0; }
        return slot;
    }

    bool SlotLoaded(int slot) => Slots[slot].HasBuffer;

    // 7746: before switching to enemy turn, re-load animations for script enemies and new enemies
    public void TakeUpEnemyAnimations()
    {
        // SetPose resets Frame and SequenceLength, so both are saved for every combatant first and
        // restored at the end. Animations reload without restarting each body's place in its
        // sequence. Indexing the snapshot up to 12 needs Combatants to hold at least 13 entries.
        var snapshot = Battle.Combatants.Select(c => (c.Frame, c.SequenceLength)).ToArray();

        Slots[5].HasBuffer = Slots[6].HasBuffer = false;
        // Slots 5 to 10 are all three pose slots of both enemy kinds.
        for (int i = 5; i <= 10; i++) Slots[i].ForgetFile();

        // Every body still carried about is drawn now, so every one must be loaded before any frame list is read against it.
        for (int e = 5; e < 13; e++)
        {
            var c = Battle[e];
            // Only enemies with a nonzero status are reloaded, each in the pose it already has.
            if (c.Status != 0) { Slots[c.AnimationSlot].HasBuffer = true; SetPose(e, c.Pose); }
        }
        for (int e = 0; e < 13; e++) { (Battle[e].Frame, Battle[e].SequenceLength) = snapshot[e]; }
    }

    /// <summary>
    /// Loading an enemy animation means setting the walking pose, which loads the walking file when
    /// its name is not already in the slot.
    /// </summary>
    void LoadEnemyAnimation(int who) => SetPose(who, Pose.Walking);

    public int ActiveMember => Battle.ActiveMember;

    /// <summary>Rebuild the marching order from the living members unless it already holds them all.</summary>
    public void RebuildMarchingOrder(bool message = false)
    {
        // The current order is kept when it is non-empty, every entry is an in-range able
        // combatant, and every able party member appears in it. Otherwise it becomes the able
        // members 0 to 4 in index order, and the byte copy is stored too. With message set but
        // nothing rebuilt, no message appears.
        var living = Enumerable.Range(0, 5).Where(i => Battle[i].IsAble).ToList();
        if (MarchingOrder.Count > 0 && MarchingOrder.All(m => m >= 0 && m < 13 && Battle[m].IsAble))
            if (living.All(MarchingOrder.Contains)) return;

        MarchingOrder.Clear();
        MarchingOrder.AddRange(living);
        StoreMarchingOrderBytes();

        // Only the explicit (re)build command announces itself.
        if (message) _view.FarMessage(MarchingOrderRebuiltText, 60);
    }

    public void ActivateMember(int i)
    {
        // Makes i both the active member and the leader. Indices outside 0 to 4 are ignored, and
        // so are members that are empty, dead, away or off the field (Floor -99).
        if (i is < 0 or >= 5) return;
        var member = Battle[i];
        if (member.Status is CharacterStatus.Empty or CharacterStatus.Dead or CharacterStatus.Away || member.Floor == -99) return;

        FollowsActive = true;
        Battle.ActiveMember = Battle.Leader = i;
        if (member.Floor != Battle.FloorShown) SwitchLevel(member.Floor);
        _view.RowChanged(-1);
        ResetOrderMenu();
    }

    public void SelectMember(int i)
    {
        // Unlike ActivateMember, this changes only ActiveMember and leaves Leader as it was. It
        // first leaves any order mode, records whether the member was following, and recentres the
        // view only when the floor changes.
        if (i is < 0 or >= 5) return;
        var member = Battle[i];
        if (member.Status is CharacterStatus.Empty or CharacterStatus.Dead or CharacterStatus.Away || member.Floor == -99) return;

        if (Selected != -1) LeaveOrderMode();
        FollowsActive = true;
        Battle.ActiveMember = i;
        _fleeBefore = (member.Flags & TacticalFlags.Following) != 0;
        if (member.Floor != Battle.FloorShown) { SwitchLevel(member.Floor); _view.Recentre(i); }
        ResetOrderMenu();
        PendingOrderMember = i;
    }

    public void StepKey(int direction)
    {
        // Keys are refused, with a message, while the party is on a floor other than the one
        // shown. They are also ignored for a member off the shown floor and in group travel.
        // direction & 7 maps any value onto the eight KeySteps entries.
        if (Battle.PartyFloor != Battle.FloorShown) { _view.Message(UseStairsText, 150); return; }
        int who = Battle.ActiveMember;
        if (who is < 0 or >= 5 || Battle[who].Floor != Battle.FloorShown || MoveMode == 1) return;
        KeyMoved = true;
        var me = Battle[who];
        me.Action = CombatAction.Walk;
        me.QueuedStep = KeySteps[direction & 7];
    }

    public void ToggleGroup()
    {
        // Toggles between individual (0) and group (1) travel; from single file (2) it goes to
        // group. Entering group stops every party member and clears their orders and targets.
        // Leaving stops them without clearing orders, and sets the Group menu item to 2 when
        // GroupMoveAllowed is false.
        MoveMode = MoveMode == 1 ? 0 : 1;
        if (MoveMode == 1)
        {
            CursorKeysOn = true;
            RebuildMarchingOrder(message: true);
            for (int i = 0; i < 5; i++) { var m = Battle[i]; m.Moving = false; m.Target = -1; m.ClearOrders(); m.Action = CombatAction.None; }
        }
        else
        {
            CursorKeysOn = false;
            if (!GroupMoveAllowed) Menus.Set(OrdersItem.Group, 2);
            StopMembers();
        }
        _view.Message(MoveMode == 1 ? TravelAsGroupText : TravelIndividuallyText, 60);
        AfterMoveModeChange();
    }

    public void ToggleSingleFile()
    {
        CursorKeysOn = false;
        // Follows the same pattern for single file (2): entering rebuilds the order and starts the
        // file, leaving stops the members. Cursor keys are turned off either way.
        MoveMode = MoveMode == 2 ? 0 : 2;
        if (MoveMode == 2) { RebuildMarchingOrder(message: true); SingleFile(); }
        else
        {
            if (!GroupMoveAllowed) Menus.Set(OrdersItem.SingleFile, 2);
            StopMembers();
        }
        _view.Message(MoveMode == 2 ? SingleFileText : TravelIndividuallyText, 60);
        AfterMoveModeChange();
    }

    void AfterMoveModeChange()
    {
        ResetOrderMenu();
        if (Paused) Menus.Set(OrdersItem.Resume, 1);
    }

    void StopMembers()
    {
        for (int i = 0; i < 5; i++)
        {
            var m = Battle[i];
            m.Moving = false; m.Target = -1; m.Action = CombatAction.None;
        }
    }

    void SingleFile()
    {
        // Falls back to the stored byte copy when the list is empty; the sbyte cast turns 255 into
        // -1, which the range check rejects.
        int leader = MarchingOrder.Count > 0 ? MarchingOrder[0] : (sbyte)MarchingOrderBytes[0];
        if (leader is < 0 or >= 13) return;

        ActivateMember(leader);
        var lead = Battle[leader];
        // 255 is the value PlanGroupMove treats as the end of a path, so the leader is left with
        // an empty path.
        lead.Path[0] = 255;
        lead.PathIndex = 0;
        lead.Target = -1;
        lead.ClearOrders();
        lead.Action = CombatAction.None;
        for (int i = 1; i < MarchingOrder.Count; i++)
        {
            var f = Battle[MarchingOrder[i]];
            f.ClearOrders(); f.Action = CombatAction.None;
            // Each later member targets, and paths to, the current position of the member ahead of
            // it in the order.
            f.Target = (sbyte)MarchingOrder[i - 1];
            f.Destination = Battle[MarchingOrder[i - 1]].Position;
            if (FindPath(f.Index))
            {
                GivePath(f.Index);
                f.PathIndex = 0;
                // Followers wait Scaled(60) on top of the usual 30 before repathing.
                f.RepathAt = (ushort)(Scaled(60) + Clock + 30);
                f.Moving = true;
                f.Action = CombatAction.Walk;
            }
        }
    }

    public void Halt(int member)
    {
        if (!Menus.On(OrdersItem.Halt)) return;
        // In individual travel the halt becomes a place order. In group or single file, every able
        // member is stopped on the spot, set to the walking pose and made idle.
        if (MoveMode == 0) { ChoosePlace(PlaceAction.Halt); return; }
        for (int i = 0; i < 5; i++)
        {
            var m = Battle[i];
            if (!m.IsAble) continue;
            m.Action = CombatAction.None;
            m.Moving = false;
            _view.RowChanged(i);
            SetPose(i, Pose.Walking);
            m.State = ActionState.Idle;
        }
    }

    public void ExitKey()
    {
        if (!Menus.On(OrdersItem.Exit)) return;
        // While paused, only a selected member can be sent off, through a place order. In
        // individual travel the leader leaves; in group or single file every able member leaves,
        // but only outside real combat.
        if (Paused) { if (Selected != -1) ChoosePlace(PlaceAction.Leave); return; }
        if (MoveMode == 0) LeaveField(Battle.Leader);
        else if (!Battle.RealCombat)
        {
            for (int i = 0; i < 5; i++) if (Battle[i].IsAble) LeaveField(i);
            _view.RowChanged(-1);
        }
    }

    void LeaveField(int i)
    {
        var m = Battle[i];
        // -99 is the off-field mark that ActivateMember and SelectMember reject.
        m.Floor = -99;
        m.Flags = (m.Flags & ~TacticalFlags.Following) | TacticalFlags.LeftField;
        ForgetTarget(i);
        CancelAction(i);
        _redraw = true;
        _view.RowChanged(i);
    }

    public void OrderPlace(int i, PlaceAction action)
    {
        // Enters order mode for i only if it is not already selected, but always leaves it
        // afterwards.
        if (Selected != i) EnterOrderMode(i);
        ChoosePlace(action);
        LeaveOrderMode();
    }

    public bool OrderThrow(int i, int potion, int quality, int target, MapPoint spot)
    {
        if (Selected != i) EnterOrderMode(i);
        ChooseThrow(potion, quality);
        bool accepted = OrderClick(-1, target, spot);
        LeaveOrderMode();
        // Returns the negation of OrderClick's result: true when the click was not accepted.
        return !accepted;
    }

    /// <summary>Walk the whole group to a clicked spot, each member to its own place in the file. 13051-13143</summary>
    public bool GroupMove(MapPoint to)
    {
        // Undoes the Moving flags set below, shows the group cursor and plays sound 18.
        void Refuse()
        {
            for (int i = 0; i < 5; i++) if (Battle[i].IsAble) Battle[i].Moving = false;
            Shown(free: false);
            _view.Sound(18);
        }
        // CursorTarget -2 with the free cursor marks success; -3 with the group cursor marks
        // refusal.
        void Shown(bool free) { CursorTarget = free ? -2 : -3; Cursor = free ? OrderCursor.Free : OrderCursor.Group; }

        if (MarchingOrder.Count == 0) return false;
        _groupCursorUntil = (ushort)(Clock + 60);

        int lead = MarchingOrder[0];
        // Moving is set on every able member before planning, and each failure path clears it
        // again.
        for (int i = 0; i < 5; i++) if (Battle[i].IsAble) Battle[i].Moving = true;

        if (!PlanGroupMove(lead, to))
        {
            Refuse();
            return false;
        }

        // In individual or single-file travel only the leader walks to the clicked spot.
        // PlanGroupMove has set its Destination back to its own position, so it is set again here.
        if (MoveMode != 1)
        {
            var me = Battle[lead];
            me.Destination = to;
            if (FindPath(lead))
            {
                GivePath(lead);
                Shown(free: true);
                me.Action = CombatAction.Walk; me.Target = -1; me.PathIndex = 0;
                return true;
            }
            Shown(free: false);
            _view.Sound(18);
            me.Moving = false;
            return false;
        }

        // In group travel each member paths to the formation spot PlanGroupMove left as its
        // Destination. The first member without a path stops the whole group, even if earlier
        // members already received paths.
        foreach (var m in MarchingOrder)
        {
            var f = Battle[m];
            if (!f.IsAble) continue;
            if (!FindPath(m)) { Shown(false); _view.Sound(18); for (int i = 0; i < 5; i++) if (Battle[i].IsAble) Battle[i].Moving = false; return false; }
            GivePath(m);
            Shown(true);
            f.Action = CombatAction.Walk; f.PathIndex = 0;
        }
        return true;
    }

    /// <summary>Check the lead's route and try to draw up the rank at the destination. Returns whether the rank could be drawn up.</summary>
    bool PlanGroupMove(int lead, MapPoint to)
    {
        // Formation moves members' Position to try out spots, so the five party positions are
        // saved first and restored at the end.
        var remember = Battle.Combatants.Take(5).Select(c => c.Position).ToArray();
        var me = Battle[lead];
        me.Destination = to;
        // If the lead has no path at all, nothing else is tried and no position has changed.
        if (!FindPath(lead)) return false;

        bool formed = true;
        if (MoveMode == 1)
        {
            int second;
            // The x difference is halved before Distance; under 49, the rank simply faces toward
            // the clicked spot.
            if (Distance((to.X - me.Position.X) / 2, (to.Y - me.Position.Y)) < 49)
                second = DirectionToward(me.Position, to, formation: true);
            else
            {
                // For a longer move, the lead's path is given and read from its end. Each byte's
                // upper four bits are a code, mapped to a facing through FacingOfDirection or,
                // past its end, PushFacing.
                GivePath(lead);
                var path = me.Path;
                int length = Paths.PathLength;
                // Negative positions reach back into the tail of the previous combatant's Path
                // (offset 250), and give 0 for combatant 0.
                int Byte(int at) => at < 0
                    ? (lead > 0 ? Battle[lead - 1].Path[250 + at] : (byte)0)
                    : path[at];
                int At(int k)
                {
                    int code = Byte(length - k) >> 4;
                    return code < FacingOfDirection.Length ? FacingOfDirection[code] : PushFacing[code - FacingOfDirection.Length];
                }
                // At reads length when it is called, so trimming a trailing 255 first makes At(1)
                // the last real step and At(2) the one before it.
                if (length > 0 && path[length - 1] == 255) length--;
                int direction = At(1);
                int turn = (At(2) - direction) & 7;
                // The rank turns by (turn*2+1)/3: turn 0 gives 0, 1 gives 1, 4 gives 3 and 7 gives
                // 5, all mod 8. Example: a last direction of 2 after a step in 3 gives turn 1 and
                // second 3.
                second = (direction + (turn * 2 + 1) / 3) & 7;
            }
            int dx = 0, dy = 0;
            // When the spot lies inside a door, stairs, region or zone box, the rank is shifted by
            // half the second-file offset for that direction.
            if (InAnyBox(to))
            {
                int s = SecondFileX[second] / 2;
                dy = SecondFileY[second] / 2;
                dx = s;
            }
            var place = new MapPoint(to.X + dx, to.Y + dy);
            // Tries the chosen direction, then one step to either side. The first success ends the
            // search and leaves the members on its spots.
            formed = Formation(place, second, to)
                || Formation(place, (second - 1) & 7, to)
                || Formation(place, (second + 1) & 7, to);
        }
        // Whether or not the rank could be drawn up, each member's planned spot becomes its
        // destination and it goes back where it stood. 13123-13131
        for (int i = 0; i < 5; i++)
        {
            var o = Battle[i];
            o.Destination = o.Position;
            o.Position = remember[i];
        }
        // A failed rank stops all five; their destinations still hold the last spots tried.
        if (!formed) for (int i = 0; i < 5; i++) Battle[i].Moving = false;
        return formed;
    }

    bool InAnyBox(MapPoint p)
    {
        // Each box is an origin plus a width and height, inclusive on all sides: x <= X <= x+as
        // and y <= Y <= y+at. Doors, stairs and regions are read through Box at their record
        // sizes; zones are read as four words directly, and each count is a single byte of Level.
        bool In(int x, int y, int @as, int at) => x <= p.X && p.X <= @as + x && y <= p.Y && !(p.Y > at + y);

        for (int i = 0; i < Level.GetByte(DoorCountAt); i++)
        {
            var (x, y, @as, at) = Box(DoorsAt + TriggerSize * i);
            if (In(x, y, @as, at)) return true;
        }
        for (int i = 0; i < Level.GetByte(StairsCountAt); i++)
        {
            var (x, y, @as, at) = Box(StairsAt + TriggerSize * i);
            if (In(x, y, @as, at)) return true;
        }
        for (int i = 0; i < Level.GetByte(RegionCountAt); i++)
        {
            var (x, y, @as, at) = Box(RegionsAt + RegionSize * i);
            if (In(x, y, @as, at)) return true;
        }
        for (int i = 0; i < Level.GetByte(ZoneCountAt); i++)
        {
            int s = ZonesAt + DartAlongY * i;
            if (In(Level.GetWord(s), Level.GetWord(s + 2), Level.GetWord(s + 4), Level.GetWord(s + 6))) return true;
        }
        return false;
    }

    bool Formation(MapPoint at, int dir, MapPoint clicked)
    {
        // Lays members out in pairs: index i goes to rank i>>1, and odd indices take the
        // second-file offset. Example: members 0 and 1 stand side by side in the first rank, 2 and
        // 3 one rank step further on, and 4 alone in the third. Each spot must be collision-free
        // and reachable by an unblocked line from the clicked point, or the direction is rejected.
        // Positions are written as it goes and are not undone here.
        for (int i = 0; i < MarchingOrder.Count; i++)
        {
            int rank = i >> 1;
            var f = Battle[MarchingOrder[i]];
            bool second = (i & 1) == 1;
            f.Position = new MapPoint(
                FileX[dir] + rank * RankX[dir] + at.X + (second ? SecondFileX[dir] : 0),
                FileY[dir] + rank * RankY[dir] + (second ? SecondFileY[dir] : 0) + at.Y);
            if (!Map.Collides(f.Index, f.Position.X, f.Position.Y).IsFree ||
                Map.LineBlocked(clicked, f.Position, -1, -1) != 0) return false;
        }
        return true;
    }
}
