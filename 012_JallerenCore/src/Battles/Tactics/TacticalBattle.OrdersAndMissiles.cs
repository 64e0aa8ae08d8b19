using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Core.Battles.Tactics;

public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>The current action a throw in progress shows.</summary>
    private const int ThrowingAction = 4226;

    // ---- loot -------------------------------------------------------------

    private void OpenLootPile(int i)
    {
        if (!_lootLeft) return;
        LootStore l = Store.Loot;
        int a;
        int n;
        // A negative pile index stands for the gathered pile. Its count is the low byte of the
        // negated index, so -3 opens 3 items.
        int pile = Battle[i].LootPile;
        if (pile < 0)
        {
            n = (byte)-pile;
            a = _gatheredOffset;
        }
        else
        {
            a = LootPiles[pile].Offset;
            n = LootPiles[pile].Count;
        }

        // An empty pile opens nothing and leaves the view as it is.
        if (n == 0) return;
        const int control = 0;
        // A one-element array lets Take report where it stopped reading. a then points past the
        // taken items.
        int[] end = { a };
        l.Take(_lootList, control, new[] { n }, end, 1);
        a = end[0];
        _view.OpenLoot(i, _lootList, Purse);
        // The purse is shown once with the loot and then cleared.
        Purse = default;

        // What is left after looting is stored again. Piles still marked with offset -1 take the
        // new offset and the leftover count.
        if (LootPiles.Count != 0)
        {
            if (_lootList.Count != 0)
                a = l.Append(_lootList, _lootList.Count);
            foreach (LootPile pile2 in LootPiles)
            {
                if (pile2.Offset == -1)
                {
                    pile2.Count = _lootList.Count;
                    pile2.Offset = a;
                }
            }
        }

        _view.Recentre(Battle.ActiveMember);
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
    }

    // ---- orders -----------------------------------------------------------

    /// <summary>Sets the command menus to their starting state: the orders
    /// menu shown, everything else hidden but walking and halting.</summary>
    private void InitMenus()
    {
        // 1 shows a menu or entry, 2 hides it.
        BattleMenus m = Menus;
        m.OrdersMenu = 1;
        m.AttackMenu = 2;
        m.PartyInfo = 2;
        Array.Fill(m.Orders, (byte)2);
        Array.Fill(m.Attack, (byte)2);
        m.Set(OrdersItem.Walk, 1);
        m.Set(OrdersItem.Halt, 1);
        m.DoorSuffix = "(Ldr)";
        // The suffix reads (Ldr) in move mode 0 and (All) in any other mode.
        m.StairsSuffix = MoveMode == 0 ? "(Ldr)" : "(All)";
        m.ChestSuffix = m.PickSuffix = m.DissolveSuffix = "(Ldr)";
        m.DisarmText = 1548;
        m.ExitSuffix = MoveMode == 0 ? "(Ldr)" : "(All)";
    }

    /// <summary>Resets the command menus to their closed state.</summary>
    public void ResetOrderMenu()
    {
        BattleMenus m = Menus;
        m.AttackMenu = 2;
        for (int i = 0; i < 6; i++) m.Attack[i] = 2;
        m.Set(OrdersItem.Resume, 2);
        m.Set(OrdersItem.Finished, 2);
        // Walking is hidden while the shown floor is not the party's.
        m.Set(OrdersItem.Walk, Battle.PartyFloor != Battle.FloorShown ? (byte)2 : (byte)1);
        m.DoorSuffix = "(Ldr)";
        m.Set(OrdersItem.Flee, 2);
        m.Set(OrdersItem.UseDoor, 2);
        m.Set(OrdersItem.UseStairs, 2);
        m.StairsSuffix = MoveMode == 0 ? "(Ldr)" : "(All)";
        m.ChestSuffix = m.PickSuffix = m.DissolveSuffix = "(Ldr)";
        m.DisarmText = 1548;
        m.Set(OrdersItem.OpenChest, 2);
        m.Set(OrdersItem.PickLock, 2);
        m.Set(OrdersItem.DissolveLock, 2);
        m.Set(OrdersItem.DisarmTrap, 2);
        m.Set(OrdersItem.LootBodies, 2);
        m.Set(OrdersItem.Exit, 2);
        m.ExitSuffix = MoveMode == 0 ? "(Ldr)" : "(All)";
        m.Set(OrdersItem.Cancel, 2);
    }

    /// <summary>Builds the command menus for member m from its state and
    /// from what it stands at: doors, stairs, exits and chests.</summary>
    private void BuildOrderMenu(int m)
    {
        ResetOrderMenu();
        BattleMenus b = Menus;
        // An order menu for a single member carries no (Ldr)/(All) suffixes, unlike the reset
        // state.
        b.DoorSuffix = b.StairsSuffix = b.ChestSuffix = b.PickSuffix
            = b.DissolveSuffix = b.ExitSuffix = "";
        b.DisarmText = 1478;
        b.Set(OrdersItem.Flee, 1);
        b.Set(OrdersItem.Halt, 1);
        b.Set(OrdersItem.Resume, 1);
        b.Set(OrdersItem.Cancel, 1);
        Combatant att = Battle[m];

        // The party is on another floor than the one shown: only the stairs.
        if (Battle.PartyFloor != Battle.FloorShown)
        {
            b.Set(OrdersItem.UseStairs, 1);
            b.Set(OrdersItem.Walk, 2);
            b.Set(OrdersItem.Flee, 2);
            b.Set(OrdersItem.Halt, 2);
            // On another floor only the stairs are offered, and they lead back.
            att.StairsExit = att.StairsBack;
            return;
        }

        b.Set(OrdersItem.Walk, 1);
        b.Giver = att.Member?.ShortName ?? $"#{m}";
        b.Set(OrdersItem.Finished, 1);
        // Looting is offered only outside real combat and next to a pile.
        b.Set(OrdersItem.LootBodies, (byte)(NextToPile && !Battle.RealCombat ? 1 : 2));

        // In real combat the attack menu shows; a held member gets none of
        // it, one that cannot fire loses the firing row.
        if (Battle.RealCombat)
        {
            b.AttackMenu = 1;
            for (int i = 0; i < 6; i++) b.Attack[i] = 1;
            b.ThrowLines.Clear();
            b.ThrowLines.AddRange(Effects.ThrowList(m));
            // The first attack row shows only when the member has something to throw.
            b.Attack[0] = b.ThrowLines.Count != 0 ? (byte)1 : (byte)2;
            if (att.Held)
            {
                b.Set(OrdersItem.Walk, 2);
                for (int j = 0; j < 6; j++) b.Attack[j] = 2;
                return;
            }
            else if (att.ReadiedWeapon == -1 || !Attacks.CanFire(Battle, m))
            {
                // Row 5 is hidden without a readied weapon or when it cannot fire.
                b.Attack[5] = 2;
            }
        }
        TacticalFlags f = att.Flags;
        if ((f & TacticalFlags.InDoorway) != 0)
        {
            // Byte 7 of the door's trigger record is its lock.
            int lock_ = Level.GetByte(DoorsAt + TriggerSize * att.Door + 7);
            // In real combat a door is offered for use whatever its lock.
            if (lock_ == 0 || Battle.RealCombat)
            {
                b.Set(OrdersItem.UseDoor, 1);
            }
            else
            {
                // Tells the later pick or dissolve order that the lock belongs to a door, not a
                // chest.
                LockIsDoor = true;
                b.Set(OrdersItem.PickLock, 1);
                // With the high bit set, dissolving is offered too, but only when FindEaterWater
                // finds a slot.
                if (lock_ > 127)
                {
                    FindEaterWater(m);
                    if (att.DissolveSlot != -1)
                        b.Set(OrdersItem.DissolveLock, 1);
                }
            }
        }

        if ((f & TacticalFlags.OnStairs) != 0)
            b.Set(OrdersItem.UseStairs, 1);
        if ((f & TacticalFlags.InExitZone) != 0)
            b.Set(OrdersItem.Exit, 1);

        // A chest: unlocked, it opens or its trap is disarmed, the text
        // going by the trap's strength; locked, it is picked or dissolved.
        if ((f & TacticalFlags.AtChest) != 0 && !Battle.RealCombat)
        {
            int sq = RegionsAt + RegionSize * att.Chest;
            int lockChar = Level.GetByte(sq + 8);
            int trap = Level.GetByte(sq + 9);
            // Only the low seven bits say whether the chest is locked. The high bit alone leaves
            // it unlocked.
            if ((lockChar & 0x7F) == 0)
            {
                if (trap == 0)
                {
                    b.Set(OrdersItem.OpenChest, 1);
                }
                else
                {
                    b.Set(OrdersItem.DisarmTrap, 1);
                    // Trap strengths other than these keep the text set at the top of this method.
                    switch (trap)
                    {
                        case 20:
                            b.DisarmText = 1458;
                            break;
                        case 50:
                            b.DisarmText = 1478;
                            break;
                        case 80:
                            b.DisarmText = 1500;
                            break;
                    }
                }
            }
            else
            {
                b.Set(OrdersItem.PickLock, 1);
                LockIsDoor = false;
                if (lockChar > 127)
                {
                    FindEaterWater(m);
                    if (att.DissolveSlot != -1)
                        b.Set(OrdersItem.DissolveLock, 1);
                }
            }
        }
    }

    /// <summary>Sets the group and single-file entries from whether group
    /// moves are allowed and from the move mode.</summary>
    private void GroupEntries()
    {
        if (GroupMoveAllowed)
        {
            Menus.Set(OrdersItem.Group, 1);
            Menus.Set(OrdersItem.SingleFile, 1);
        }
        else if (MoveMode == 1)
        {
            Menus.Set(OrdersItem.Group, 1);
            Menus.Set(OrdersItem.SingleFile, 2);
        }
        else if (MoveMode == 2)
        {
            Menus.Set(OrdersItem.Group, 2);
            Menus.Set(OrdersItem.SingleFile, 1);
        }
        else
        {
            Menus.Set(OrdersItem.Group, 2);
            Menus.Set(OrdersItem.SingleFile, 2);
        }
    }

    // ---- missiles, landings -----------------------------------------------

    /// <summary>Launches a missile from who toward target or, without one,
    /// toward the shooter's destination; the sprite and speed follow the
    /// readied weapon or, for breaths and spells, the shooter's looks.</summary>
    public void LaunchMissile(int who, int target, int type, int spell = 0, int power = 0)
    {
        // Live missiles are capped at 17; the oldest is dropped to make room.
        if (Missiles.Count == 17)
            Missiles.RemoveAt(0);
        Combatant shooter = Battle[who];
        MapPoint goal = target != -1 ? Battle[target].Position : shooter.Destination;
        int art;
        int speed = 15;
        if (type == 0)
        {
            // The weapon code is read as a signed byte, so codes above 127 fall to the default
            // sprite.
            art = shooter.ReadiedWeapon switch
            {
                24 or 25 => 4,
                26 => 3,
                >= 27 and <= 31 => 0,
                32 or 33 => 1,
                _ => 5,
            };
            speed = shooter.ReadiedWeapon switch
            {
                >= 27 and <= 31 => 30,
                32 or 33 => 120,
                _ => 15,
            };
            if (art == 0) _view.Sound(15);
            if (art == 1) _view.Sound(11);
        }
        else
        {
            // For breaths and spells the sprite follows the shooter's animation slot code rather
            // than a weapon.
            string slot = SlotCodes[shooter.AnimationSlot];
            if (slot.StartsWith('E') || slot.StartsWith('e')
                || slot.Equals("m02", StringComparison.OrdinalIgnoreCase))
            {
                art = 6;
                speed = 20;
            }
            else if (slot.StartsWith('M') || slot.StartsWith('m'))
            {
                speed = 20;
                art = slot.Equals("m73", StringComparison.OrdinalIgnoreCase) ? 8
                    : slot.Equals("m90", StringComparison.OrdinalIgnoreCase)
                        || slot.Equals("m13", StringComparison.OrdinalIgnoreCase) ? 9 : 7;
            }
            else
            {
                art = 6;
                speed = 20;
            }
        }

        var m = new Missile
        {
            Position = shooter.Position,
            Goal = goal,
            Facing = shooter.SpriteFacing,
            Shooter = who,
            Target = target,
            Sprite = art,
            Speed = speed,
            Floor = Battle.Behaviour.FixCombatAcrossLevels && shooter.Floor >= 0
                ? shooter.Floor : Battle.FloorShown,
            Spell = type >= 6 ? spell : 0,
            Power = type >= 6 ? power : 0,
        };
        Missiles.Add(m);
        // Spell missiles always land as hits and skip the miss extension.
        if (type >= 6) { m.Done = 0; return; }
        Exchange ex = shooter.Exchange;
        // Only these exchange states give a hit. Party members (0–4) then record use of the
        // missile skill. Any other state marks a miss and carries its goal on past the target.
        if (ex == Exchange.LoadingAfterFire || ex == Exchange.Idle)
        {
            if (who < 5) shooter.SkillsUsed |= SkillUse.MissileHit;
            m.Done = 0;
        }
        else
        {
            m.Done = 1;
            ExtendMiss(m, who, target);
        }
    }

    /// <summary>Launches a trap's missile from a fixed point toward target
    /// or, without one, toward the given point.</summary>
    private void LaunchTrapMissile(
        int who, int target, int facing, int weapon, MapPoint from, MapPoint to)
    {
        if (Missiles.Count == 17) Missiles.RemoveAt(0);
        (int art, int speed) = weapon switch
        {
            24 or 25 => (4, 15),
            26 => (3, 15),
            >= 27 and <= 31 => (0, 30),
            32 or 33 => (1, 120),
            _ => (5, 15),
        };
        if (weapon is >= 27 and <= 31) _view.Sound(15);
        if (weapon is 32 or 33) _view.Sound(11);
        Missiles.Add(new Missile
        {
            Position = from,
            Goal = target != -1 ? Battle[target].Position : to,
            Facing = facing,
            Shooter = -1,
            Target = target,
            Sprite = art,
            Speed = speed,
            Floor = Battle.FloorShown,
            Done = (byte)(who == -1 ? 0 : 1),
        });
    }

    /// <summary>Carries a missed shot's goal on along its line: steps
    /// forward while the line is clear, and once it is blocked steps back
    /// and forth in halving steps to settle where the line ends.</summary>
    private void ExtendMiss(Missile m, int who, int target)
    {
        MapPoint a = m.Position;
        int x = m.Goal.X;
        int y = m.Goal.Y;
        int dx = x - a.X;
        int dy = y - a.Y;
        Combatant shooter = Battle[who];
        sbyte was = shooter.ReadiedSkill;
        // The readied skill is swapped for the length of the line checks and put back afterwards.
        // Every return path must pass the restore below.
        shooter.ReadiedSkill = 110;
        int maximum = 6;
        int shift = 0;
        int i = 0;
        do
        {
            if (Map.LineBlocked(a, new MapPoint(x, y), who, target, 128) == 0)
            {
                // Each clear check moves the goal one more delta along the shot's line. After the
                // first block the deltas are halved every step, so the goal settles on the edge
                // between clear and blocked. With a delta of (4,2) blocked at (8,4): step back by
                // (2,1) to (6,3); if that is clear, step on by (1,0) to (7,3) and stop. A negative
                // delta shifts toward -1, never reaching 0.
                dx >>= shift;
                x += dx;
                dy >>= shift;
                y += dy;
                // A clear step only ends the walk once the halving phase has begun.
                if (maximum == FlagsHighByte) break;
            }
            else
            {
                // The first block ends the forward run. It switches to halving steps and restarts
                // the step count with the new limit.
                if (maximum == 6)
                {
                    maximum = FlagsHighByte;
                    shift = 1;
                    i = 0;
                }
                dx >>= shift;
                x -= dx;
                dy >>= shift;
                y -= dy;
            }
        }
        while (++i <= maximum);

        shooter.ReadiedSkill = was;
        m.Goal = new MapPoint(x, y);
    }

    /// <summary>Records an item that can be picked up after the battle, by
    /// item, kind and quality.</summary>
    private void DropRecoverable(int kind, int quality)
    {
        (int item, int name) = kind switch
        {
            23 => (23, 1),
            24 => (24, 3),
            25 => (25, 1),
            26 => (1, 1),
            64 => (33, 1),
            65 => (34, 1),
            _ => (kind, 1),
        };
        // Quality is kept as a signed byte, so 200 is stored as -56.
        var q = (sbyte)quality;
        // A drop with the same item, kind and quality adds to that entry's count. The count wraps
        // to 0 after 255.
        int j = Recoverables.FindIndex(r => r.Item == item && r.Kind == kind && r.Quality == q);
        if (j >= 0)
        {
            Recoverables[j] = Recoverables[j] with { Count = (Recoverables[j].Count + 1) & 0xFF };
            return;
        }

        // New entries stop once the list holds DartAlongY of them; further new drops are not
        // recorded.
        if (Recoverables.Count < DartAlongY)
            Recoverables.Add(new Recoverable(item, kind, q, 1, name));
    }

    private void AdvanceMissiles()
    {
        foreach (Missile m in Missiles)
        {
            // Only the low four bits give the shooter. A trap's -1 reads as 15, so it falls into
            // the branch for shooters of 13 and up.
            int shooter = m.Shooter & 15;
            int target = m.Target;
            // A missile that will hit follows its target's current cell. It stops following once
            // it has landed, is a miss, or the target is on another floor.
            if (target != -1 && (m.Done & 0x7F) == 0 && !m.Arrived
                && m.Floor == Battle[target].Floor)
                m.Goal = Battle[target].Position; // tracking: the target's new cell
            // At most Speed cells per call, so a missile covers the distance over several calls.
            m.Position = Bresenham(m.Position, m.Goal, m.Speed);
            if (m.Position != m.Goal) continue;
            if ((m.Sprite & 0x7F) < 6)
            {
                // Only a hit (Done of 0) on a target on the missile's floor does damage. A miss
                // just lands.
                if (m.Done == 0 && target >= 0 && m.Floor == Battle[target].Floor)
                {
                    Combatant t = Battle[target];
                    t.WasHit = true;
                    ApplyDamage(target);
                    // A hit that leaves the target unconscious or dead breaks off both the
                    // shooter's and the target's exchange.
                    if (t.Status is CharacterStatus.Unconscious or CharacterStatus.Dead)
                    {
                        if (shooter < 13)
                        {
                            Battle[shooter].Exchange = Exchange.None;
                            _view.RowChanged(shooter);
                            Battle[shooter].State = ActionState.Idle;
                            CancelAction(shooter);
                        }
                        else
                        {
                            Battle[2].State = ActionState.Idle;
                            Battle[0].Moving = false;
                        }

                        t.Exchange = Exchange.None;
                        _view.RowChanged(target);
                    }
                }
            }
            else
            {
                // Spells and breaths take effect where they land.
                Effects.Lands(
                    m.Goal.X, m.Goal.Y,
                    shooter, (byte)m.Spell, (byte)m.Power,
                    (sbyte)m.Target, (sbyte)m.Floor);
            }

            // The high bit marks the missile as landed. The tracking test above masks it off with
            // 0x7F.
            m.Done |= 128;
        }
    }

    private void RemoveArrivedMissiles()
    {
        // Arrived missiles are kept in a second list so they are still drawn after leaving the
        // live list.
        _arrivedShown.AddRange(Missiles.Where(m => m.Arrived));
        Missiles.RemoveAll(m => m.Arrived);
    }

    /// <summary>The missiles to draw this frame: live ones, plus those
    /// that have arrived.</summary>
    public IEnumerable<Missile> MissilesDrawn => Missiles.Concat(_arrivedShown);

    /// <summary>Steps from the start toward the end by at most speed cells
    /// along the major axis of the line between them.</summary>
    private static MapPoint Bresenham(MapPoint from, MapPoint to, int speed)
    {
        // Moves along the longer axis one cell per step and carries the error term to decide when
        // the shorter axis steps. From (0,0) to (5,2) at speed 3 it returns (3,1); two more calls'
        // worth reaches (5,2).
        int l = from.X;
        int k = from.Y;
        int dx1 = to.X - l;
        int dy1 = to.Y - k;
        int a = dx1 >= 0 ? 1 : -1;
        int b = dy1 >= 0 ? 1 : -1;
        int dx = Math.Abs(dx1);
        int dy = Math.Abs(dy1);
        bool along_x = dy <= dx;
        if (!along_x)
            (dx, dy) = (dy, dx);
        int cx2 = 2 * dy;
        int cx1 = 2 * dy - dx;
        // Capping at the major-axis length stops the walk exactly on the end cell. It never
        // overshoots.
        int n = Math.Min(speed, dx);
        for (int i = 0; i < n; i++)
        {
            while (cx1 >= 0)
            {
                if (along_x) k += b;
                else l += a;
                cx1 -= 2 * dx;
            }

            if (along_x) l += a;
            else k += b;
            cx1 += cx2;
        }

        return new MapPoint(l, k);
    }

    // ---- order mode: cursors and placement --------------------------------

    /// <summary>The ground cell the cursor points at.</summary>
    public MapPoint CursorPoint { get; private set; }

    /// <summary>The cursor shown for the member under order; None when
    /// nothing is pointed at.</summary>
    public OrderCursor Cursor { get; private set; }

    /// <summary>The ground spot of the last order picked.</summary>
    private MapPoint OrderSpot
    {
        get => ProgramMemory.OrderSpot;
        set => ProgramMemory.OrderSpot = value;
    }

    /// <summary>Whether a member is selected while order mode is on.</summary>
    private bool OrderModeOn => Selected != -1 && _orderMode;

    /// <summary>Whether the cursor keys move the cursor.</summary>
    public bool CursorKeysOn { get => CursorKeys.On; private set => CursorKeys.On = value; }

    /// <summary>Whether order mode is on.</summary>
    public bool InOrderMode => _orderMode;

    /// <summary>Sets whether order mode is on.</summary>
    public void TakeOrderMode(bool on) => _orderMode = on;

    /// <summary>Selects a member and points the cursor at what it is
    /// doing, without entering order mode.</summary>
    public void PreviewMember(int member)
    {
        // A negative member clears the selection.
        if (member < 0)
        {
            Selected = -1;
            return;
        }

        Selected = member;
        OrderAction = -1;
        _targetChosen = false;
        InitialCursor();
    }

    /// <summary>Re-readies every able party member.</summary>
    public void ReReadyAbleMembers()
    {
        for (int i = 0; i < 5; i++)
            if (Battle[i].Status == CharacterStatus.Able) Effects.ReReady(i);
    }

    /// <summary>Puts a party member under order: selects it, points the
    /// cursor at its current action, builds its menus and pauses a running
    /// battle.</summary>
    public void EnterOrderMode(int member)
    {
        // Only party members 0–4 can be put under order.
        if (member is < 0 or >= 5) return;
        Selected = member;
        _orderMode = true;
        CursorKeysOn = true;
        Battle[member].Selected = true;
        _view.RowChanged(-1);
        // Records whether the member was already following before any flee order changes it.
        _fleeBefore = (Battle[member].Flags & TacticalFlags.Following) != 0;
        OrderAction = -1;
        PlaceOrder = -1;
        _targetChosen = false;
        Cursor = OrderCursor.None;
        OrderSpot = default;
        InitialCursor();
        // Piles are only looked for outside real combat.
        if (!Battle.RealCombat) PileNextTo(member);
        BuildOrderMenu(member);
        // A running battle is paused while orders are given. The clock is kept and Resume is
        // offered.
        if (Running)
        {
            Paused = true;
            _orderClock = Clock;
            Menus.Set(OrdersItem.Resume, 1);
        }
    }

    /// <summary>Points the cursor at what the selected member's current
    /// action aims at: its target's sprite, its destination cell, or
    /// nothing.</summary>
    private void InitialCursor()
    {
        Combatant d = Battle[Selected];
        if (d.Target == -1)
        {
            if (!d.Moving && d.Action != CombatAction.UseItem && d.Action != CombatAction.Walk)
            {
                CursorTarget = -1;
                Cursor = OrderCursor.None;
                return;
            }

            Cursor = d.Action == CombatAction.UseItem ? OrderCursor.Throw : OrderCursor.Ground;
            CursorPoint = d.Destination;
            // -2 marks a ground point as the cursor target, -3 a blocked one, -1 none.
            CursorTarget = -2;
            return;
        }

        // A target without a hot spot leaves the cursor as it was.
        if (!_view.HasHotSpot(d.Target)) return;
        CursorTarget = d.Target;
        Cursor = OrderCursor.Target;
    }

    /// <summary>Chooses an order for the selected member; with nobody
    /// selected a walk order is ignored.</summary>
    public void ChooseOrder(int action, bool flee = false)
    {
        if (Selected == -1)
        {
            if (action == (int)CombatAction.Walk) return;
            OrderAction = action;
            // A ground or blocked-ground cursor is cleared when a new order is chosen.
            if (CursorTarget < -1)
            {
                CursorTarget = -1;
                Cursor = OrderCursor.None;
            }

            _view.OrderLetterDrawn();
            if (!Battle.Behaviour.FixEscapeWithoutSelectionPauseByte)
                PauseByte &= 0xEF;
            return;
        }

        OrderAction = action;
        if (action == (int)CombatAction.Walk)
        {
            if (flee) Battle[Selected].Flags |= TacticalFlags.Following;
            _view.OrderLetterDrawn();
            if (!flee) Battle[Selected].Flags &= ~TacticalFlags.IndicatedTarget;
        }
        else
        {
            if (CursorTarget < -1)
            {
                CursorTarget = -1;
                Cursor = OrderCursor.None;
            }

            _view.OrderLetterDrawn();
            Battle[Selected].Flags &= ~TacticalFlags.IndicatedTarget;
        }
    }

    /// <summary>Chooses a place order, remembering the picked action in
    /// PlaceOrder.</summary>
    public void ChoosePlace(PlaceAction action)
    {
        OrderAction = (int)CombatAction.Place;
        PlaceOrder = (byte)action;
        if (CursorTarget < -1)
        {
            CursorTarget = -1;
            Cursor = OrderCursor.None;
        }

        _view.OrderLetterDrawn();
        if (Selected != -1) Battle[Selected].Flags &= ~TacticalFlags.IndicatedTarget;
        else if (!Battle.Behaviour.FixEscapeWithoutSelectionPauseByte)
            PauseByte &= 0xEF;
        _picker = Selected;
    }

    /// <summary>Chooses a throw of the given potion and quality for the
    /// selected member; potion 4 can only be thrown at a target.</summary>
    public void ChooseThrow(int potion, int quality)
    {
        if (Selected == -1) return;
        Battle[Selected].Flags &= ~TacticalFlags.IndicatedTarget;
        OrderAction = (int)CombatAction.UseItem;
        _throwPotion = potion;
        _throwQuality = quality;
        // Potion 4 is thrown only at a target, never at a ground cell.
        _throwAtTargetOnly = potion == 4;
        _view.OrderLetterDrawn();
        Battle[Selected].Flags &= ~TacticalFlags.IndicatedTarget;
    }

    /// <summary>Updates the cursor for the pointer over the field: an enemy
    /// becomes the cursor target, a ground cell the cursor point, each
    /// marked blocked when it cannot be reached.</summary>
    public void Hover(int topmost, int enemy, MapPoint ground)
    {
        // Portraits of party members (0–4) are handled by the click, not by hover.
        if (topmost >= 0 && topmost < 5) return;
        if (Selected == -1)
        {
            HoverWithNobodySelected(enemy);
            return;
        }

        CursorTarget = -1;
        int was = (ushort)Battle[Selected].Action;
        int hitBody = -1;
        // Enemies are indexes 5 and up. A walk order, or no order with a walking or idle member,
        // never targets them.
        if (OrderAction != (int)CombatAction.Walk
            && (OrderAction != -1 || (was is not (int)CombatAction.Walk and not (int)CombatAction.None))
            && enemy >= 5)
        {
            hitBody = enemy;
            CursorTarget = enemy;
            Cursor = OrderCursor.Target;
            if ((OrderAction is (int)CombatAction.Load or (int)CombatAction.UseItem
                    || (OrderAction == -1 && was is (int)CombatAction.Load or (int)CombatAction.UseItem))
                && Map.LineBlocked(Battle[Selected].Position, Battle[enemy].Position,
                    Selected, enemy, 128) != 0)
            {
                Cursor = OrderCursor.TargetBlocked;
            }
        }

        if (hitBody < 0
            && ((OrderAction == -1 && was != ThrowingAction)
                || OrderAction == (int)CombatAction.Walk
                || (OrderAction == (int)CombatAction.UseItem && !_throwAtTargetOnly)))
        {
            CursorPoint = ground;
            // While aiming a throw, people do not block the landing cell. The flag is cleared at
            // once so later collision checks see people again.
            Map.IgnorePeople = OrderAction == (int)CombatAction.UseItem;
            bool free = Map.Collides(Selected, ground.X, ground.Y).IsFree;
            Map.IgnorePeople = false;
            if (free)
            {
                CursorTarget = -2;
                Cursor = OrderCursor.Ground;
                if (OrderAction == (int)CombatAction.UseItem && !_throwAtTargetOnly)
                {
                    Cursor = OrderCursor.Throw;
                    if (Map.LineBlocked(Battle[Selected].Position, ground, Selected, Selected,
                            256) == 1)
                    {
                        Cursor = OrderCursor.ThrowBlocked;
                        CursorTarget = -3;
                    }
                }
            }
            else
            {
                Cursor = OrderCursor.GroundBlocked;
                CursorTarget = -3;
            }
        }

        // Nothing usable was pointed at, so the cursor is hidden.
        if (CursorTarget == -1) Cursor = OrderCursor.None;
    }

    /// <summary>Updates the cursor with no member selected: only an enemy
    /// can be pointed at.</summary>
    private void HoverWithNobodySelected(int enemy)
    {
        CursorTarget = -1;
        // With nobody selected, a saved action of 0 or 1 does not let an enemy be targeted.
        int userVal = ActionBeforeRecords;
        if (OrderAction != (int)CombatAction.Walk
            && (OrderAction != -1 || userVal is not 0 and not 1)
            && enemy >= 5)
        {
            CursorTarget = enemy;
            Cursor = OrderCursor.Target;
            return;
        }

        Cursor = OrderCursor.None;
    }

    /// <summary>A click on the field in order mode: a portrait selects that
    /// member, an enemy becomes the target and a ground cell the
    /// destination, each only if it can be reached. Returns true when the
    /// pick is blocked.</summary>
    public bool OrderClick(int topmost, int enemy, MapPoint ground)
    {
        if (topmost is >= 0 and < 5)
        {
            if (Selected != -1) LeaveOrderMode();
            SelectMember(topmost);
            return false;
        }

        CursorTarget = -1;
        Cursor = OrderCursor.None;
        if (Battle.PartyFloor != Battle.FloorShown)
        {
            // Orders are refused while another floor is shown.
            _view.Message(UseStairsText, 150);
            return false;
        }

        _adjacent = false;
        if (Selected == -1)
        {
            return false;
        }

        int m = Selected;
        Combatant att = Battle[m];
        int was = (ushort)att.Action;
        bool invalid = false;
        if (OrderAction != (int)CombatAction.Walk && (OrderAction != -1
                || was is not (int)CombatAction.Walk and not (int)CombatAction.None) && enemy >= 5)
        {
            (MapPoint saveGoal, sbyte saveTarget, int saveFacing) = (att.Destination, att.Target, att.Facing);
            CursorTarget = enemy;
            att.Destination = CursorPoint = Battle[enemy].Position;
            att.Target = (sbyte)enemy;
            if (OrderAction is (int)CombatAction.Load or (int)CombatAction.UseItem)
            {
                // A ranged order needs a clear line to the target.
                if (Map.LineBlocked(att.Position, att.Destination, m, enemy,
                        256) == 1)
                {
                    _view.Sound(18);
                    invalid = true;
                    Cursor = OrderCursor.TargetBlocked;
                }
                else
                {
                    _targetChosen = true;
                    Cursor = OrderCursor.Target;
                }
            }
            else if (!Battle.Reaches[m, enemy])
            {
                if (!FindPath(m))
                {
                    _view.Sound(18);
                    invalid = true;
                    Cursor = OrderCursor.TargetBlocked;
                }
                else
                {
                    SavePath();
                    _targetChosen = true;
                    Cursor = OrderCursor.Target;
                }
            }
            else
            {
                // Already within reach: no path needed.
                _adjacent = true;
                _targetChosen = true;
                Cursor = OrderCursor.Target;
            }

            (att.Destination, att.Target, att.Facing) = (saveGoal, saveTarget, saveFacing);
            return invalid;
        }

        // A ground pick is only taken for a walk, for a ground throw, or with no order chosen
        // while the current action is not a throw. Anything else returns without a pick.
        if ((OrderAction != -1 || was == ThrowingAction)
            && OrderAction != (int)CombatAction.Walk
            && (OrderAction != (int)CombatAction.UseItem || _throwAtTargetOnly)) return false;
        (MapPoint saveGoal2, sbyte saveTarget2, int saveFacing2) = (att.Destination, att.Target, att.Facing);
        CursorPoint = att.Destination = ground;
        att.Target = -1;
        // Stands in a facing for the trial path. It is undone below.
        att.Facing = 20;
        if (OrderAction == (int)CombatAction.UseItem && !_throwAtTargetOnly)
        {
            // A throw at the ground needs a clear line to the cell.
            Cursor = OrderCursor.Throw;
            if (Map.LineBlocked(att.Position, ground, m, m, 256) == 1)
            {
                Cursor = OrderCursor.ThrowBlocked;
                CursorTarget = -3;
                _view.Sound(18);
                att.Destination = saveGoal2;
                att.Target = saveTarget2;
                att.Facing = saveFacing2;
                return true;
            }
        }
        else if (!FindPath(m))
        {
            Cursor = OrderCursor.GroundBlocked;
            CursorTarget = -3;
            _view.Sound(18);
            att.Destination = saveGoal2;
            att.Target = saveTarget2;
            att.Facing = saveFacing2;
            return true;
        }
        else
        {
            SavePath();
            Cursor = OrderCursor.Ground;
        }

        CursorTarget = -2;
        // Remembers the last successful ground pick.
        OrderSpot = ground;
        att.Destination = saveGoal2;
        att.Target = saveTarget2;
        att.Facing = saveFacing2;
        return false;
    }
}
