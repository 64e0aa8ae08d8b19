/*
 * Changes a battlefield level's stored bytes as members use doors, locks, chests, traps and
 * stairs, and keeps the dragon fight and the end-of-combat state in step. Each key handler either
 * queues a place action through ChoosePlace while the battle is paused, or acts at once for the
 * leader. Queued actions run later through DoPlaceAction, which can show the member's own floor
 * first and switch back afterwards. Every edit goes into the current Level image at a base offset
 * (DoorsAt, StairsAt, RegionsAt) plus a record index times its record size, and LevelChanged is
 * set when the change must be kept. TakeExit moves a member to another floor; once every able
 * member has arrived, LeaveLevel deals with the enemies left behind.
 */
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Core.Battles.Tactics;

#pragma warning disable IDE1006, IDE0060

// Doors, chests, traps, stairs, room activations, the zone bytes the
// engine keeps - one battlefield is many levels, and these are the
// switches that take it from one to another.
public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>
    /// Reads a zero-terminated ASCII name and two signed bytes from fixed offsets of the level
    /// image and asks the view for a varied shape. Only an existing entry is replaced, and it is
    /// replaced by building a new array and assigning it back, so Map.Furniture receives a fresh
    /// collection rather than being edited in place.
    /// </summary>
    private void VaryFurniture()
    {
        var image = Map.Level.Image;
        // When no zero byte follows the start of the name, the name runs to the end of the image.
        int terminator = System.Array.IndexOf(image, (byte)0, 0x33C8);

        string name = System.Text.Encoding.ASCII.GetString(image,
            0x33C8, (terminator < 0 ? image.Length : terminator) - 0x33C8);
        // Both bytes are read as signed, so a stored 0xFF gives -1, which the range check below
        // rejects.
        int kind = (sbyte)image[0x33D1];
        int repeats = (sbyte)image[0x33D2];

        FurnitureShape? varied = _view.VaryFurniture(kind, name, repeats);
        if (varied is not null && kind >= 0 && kind < Map.Furniture.Count)
        {
            var pieces = System.Linq.Enumerable.ToArray(Map.Furniture);
            pieces[kind] = varied;
            Map.Furniture = pieces;
        }
    }
    private void ApplyDamage(int i)
    {
        if (Attacks.ApplyDamage(Battle, i)) _view.RowChanged(-1);
    }
    public void LootAfterFight() => GatherLoot();
    public void OpenLoot(int member)
    {
        OpenLootPile(member);
        _view.PanelFramesRedrawn();
    }
    public void RedrawAround(int member)
    {
        if (member < 0) _view.MapChanged();
        else _view.Recentre(member);
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
    }
    /// <summary>
    /// Ends combat mode for everyone: waves stop, the two order items are set to state 2, the
    /// fire-blocked flags are cleared, and each combatant loses CombatMode and takes back the half
    /// sizes of its own animation set.
    /// </summary>
    public void LeftCombatMode()
    {
        WavesEnabled = false;
        _view.CombatModeLeft();
        Menus.Set(OrdersItem.EnemyInfo, 2);
        Menus.Set(OrdersItem.Surrender, 2);
        System.Array.Clear(_fireBlocked);
        foreach (Combatant c in Battle.Combatants)
        {
            c.Flags &= ~TacticalFlags.CombatMode;
            AnimationSlot item = Slots[AnimationSet(c.Index)];
            c.HalfWidth = item.HalfWidth;
            c.HalfHeight = item.HalfHeight;
        }
        _view.RowChanged(-1);
    }
    public void PlaceWokenMember(int member) => PlaceWoken(member);
    public void RecoverAfterBattle() => BattleEnd.Recover(Battle, this);
    /// <summary>
    /// Frees the enemy slots, then settles the five party slots: each one that is not Empty stops
    /// moving, goes idle and is given the walking pose.
    /// </summary>
    public void VictoryCleanUp()
    {
        FreeEnemySlots();
        for (int k = 0; k < 5; k++)
        {
            Combatant a = Battle[k];
            if (a.Status != Jalleren.Core.Characters.CharacterStatus.Empty)
            {
                a.Moving = false;
                a.State = ActionState.Idle;
                SetPose(k, Pose.Walking);
            }
        }
    }
    /// <summary>
    /// Toggles door n for member who; the new state comes from the member's DoorOpens, not from the
    /// door's current flag. Record bytes used: 6 is the room group, 7 the lock, 8 and 10 the cell
    /// pairs the door is drawn on, and 12 the twin door index, where -1 means none.
    /// </summary>
    private void ToggleDoor(int n, int who)
    {
        LevelChanged = true;
        Combatant a = Battle[who];
        int trigger = DoorsAt + TriggerSize * n;
        sbyte group = (sbyte)Level.GetByte(trigger + 6);
        if (group >= 0) RevealGroup(group);
        Level.SetByte(DoorOpenAt + n, a.DoorOpens ? 1 : 0);

        // Byte 7 is the lock byte that PickLock tests, so a door toggled this way is left
        // unlocked, and its twin's lock is cleared as well.
        Level.SetByte(trigger + 7, 0);
        sbyte twin = (sbyte)Level.GetByte(trigger + 12);
        if (twin != -1)
        {
            Level.SetByte(DoorsAt + TriggerSize * twin + 7, 0);
            Level.SetByte(DoorOpenAt + twin, a.DoorOpens ? 1 : 0);
        }
        // The side comes from the member (DoorSide), whereas SetDoor works it out from the
        // record's own bits.
        DoorBits(trigger + 8, a.DoorSide, a.DoorOpens);
        if ((Level.GetByte(trigger + 10) & 0x3F) != 0)
            DoorBits(trigger + 10, a.DoorSide, a.DoorOpens);

        // Opening a room can wake one stored enemy group of the shown floor: the first activation
        // whose room matches and whose X is positive.
        if (group != -1 && ActivationsEnabled)
        {
            var shown = Activations[Battle.FloorShown];
            for (int k = 0; k < shown.Count; k++)
                if (shown[k].Room == group && shown[k].X > 0)
                {
                    if (PlaceEnemies(0, shown[k], who))
                    {
                        Battle.Alarm = 1;
                        // The alarm time is cut to 16 bits when it is stored.
                        AlarmAt = (ushort)(Scaled(300) + Clock + 300);
                    }
                    // The activation is removed whether or not PlaceEnemies reports success, and
                    // the loop stops at the first match, so one toggle wakes at most one group.
                    shown.RemoveAt(k);
                    break;
                }
        }
    }
    /// <summary>
    /// Takes the cell from the low 6 bits of two bytes (0 to 63 each) and marks the wall between
    /// that cell and its neighbour on the given side. Side 0 reaches y-1, 1 reaches x+1, 2 reaches
    /// y+1 and 3 reaches x-1. Each half passes the direction as seen from its own cell, and a side
    /// outside 0 to 3 changes nothing.
    /// </summary>
    private void DoorBits(int cellAt, int side, bool open)
    {
        int x = Level.GetByte(cellAt) & 0x3F;
        int y = Level.GetByte(cellAt + 1) & 0x3F;
        switch (side)
        {
            case 0: DoorBit(x, y, 0, open); DoorBit(x, y - 1, 2, open); break;
            case 1: DoorBit(x, y, 1, open); DoorBit(x + 1, y, 3, open); break;
            case 2: DoorBit(x, y, 2, open); DoorBit(x, y + 1, 0, open); break;
            case 3: DoorBit(x, y, 3, open); DoorBit(x - 1, y, 1, open); break;
        }
    }
    /// <summary>
    /// Maps a direction to the cell byte it lives in (0 to byte 2, 1 to byte 0, 2 to byte 3, 3 to
    /// byte 1) and sets or clears bit 0x08 of that byte. For example, side 1 at (5,7) edits byte 0
    /// of (5,7) and byte 1 of (6,7).
    /// </summary>
    private void DoorBit(int x, int y, int dir, bool open)
    {
        int other = dir == 0 ? 2 : dir == 1 ? 0 : dir == 2 ? 3 : 1;
        byte here = Level.CellByte(x, y, other);
        Level.SetCellByte(x, y, other, open ? here | 0x08 : here & ~0x08);
    }
    // Sets one door by number: the two map bytes that drew it, the open
    // flag and the twin on its other side. Kept separate so the search
    // can open the doors and put back what was there afterwards.
    private void SetDoor(int n, bool open, bool reveal)
    {
        int trigger = DoorsAt + TriggerSize * n;
        int a = Level.GetByte(trigger + 8), b = Level.GetByte(trigger + 9);
        // Side comes from the top bits of bytes 8 and 9: 0x80 in byte 8 gives 0, 0x40 in byte 8
        // gives 1, 0x80 in byte 9 gives 2, 0x40 in byte 9 gives 3, and no bit set falls back to 0.
        int side = (a & 0x80) != 0 ? 0 : (a & 0x40) != 0 ? 1
                 : (b & 0x80) != 0 ? 2 : (b & 0x40) != 0 ? 3 : 0;
        // Unlike ToggleDoor, this leaves the lock byte alone and wakes no enemy group, so a search
        // can open doors and undo them without side effects.
        Level.SetByte(DoorOpenAt + n, open ? 1 : 0);
        if (reveal)
        {
            LevelChanged = true;
            sbyte group = (sbyte)Level.GetByte(trigger + 6);
            if (group >= 0) RevealGroup(group);
        }
        sbyte twin = (sbyte)Level.GetByte(trigger + 12);
        if (twin != -1) Level.SetByte(DoorOpenAt + twin, open ? 1 : 0);
        DoorBits(trigger + 8, side, open);
        if ((Level.GetByte(trigger + 10) & 0x3F) != 0)
            DoorBits(trigger + 10, side, open);
    }
    // Opens every unlocked door that is not a twin for a search, and
    // afterwards puts back what was there before.
    private void OpenDoorsForSearch(bool open)
    {
        if (open)
        {
            // Snapshots 40 open-flag bytes before any door changes, so they can be restored byte
            // for byte afterwards.
            System.MemoryExtensions.AsSpan(Level.Image, DoorOpenAt, 40).CopyTo(_doorsBeforeSearch);
            for (int n = 0; n < Level.GetByte(DoorCountAt); n++)
            {
                int trigger = DoorsAt + TriggerSize * n;
                // Only doors whose lock byte is 0 and whose box X word is positive are opened;
                // twins follow through their partner's SetDoor call.
                if (!_twinDoor[n] && Level.GetByte(trigger + 7) == 0
                    && Level.GetWord(trigger) > 0) SetDoor(n, true, false);
            }
        }
        else
        {
            // Redraws each door's wall bits from the saved flag first. The whole snapshot is then
            // copied back, which also resets the twin flags that SetDoor wrote.
            for (int n = 0; n < Level.GetByte(DoorCountAt); n++)
                if (!_twinDoor[n] && Level.GetWord(DoorsAt + TriggerSize * n) > 0)
                    SetDoor(n, _doorsBeforeSearch[n] == 1, false);
            System.MemoryExtensions.CopyTo<byte>(_doorsBeforeSearch, System.MemoryExtensions.AsSpan(Level.Image, DoorOpenAt, 40));
        }
    }

    /// <summary>
    /// Member _picker (must be 0 to 12) needs an item with code 64. chance is skill 14 plus the
    /// item quality minus 25, and the lock strength is the low 7 bits of the lock byte. The lock
    /// yields when strength &lt; roll + chance, with the roll taken from RollOneTo(10). Example:
    /// skill 30 and quality 5 give chance 10. Strength 15 needs a roll above 5, and lower rolls get
    /// RefusesText because 15 &lt; 20. Strength 20 cannot yield to any roll of 10 or less and gets
    /// BeyondSkillText.
    /// </summary>
    private bool PickLock(int lockAt)
    {
        if (_picker < 0 || _picker >= 13)
        {
            _view.Message(NoLockPicksText, 150);
            return false;
        }
        Combatant who = Battle[_picker];
        int pick = who.Items.FindIndex(s => s.Code == 64);
        if (pick < 0)
        {
            _view.Message(NoLockPicksText, 150);
            return false;
        }
        // The quality is cast to byte, so it adds between 0 and 255.
        int chance = who.Skills[14] + (byte)who.Items[pick].Quality - 25;
        int strength = Level.GetByte(lockAt) & 0x7F;
        if (strength < Battle.RollOneTo(10) + chance)
        {
            _view.Message(LockYieldsText, 150);
            // The whole byte is zeroed, including the top bit that the strength test ignores.
            Level.SetByte(lockAt, 0);
            who.SkillsUsed |= SkillUse.ArtificeSucceeded;
            return true;
        }
        _view.Message(strength < chance + 10 ? RefusesText : BeyondSkillText, 150);
        who.SkillsUsed |= SkillUse.ArtificeTried;
        return false;
    }
    private void OpenChest(int who)
    {
        // A chest is a region record. Bytes 6 and 7 are its cell, 9 the trap, 10 the trap effect,
        // 11 the item count, 12 its loot list index, and 14, 16 and 18 three money words.
        int box = RegionsAt + RegionSize * Battle[who].Chest;
        int x = Level.GetByte(box + 6), y = Level.GetByte(box + 7);
        if ((Level.CellByte(x, y, 0) & 0xF0) == 0x50)
            Level[x, y] = new BattlefieldCell(Level[x, y].Bits + 0x10);
        byte list = Level.GetByte(box + 12);
        var loot = Store.Loot;
        // A list index past the end of ChestOffsets gives offset -1 for Take, and no list is
        // written back later.
        int[] offset = { list < loot.ChestOffsets.Length ? loot.ChestOffsets[list] : -1 };
        int[] count = { Level.GetByte(box + 11) };
        var contents = new System.Collections.Generic.List<ItemStack>();
        loot.Take(contents, 0, count, offset, 1);
        var money = new Jalleren.Core.Economy.Money(
            Level.GetWord(box + 14),
            Level.GetWord(box + 16),
            Level.GetWord(box + 18));
        // The view gets the list itself. The count written back below is the list's size after the
        // view returns, so whatever is left in the list stays in the chest, while the money is
        // zeroed whatever the view does with it.
        _view.OpenLoot(who, contents, money);
        Level.SetWord(box + 14, 0);
        Level.SetWord(box + 16, 0);
        Level.SetWord(box + 18, 0);
        Level.SetByte(box + 11, contents.Count);
        LevelChanged = true;
        if (contents.Count != 0 && list < loot.ChestOffsets.Length)
            loot.ChestOffsets[list] = loot.Append(contents, contents.Count);
        _view.Recentre(Battle.ActiveMember);
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
    }
    /// <summary>
    /// The trap byte 9 is beaten when it is below skill 14 minus 10 plus a roll from RollOneTo(20).
    /// Example: skill 25 gives 15, so a trap of 20 needs a roll above 5. Success clears byte 9, and
    /// the callers then open the chest.
    /// </summary>
    private bool DisarmTrap(int who)
    {
        Combatant member = Battle[who];
        int box = RegionsAt + RegionSize * member.Chest;
        int score = member.Skills[14] - 10;
        int roll = Battle.RollOneTo(20);
        if (Level.GetByte(box + 9) < score + roll)
        {
            _view.Message(TrapDisarmedText, 150);
            member.SkillsUsed |= SkillUse.ArtificeSucceeded;
            Level.SetByte(box + 9, 0);
            return true;
        }
        _view.Message(OopsText, 60);
        member.SkillsUsed |= SkillUse.ArtificeTried;
        // A failed disarm sets the trap off at the disarmer's square.
        byte roller = Level.GetByte(box + 10);
        // Byte 10 splits into its low nibble and its high nibble times 10. For example, 0x35
        // passes 5 and 30, at the member's own square on the shown floor.
        Effects.Lands(
            member.Position.X, member.Position.Y, who,
            roller & 0x0F, (roller >> 4) * 10, who, Battle.FloorShown);
        return false;
    }
    /// <summary>
    /// When the behaviour switch is on and the member stands on another valid floor, the door and
    /// chest actions run with that floor shown, because every record offset reads the current
    /// Level. The shown floor is put back afterwards unless the action already moved it there.
    /// Stairs are left out because TakeStairsOrder switches floors on its own.
    /// </summary>
    private void DoPlaceAction(int i)
    {
        Combatant member = Battle[i];
        int? shownBefore = null;
        if (Battle.Behaviour.FixPlaceActionsOnOwnLevel
            && member.Floor != Battle.FloorShown && member.Floor >= 0 && member.Floor < _levels.Count
            && member.Place is PlaceAction.UseDoor or PlaceAction.PickDoorLock
                or PlaceAction.PickChestLock or PlaceAction.DisarmChestTrap
                or PlaceAction.DissolveLock or PlaceAction.OpenChest)
        {
            shownBefore = Battle.FloorShown;
            SwitchLevel(member.Floor);
        }
        DoPlaceActionHere(i);
        if (shownBefore is { } level && Battle.FloorShown != level) SwitchLevel(level);
    }
    /// <summary>
    /// Runs the member's queued place action. The tests are separate ifs, not else-ifs. Door
    /// records keep their lock at offset 7 and chest regions at offset 8; a successful pick or
    /// disarm goes straight on to toggling the door or opening the chest.
    /// </summary>
    private void DoPlaceActionHere(int i)
    {
        Combatant who = Battle[i];
        if (who.Place == PlaceAction.UseDoor)
        {
            ToggleDoor(who.Door, i);
            _redraw = true;
            CancelAction(i);
        }
        if (who.Place == PlaceAction.PickDoorLock)
        {
            _picker = i;
            if (PickLock(DoorsAt + TriggerSize * who.Door + 7))
            {
                ToggleDoor(who.Door, i);
                _redraw = true;
            }
            CancelAction(i);
        }
        if (who.Place == PlaceAction.PickChestLock)
        {
            _picker = i;
            if (PickLock(RegionsAt + RegionSize * who.Chest + 8))
            {
                OpenChest(i);
                _redraw = true;
            }
            CancelAction(i);
        }
        if (who.Place == PlaceAction.DisarmChestTrap)
        {
            if (DisarmTrap(i))
            {
                OpenChest(i);
                _redraw = true;
            }
            CancelAction(i);
        }
        // Dissolving needs no roll: the slot is used up and the lock is opened, with LockIsDoor
        // choosing between the door and the chest.
        if (who.Place == PlaceAction.DissolveLock)
        {
            _view.Message(EaterWaterText, 150);
            UseUpDissolveSlot(i);
            if (LockIsDoor) ToggleDoor(who.Door, i);
            else OpenChest(i);
            _redraw = true;
            CancelAction(i);
        }
        if (who.Place == PlaceAction.OpenChest)
        {
            OpenChest(i);
            _redraw = true;
            CancelAction(i);
        }
        if (who.Place == PlaceAction.Stairs)
        {
            TakeStairsOrder(i);
            CancelAction(i);
        }
        if (who.Place == PlaceAction.Leave)
        {
            // Floor -99 marks a member who has left the field; TakeExit can leave such members out
            // of its all-here check.
            who.Floor = -99;
            _redraw = true;
            who.Flags = (who.Flags & ~TacticalFlags.FollowingOrders) | TacticalFlags.LeftField;
            ForgetTarget(i);
            CancelAction(i);
            _view.RowChanged(i);
        }
        if (who.Place == PlaceAction.TakeLoot)
        {
            OpenLootPile(i);
            CancelAction(i);
        }
    }
    public byte StairsExitBeforeTable { get; set; }
    public byte StairsBackBeforeTable { get; set; }
    /// <summary>
    /// With the party on another floor than the one shown, a paused key queues a stairs order that
    /// goes back by the StairsBack record. An unpaused key sends the leader straight back, if that
    /// record is not stale. With the party on the shown floor, a paused key with a selection queues
    /// stairs or a door. Otherwise the leader takes the stairs, or in a MoveMode other than 0 every
    /// able member takes the leader's StairsExit, or the leader toggles the door.
    /// </summary>
    public void UseKey(int selected)
    {
        if (Battle.PartyFloor != Battle.FloorShown)
        {
            if (Paused)
            {
                if (Menus.On(OrdersItem.UseStairs))
                {
                    // Copying StairsBack into StairsExit makes the queued stairs order, which
                    // reads StairsExit, lead back.
                    if (selected >= 0) Battle[selected].StairsExit = Battle[selected].StairsBack;
                    else if (!Battle.Behaviour.FixStairsKeyWithoutSelection) StairsExitBeforeTable = StairsBackBeforeTable;
                    ChoosePlace(PlaceAction.Stairs);
                }
                return;
            }
            Combatant leader = Battle[Battle.Leader];
            int? shownBefore = null;
            if (leader.StairsBack != -1 && !StaleStairsRecord(Battle.Leader, leader.StairsBack))
            {
                if (Battle.Behaviour.FixLeaderStairsRecordOfShownLevel && leader.Floor != Battle.FloorShown
                    && leader.Floor >= 0 && leader.Floor < _levels.Count)
                {
                    shownBefore = Battle.FloorShown;
                    SwitchLevel(leader.Floor);
                }
                TakeExit(leader.StairsBack, Battle.Leader);
                ShowAgainAfterFix(shownBefore, Battle.Leader);
            }
            return;
        }
        if (Paused)
        {
            if (selected != -1)
            {
                if (Menus.On(OrdersItem.UseStairs)) ChoosePlace(PlaceAction.Stairs);
                else if (Menus.On(OrdersItem.UseDoor)) ChoosePlace(PlaceAction.UseDoor);
            }
            return;
        }
        int who = Battle.Leader;
        if (LeaderAway()) return;
        if (Menus.On(OrdersItem.UseStairs))
        {
            if (MoveMode == 0)
            {
                TakeExit(Battle[who].StairsExit, who);
            }
            else
            {
                int floor = Battle[who].Floor;
                // Every member is sent through the leader's exit index. Under the behaviour
                // switch, only members on the leader's floor go.
                for (int k = 0; k < 5; k++)
                    if (Battle[k].IsAble && (!Battle.Behaviour.FixLeaderKeysOnOtherLevel || Battle[k].Floor == floor))
                        TakeExit(Battle[who].StairsExit, k);
            }
        }
        else if (Menus.On(OrdersItem.UseDoor))
        {
            ToggleDoor(Battle[who].Door, who);
            _view.MapChanged();
        }
        CancelAction(who);
    }
    public void OpenKey(int selected)
    {
        if (!Menus.On(OrdersItem.OpenChest)) return;
        if (Paused)
        {
            if (selected != -1) ChoosePlace(PlaceAction.OpenChest);
            return;
        }
        if (LeaderAway()) return;
        int who = Battle.Leader;
        OpenChest(who);
        _view.MapChanged();
        CancelAction(who);
    }

    // While paused, the key answers the parry of a selected member
    // first; otherwise it picks the lock of the door or chest at hand.
    public bool PickKey(int selected)
    {
        if (Paused)
        {
            if (Menus.On(AttackItem.Parry) && selected != -1) return true;
            if (Menus.On(OrdersItem.PickLock))
                ChoosePlace(LockIsDoor ? PlaceAction.PickDoorLock : PlaceAction.PickChestLock);
            return false;
        }
        if (!Menus.On(OrdersItem.PickLock) || LeaderAway()) return false;
        int who = Battle.Leader;
        _picker = who;
        if (LockIsDoor)
        {
            if (PickLock(DoorsAt + TriggerSize * Battle[who].Door + 7))
            {
                ToggleDoor(Battle[who].Door, who);
                _view.MapChanged();
            }
        }
        else if (PickLock(RegionsAt + RegionSize * Battle[who].Chest + 8))
        {
            OpenChest(who);
            _view.MapChanged();
        }
        CancelAction(who);
        return false;
    }
    /// <summary>
    /// While paused, dissolving takes priority over disarming when both are on. Unpaused, the
    /// leader dissolves the lock or disarms the trap, and a chest opens only after a dissolve or a
    /// successful disarm.
    /// </summary>
    public void DissolveKey(int selected)
    {
        if (Paused)
        {
            if (Menus.On(OrdersItem.DissolveLock)) ChoosePlace(PlaceAction.DissolveLock);
            else if (Menus.On(OrdersItem.DisarmTrap)) ChoosePlace(PlaceAction.DisarmChestTrap);
            return;
        }
        if (LeaderAway()) return;
        int who = Battle.Leader;
        if (Menus.On(OrdersItem.DissolveLock))
        {
            _view.Message(EaterWaterText, 150);
            if (Battle.Behaviour.FixDissolveKeyMember) UseUpDissolveSlot(who);
            else ConsumeSlotAsOriginal((sbyte)selected, Battle[0].DissolveSlot & 0xFF);
            if (LockIsDoor)
            {
                ToggleDoor(Battle[who].Door, who);
                _view.MapChanged();
                // The door path cancels and returns here so CancelAction is not reached twice.
                CancelAction(who);
                return;
            }
            OpenChest(who);
            _view.MapChanged();
        }
        else if (Menus.On(OrdersItem.DisarmTrap) && DisarmTrap(who))
        {
            OpenChest(who);
            _view.MapChanged();
        }
        CancelAction(who);
    }

    /// <summary>
    /// Takes member i through its StairsExit. The member's floor may be shown first so the exit
    /// record is read from that floor, and ShowAgainAfterFix restores the earlier view unless the
    /// party has followed the member.
    /// </summary>
    private void TakeStairsOrder(int i)
    {
        Combatant who = Battle[i];
        if (StaleStairsRecord(i, who.StairsExit)) return;
        int? shownBefore = null;
        if (Battle.Behaviour.FixStairsRecordOfShownLevel && who.Floor != Battle.FloorShown
            && who.Floor >= 0 && who.Floor < _levels.Count)
        {
            shownBefore = Battle.FloorShown;
            SwitchLevel(who.Floor);
        }
        TakeExit(who.StairsExit, i);
        ShowAgainAfterFix(shownBefore, i);
    }
    /// <summary>
    /// False whenever the behaviour switch is off; otherwise true when the leader stands on a floor
    /// other than the one shown.
    /// </summary>
    private bool LeaderAway() => Battle.Behaviour.FixLeaderKeysOnOtherLevel
            && Battle[Battle.Leader].Floor != Battle.FloorShown;

    // Places a fighter whose arrival square was taken: first around the
    // stairs that lead back to the floor left, then around any other
    // stairs, then around an able member on the same floor.
    private void PlaceAfterFailedArrival(int who, int from)
    {
        // The first pass tries only stairs whose destination byte 6 is the floor just left; the
        // second pass tries all the others. Each spot is the centre of the trigger box, with
        // integer halves. Example: a box at (100,40) of size 9 by 4 gives (104,42). The facing is
        // the low 3 bits of byte 12.
        int count = Level.GetByte(StairsCountAt);
        for (int pass = 0; pass < 2; pass++)
            for (int n = 0; n < count; n++)
            {
                int trigger = StairsAt + TriggerSize * n;
                if (pass == 0 == ((sbyte)Level.GetByte(trigger + 6) == from))
                {
                    var spot = new MapPoint(
                        Level.GetWord(trigger) + Level.GetByte(trigger + 4) / 2,
                        Level.GetWord(trigger + 2) + Level.GetByte(trigger + 5) / 2);
                    if (PlaceAround(who, spot, Level.GetByte(trigger + 12) & 7))
                        return;
                }
            }
        // The last resort is any other able member on the same floor, using that member's facing
        // masked to an even value.
        for (int k = 0; k < 5; k++)
            if (k != who && Battle[k].IsAble && Battle[k].Floor == Battle[who].Floor
                && PlaceAround(who, Battle[k].Position, Battle[k].Facing & 6))
                return;
    }

    // A stale stairs byte is an index outside the level's records, and
    // the key and the order would take it as a real exit.
    private bool StaleStairsRecord(int who, int n)
    {
        int floor = Battle[who].Floor;
        return Battle.Behaviour.FixStaleStairsBackRecord && floor >= 0 && floor < _levels.Count
            && (n < 0 || n >= _levels[floor].GetByte(StairsCountAt));
    }

    /// <summary>
    /// Switches back only when the member did not end up on the party's floor and the view has not
    /// already returned.
    /// </summary>
    private void ShowAgainAfterFix(int? shownBefore, int who)
    {
        if (shownBefore is { } level && Battle.PartyFloor != Battle[who].Floor && Battle.FloorShown != level)
            SwitchLevel(level);
    }

    /// <summary>
    /// Moves member who through stairs record n of the current level. The record is copied before
    /// anything changes, because SwitchLevel below replaces Level. Nothing happens when the record
    /// would run past the image or its destination byte 6 is not a loaded floor.
    /// </summary>
    private void TakeExit(int n, int who)
    {
        if (n < 0 || StairsAt + TriggerSize * (n + 1) > Level.Image.Length) return;
        int shown = Battle.FloorShown;
        int from = Battle[who].Floor;
        int exitAt = StairsAt + TriggerSize * n;
        var record = System.MemoryExtensions.AsSpan(Level.Image, exitAt, TriggerSize).ToArray();
        if ((sbyte)record[6] < 0 || (sbyte)record[6] >= _levels.Count) return;
        // Byte 7 is a wall-group mark. Writing 0xFF consumes it, so it fires once; the old value
        // is either kept in _unsavedLevelBytes or the level is marked changed, depending on the
        // behaviour switch.
        sbyte from1 = (sbyte)Level.GetByte(exitAt + 7);
        if (from1 != -1 && !Battle.Behaviour.FixStairsWallMarkLost)
            _unsavedLevelBytes.Add((exitAt + 7, (byte)from1));
        else if (from1 != -1) LevelChanged = true;
        Level.SetByte(exitAt + 7, 0xFF);
        int onward = (sbyte)Level.GetByte(exitAt + 6);
        Battle[who].Floor = onward;
        // The party moves on only when no able member is left behind.
        bool allHere = true;
        // Only the five party slots count.
        for (int k = 0; k < 5; k++)
            if (Battle[k].IsAble && Battle[k].Floor != onward
                && (!Battle.Behaviour.FixExitedMemberStrandsTheRest || Battle[k].Floor != -99))
                allHere = false;
        if (allHere)
        {
            Battle.PartyFloor = onward;
            // LeaveLevel runs before SwitchLevel, while FloorShown is still the floor being left,
            // which is where it files any stored enemy group.
            LeaveLevel(who, record);
            Battle.RealCombat = false;
        }
        SwitchLevel(onward);
        if (from1 != -1)
        {
            // The wall group the stairs were marked with opens on arrival.
            LevelChanged = true;
            OpenGroupBit(onward, from1);
            // These cell edits happen after the switch, so they land on the destination floor.
            foreach (var (x, y) in WallGroup(from1))
                Level.SetCellByte(x, y, 3, Level.CellByte(x, y, 3) & ~0x80);
        }
        // Bytes 8 to 11 are two little-endian signed shorts and byte 12 is the facing. Example: 2C
        // 01 50 00 gives (300,80).
        var spot = new MapPoint(
            (short)(record[8] | record[9] << 8),
            (short)(record[10] | record[11] << 8));
        if (!PlaceAround(who, spot, record[12]) && Battle.Behaviour.FixStairsArrivalWithoutPlace)
            PlaceAfterFailedArrival(who, from);
        if (Battle.PartyFloor == onward) _view.Recentre(who);
        else SwitchLevel(shown);
        Battle[who].Action = CombatAction.None;
        ForgetTarget(who);
        // Byte 13 becomes the member's way back, which UseKey and StaleStairsRecord read later.
        Battle[who].StairsBack = (sbyte)record[13];
    }
    // The party crossed a floor. Enemies that follow it are gathered to
    // start again after a delay; otherwise those still standing, less
    // the ones that retreat, are stored as an activation of the floor
    // left, with the purse, and their slots are freed.
    private void LeaveLevel(int who, byte[] exit)
    {
        // following is indexed by animation slot 0 to 6; EnemyFollows returns a floor bitmask, and
        // it is tested against PartyFloor, which TakeExit has already set to the new floor.
        bool[] following = new bool[7];
        int standing = 0;
        bool anyFollows = false;
        for (int k = 5; k < 13; k++)
        {
            Combatant a = Battle[k];
            if (!a.IsAble) continue;
            standing++;
            int s = a.AnimationSlot;
            if (s >= 0 && s < 7 && (EnemyFollows(a.AnimationSlot) & (1 << Battle.PartyFloor)) != 0)
            {
                following[a.AnimationSlot] = true;
                anyFollows = true;
            }
        }
        if (standing <= 0) return;
        MapPoint leaderAt = Battle[who].Position;
        if (anyFollows && Battle.RealCombat)
        {
            // Members of the kinds that do not follow are dropped first.
            for (int c = 0; c < 3; c++)
            {
                // Only animation slots 4 to 6 are checked; enemies in a slot with no follower are
                // removed.
                if (following[c + 4]) continue;
                for (int k = 5; k < 13; k++)
                    if (Battle[k].AnimationSlot - c == 4)
                        Battle[k].Status = Jalleren.Core.Characters.CharacterStatus.Empty;
            }
            int nearest = 9999;
            for (int k = 5; k < 13; k++)
            {
                if (!Battle[k].IsAble) continue;
                // Horizontal distance is halved before Distance is applied.
                nearest = System.Math.Min(nearest, Distance((leaderAt.X - Battle[k].Position.X) / 2,
                    leaderAt.Y - Battle[k].Position.Y));
            }
            InitialEnemySpot = (new MapPoint(
                (short)(exit[8] | exit[9] << 8),
                (short)(exit[10] | exit[11] << 8)), exit[12]);
            System.MemoryExtensions.AsSpan(exit, 0, System.Math.Min(exit.Length, InitialSpotRecord.Length))
                .CopyTo(InitialSpotRecord);
            // The delay is 60 ticks per 32 units of the nearest distance, clamped to 1 to 4 steps.
            // Example: 100 gives 3, so 180 ticks; 10 gives 1, so 60 ticks.
            DelayedStartAt = (ushort)(System.Math.Clamp(nearest / 32, 1, 4) * 60 + Clock);
            WavesEnabled = false;
            DelayedStart = true;
            ActivationsEnabled = false;
            GatherLoot();
            Battle.RealCombat = false;
            return;
        }
        var counts = new int[7];
        var classes = new int[7];
        // Slot 4's kind stays -1 when nothing stands there, while slots 5 and 6 default to 0.
        classes[4] = -1;
        // weakest ends up as the standing enemy nearest the leader; the stored group is placed
        // there.
        int engaged = 0, endurance = 0, weakest = -1, nearest2 = 9999;
        for (int k = 5; k < 13; k++)
        {
            Combatant a = Battle[k];
            if (!a.IsAble) continue;
            engaged += a.Endurance;
            endurance += a.MaximumEndurance;
            int d = Distance((leaderAt.X - a.Position.X) / 2, leaderAt.Y - a.Position.Y);
            if (d < nearest2) { nearest2 = d; weakest = k; }
        }
        int average = endurance / standing;
        // retreat is the number standing minus how many full-strength fighters the current
        // endurance is worth, rounded. Example: four enemies with maximum 20 each give an average
        // of 20; 30 endurance left gives (10 + 30) / 20 = 2, so two retreat.
        int retreat = average == 0 ? 0 : standing - (average / 2 + engaged) / average;
        if (retreat > 0)
        {
            standing -= retreat;
            int weakest2 = 5;
            while (true)
            {
                // Each pass removes the enemy with the lowest endurance percentage that does not
                // end the battle when killed.
                int fewest = 999;
                for (int k = 5; k < 13; k++)
                {
                    Combatant a = Battle[k];
                    if (!a.IsAble) continue;
                    int percent = a.MaximumEndurance == 0 ? 0 : 100 * a.Endurance / a.MaximumEndurance;
                    if (percent < fewest && !a.EndsBattleWhenKilled)
                    {
                        fewest = percent;
                        weakest2 = k;
                    }
                }
                Battle[weakest2].Status = Jalleren.Core.Characters.CharacterStatus.Empty;
                if (--retreat <= 0) break;
            }
        }
        if (standing <= 0) return;
        for (int k = 5; k < 13; k++)
        {
            Combatant a = Battle[k];
            if (!a.IsAble) continue;
            int s = a.AnimationSlot;
            if (s >= 0 && s < 7)
            {
                classes[a.AnimationSlot] = EnemyKindOfSlot(a.AnimationSlot);
                counts[a.AnimationSlot]++;
            }
        }
        var group = new EnemyGroup
        {
            X = (short)Battle[weakest].Position.X,
            Y = (short)Battle[weakest].Position.Y,
            Spread = 16,
            HasReinforcements = 0,
            Room = -1,
            Florins = Purse.Florins,
            Groschen = Purse.Groschen,
            Pfennigs = Purse.Pfennigs
        };
        for (int c = 0; c < 3; c++)
        {
            group.Kinds[c] = (sbyte)classes[c + 4];
            group.Counts[c] = (sbyte)counts[c + 4];
        }
        // The group carries the kinds and counts of slots 4 to 6 and the current purse, so it can
        // be placed again later as an activation of this floor.
        Activations[Battle.FloorShown].Add(group);
        LevelChanged = true;
        WavesEnabled = false;
        for (int k = 5; k < 13; k++) Battle[k].Status = Jalleren.Core.Characters.CharacterStatus.Empty;
        FreeEnemySlots();
    }

    /// <summary>
    /// Fight number 73 selects the second code of each pair.
    /// </summary>
    private static string BreathCode(byte fight) => fight != 73 ? "PC" : "P7";
    private static string ClawCode(byte fight) => fight != 73 ? "CD" : "D7";
    private void ResetDragonFight()
    {
        Battle.DragonBlowCount = 1;
        Battle.DragonBreathInterval = 3;
        Battle.DragonFight = 0;
    }
    private void DragonWeaponForFight(int si)
    {
        if (Battle.DragonFight != 0 && si == 5) Battle.DragonWeaponCode = ClawCode(Battle.DragonFight);
    }
    /// <summary>
    /// A UseItem action takes a target from Scaled(5) at once. Otherwise up to 11 tries look for an
    /// Able member with a melee action, and finding one raises the breath interval to 6. The outer
    /// loop repeats only when a chosen target is not Able, which only the UseItem branch can
    /// produce.
    /// </summary>
    private void DragonPicksVictim(Combatant c)
    {
        do
        {
            if (c.Action == CombatAction.UseItem) c.Target = (sbyte)Scaled(5);
            else
            {
                c.Target = -1;
                for (int attempt = 0; attempt <= 10; attempt++)
                {
                    int other = Scaled(5);
                    if (Battle[other].Status == Jalleren.Core.Characters.CharacterStatus.Able
                        && (Battle[other].Action & CombatAction.Melee) != 0)
                    {
                        c.Target = (sbyte)other;
                        Battle.DragonBreathInterval = 6;
                        break;
                    }
                }
            }
        } while (c.Target != -1 && Battle[c.Target].Status != Jalleren.Core.Characters.CharacterStatus.Able);
        c.SpriteFacing = Scaled(4) + 1;
    }
    private void DragonMayBreathe(Combatant c)
    {
        // Breathes when the blow count is a multiple of the interval and the battle is still
        // running. Example: count 6 with interval 3 breathes; after a melee victim the interval is
        // 6, so only every sixth blow does.
        if (Battle.DragonBlowCount % Battle.DragonBreathInterval != 0 || Battle.Result != BattleResult.Running) return;
        SlotWeapons[5] = BreathCode(Battle.DragonFight);
        c.Action = CombatAction.UseItem;
        c.Spell = 8;
        c.SpellPower = 50;
    }
    /// <summary>
    /// Does nothing while the dragon (slot 5) already has any attack, parry or item action.
    /// Otherwise it starts a standard attack now with the claw code, turns on real combat, sets the
    /// surrender item to state 1, retries the combat box in 300 ticks and calls JoinFight for all
    /// 13 slots.
    /// </summary>
    private void DragonTurn()
    {
        Combatant c = Battle[5];
        if ((c.Action
             & (CombatAction.Melee | CombatAction.Berserk | CombatAction.Vulnerable | CombatAction.Standard
                | CombatAction.Parry | CombatAction.Missile | CombatAction.UseItem)) != 0) return;
        c.Action = CombatAction.StandardAttack;
        c.EngageAt = Clock;
        c.State = ActionState.Ready;
        SlotWeapons[5] = ClawCode(Battle.DragonFight);
        Battle.RealCombat = true;
        Menus.Set(OrdersItem.Surrender, 1);
        CombatBoxRetryAt = (ushort)(Clock + 300);
        for (int k = 0; k < 13; k++) JoinFight(k);
    }

    public bool LockIsDoor { get; private set; }

    public bool NextToPile { get; private set; }

    public (int OpensAtMinutes, int OpensAtTicks, int DaysUpToThen, int MinutesSlept) AlarmTrigger
    {
        get => ProgramMemory.AlarmTrigger;
        set => ProgramMemory.AlarmTrigger = value;
    }

    public System.Collections.Generic.IReadOnlyList<ushort> StaleFlags { get; set; }

    public (byte[] Floor, byte[] Spot)? StalePaths { get; set; }

    public byte[] StaleVariables { get; set; }

    private BattlefieldStore Store => Field.Store;

    /// <summary>
    /// Half-open test: a box at x 10 with width 4 holds x from 10 to 13.
    /// </summary>
    private static bool Inside(MapPoint p, int x, int y, int w, int h) =>
        x <= p.X && p.X < x + w && y <= p.Y && p.Y < y + h;
    /// <summary>
    /// Reads the trigger box layout also used by the stairs records: X and Y words at offsets 0 and
    /// 2, and width and height bytes at 4 and 5.
    /// </summary>
    private (int X, int Y, int W, int H) Box(int at) =>
        (Level.GetWord(at), Level.GetWord(at + 2), Level.GetByte(at + 4), Level.GetByte(at + 5));
}
