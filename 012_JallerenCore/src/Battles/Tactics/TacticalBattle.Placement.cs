/*
 * Turns the order-menu state into orders for the combatants and puts combatants on the
 * battlefield. LeaveOrderMode reads the shared fields OrderAction, OrderSpot, CursorTarget,
 * _targetChosen and _adjacent, which GroupCursor and RefreshTargetCursor also write. It writes the
 * order onto the selected combatant, or into ActionBeforeRecords and PlaceOrder when nobody is
 * selected, and then resets that state; CancelOrder resets it without giving an order. PlaceParty,
 * PlaceInitialEnemies and PlaceEnemies try fixed offsets or up to 500 random spots that must be
 * free and in line of sight, and the party placements clear the furniture around the spot once if
 * every try fails. PlaceEnemies shares enemy animation slots 5 and 6 between kinds and adds an
 * encounter's coins through AddMoney.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>One fight being played, end to end.</summary>
public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>Leaves order mode.</summary>
    public void LeaveOrderMode()
    {
        // A Selected of -1 means no combatant is chosen, so the order is filed by
        // LeaveWithNobodySelected and not written onto a combatant.
        if (Selected == -1)
        {
            LeaveWithNobodySelected();
            return;
        }

        int who = Selected;
        Combatant c = Battle[who];
        MapPoint spot = OrderSpot;
        void Give()
        {
            // An OrderAction of 1024 is a place order: the combatant drops its action and takes
            // the low and high bytes of PlaceOrder as its place action.
            if (OrderAction == 1024)
            {
                c.Action = CombatAction.None;
                c.Place = (PlaceAction)PlaceOrder;
                c.Flags &= ~TacticalFlags.FleeAttempted;
                return;
            }
            // A CursorTarget of -3 comes from GroupCursor when the leader could not stand on the
            // spot, and TargetBlocked comes from RefreshTargetCursor when the missile line is
            // blocked; either one drops the order.
            if (CursorTarget == -3 || Cursor == OrderCursor.TargetBlocked) return;
            // An X of 0 means no spot was chosen, which is how CancelOrder clears OrderSpot.
            if (spot.X != 0) c.Destination = CursorPoint = spot;
            // With no menu action chosen, the combatant's current action is used, so the bit tests
            // below still have a value to check.
            if (OrderAction == -1) OrderAction = (ushort)c.Action;
            // FleeAttempted is cleared only when every bit of the mask 0x01BE is set in the
            // action.
            if ((OrderAction & 0x01BE) == 0x01BE) c.Flags &= ~TacticalFlags.FleeAttempted;
            // Below 1 the target is the ground. Only -2, a free spot from GroupCursor, gives an
            // order; 0, -1 and other negatives end Give with nothing changed.
            if (CursorTarget < 1)
            {
                if (CursorTarget != -2) { return; }
                if (OrderAction != 0x100)
                {
                    // In a real fight, while the shown floor is not the party's floor, a walk
                    // order is refused with a message. GiveToRecordBeforeCombatants makes the same
                    // check.
                    if (Battle.RealCombat && Battle.PartyFloor != Battle.FloorShown) { _view.Message(1610, 150); return; }
                    if (_targetChosen || spot.X != 0)
                    {
                        // A saved path is handed over only when a target or spot was picked, and
                        // PathIndex restarts it from its first step.
                        GiveSavedPath(who);
                        c.PathIndex = 0;
                    }

                    // Walk (or skirmish): to where the hero pointed.
                    Battle.ActiveMember = who;
                    c.Destination = spot;
                    c.Target = -1;
                    c.Moving = true;
                    c.Action = CombatAction.Walk;
                    c.State = ActionState.Idle;
                    c.Exchange = Exchange.None;
                    c.QueuedStep = -1;
                    // Repathing is due 30 ticks after the order clock, and the value wraps as a
                    // ushort.
                    c.RepathAt = (ushort)(_orderClock + 30);
                    return;
                }
                else
                {
                    // Throw a potion at the spot: the thrower stands still.
                    c.Moving = false;
                    // The thrower's animation slot gets the weapon code "PT", as a class 2 enemy
                    // gets in PlaceEnemies. No State is set on this branch.
                    SlotWeapons[c.AnimationSlot] = "PT";
                    c.Spell = _throwPotion;
                    c.SpellPower = _throwQuality;
                    c.Action = CombatAction.UseItem;
                    c.Destination = spot;
                    c.Target = -1;
                    c.EngageAt = _orderClock;
                }
            }
            else
            {
                // Here the target is a combatant index. Action 0x80 becomes a Missile shot and
                // 0x100 becomes a UseItem throw, and both are made without moving.
                if (OrderAction == 0x80 || OrderAction == 0x100)
                {
                    c.Moving = false;
                    if (OrderAction == 0x80)
                    {
                        // The missile shot readies the combatant's ReadiedWeapon with mode 0x80,
                        // the same mode PlaceEnemies passes for missile kinds.
                        ReadyWeapon(who, c.ReadiedWeapon, 0x80);
                        c.Target = (sbyte)CursorTarget;
                        c.Action = CombatAction.Missile;
                        c.Flags |= TacticalFlags.ShotSkipped;
                    }
                    else
                    {
                        SlotWeapons[c.AnimationSlot] = "PT";
                        c.Spell = _throwPotion;
                        c.SpellPower = _throwQuality;
                        c.Action = CombatAction.UseItem;
                        c.Target = (sbyte)CursorTarget;
                    }
                    c.EngageAt = _orderClock;
                }
                else
                {
                    // Any other action needs melee reach, so a path is given only when the target
                    // is not already adjacent.
                    if (_targetChosen || spot.X != 0)
                    {
                        if (!_adjacent) GiveSavedPath(who);
                    }
                    ReadyWeapon(who, c.DefaultWeapon, 0);
                    c.Target = (sbyte)CursorTarget;
                    // When no target was chosen with the cursor, the action is kept only if it has
                    // bit 0x02. Otherwise Give returns without making the combatant Ready.
                    if (!_targetChosen)
                    {
                        if ((OrderAction & 0x02) != 0x02)
                        {
                            return;
                        }
                        c.Action = (CombatAction)OrderAction;
                    }
                    else if (!_adjacent)
                    {
                        c.Moving = true;
                        c.PathIndex = 0;
                        c.Action = CombatAction.Walk;
                        Battle.ActiveMember = who;
                        if ((OrderAction & 0x02) == 0x02) c.QueueOrder((CombatAction)OrderAction);
                        return;
                    }
                    else c.Action = (CombatAction)OrderAction;
                }
                // Ready is reached by missile shots, potions thrown at a combatant and melee
                // actions that start at once; the walk, ground-throw and early-return branches
                // never get here.
                c.State = ActionState.Ready;
            }
        }
        // Give runs only if an action, a target or a spot was chosen. The lines after it always
        // end order mode and clear all of its shared state.
        if (OrderAction != -1 || _targetChosen || spot.X != 0) Give();
        c.Selected = false;
        _orderMode = false;
        CursorKeysOn = false;
        _view.RowChanged(-1);
        OrderAction = -1;
        Cursor = OrderCursor.None;
        Selected = -1;
        CursorTarget = -1;
        ResetOrderMenu();
    }
    /// <summary>
    /// Reads and writes ProgramMemory.ActionBeforeRecords directly, so the record is kept in that
    /// store and not in this object.
    /// </summary>
    private int ActionBeforeRecords
    { get { return ProgramMemory.ActionBeforeRecords; } set { ProgramMemory.ActionBeforeRecords = value; } }
    /// <summary>
    /// Mirrors the cursor update Give makes, then files the order only while the
    /// FixLeaveOrderModeWithoutSelection behaviour is off. With it on, the order is dropped. Unlike
    /// LeaveOrderMode, it leaves Selected untouched.
    /// </summary>
    private void LeaveWithNobodySelected()
    {
        CursorKeysOn = false;
        MapPoint spot = OrderSpot;
        if (OrderAction != -1 || _targetChosen || spot.X != 0)
        {
            // These are the same conditions under which Give moves CursorPoint: not a place order,
            // the target not blocked and a spot chosen.
            if (OrderAction != 1024 && CursorTarget != -3 && Cursor != OrderCursor.TargetBlocked
                && spot.X != 0)
                CursorPoint = spot;
        }
        if (!Battle.Behaviour.FixLeaveOrderModeWithoutSelection)
            GiveToRecordBeforeCombatants(spot);
        _orderMode = false;
        _view.FramesOfNobodyDrawn();
        _view.RowChanged(-1);
        OrderAction = -1;
        Cursor = OrderCursor.None;
        CursorTarget = -1;
        ResetOrderMenu();
    }
    /// <summary>Files the order given with nobody selected into the record
    /// kept before the combatants.</summary>
    private void GiveToRecordBeforeCombatants(MapPoint spot)
    {
        // Nothing was chosen, so nothing is recorded.
        if (OrderAction == -1 && !_targetChosen && spot.X == 0)
            return;
        // A place order empties the record and clears bit 0x10 of PauseByte, the bit that
        // CancelOrder restores from _fleeBefore.
        if (OrderAction == 1024)
        {
            ActionBeforeRecords = 0;
            PauseByte &= 0xEF;
            return;
        }
        if (CursorTarget == -3 || Cursor == OrderCursor.TargetBlocked) return;
        // With no menu action, the action already stored in the record is reused, just as Give
        // falls back to the combatant's action.
        int action = OrderAction == -1 ? ActionBeforeRecords : OrderAction;
        if ((action & 0x01BE) == 0x01BE) PauseByte &= 0xEF;
        // The party-wide timing and exchange fields are kept on combatant 12.
        Combatant party = Battle[12];
        if (CursorTarget >= 1)
        {
            if (action == 0x80)
            {
                ActionBeforeRecords = 0x80;
                // MovingBeforeTable(0) sets the high byte of PlaceOrder to 0, which marks a
                // standing order here; walking orders below set it to 1.
                MovingBeforeTable(0);
                // Bit 0x02 of PauseByte is set only for the missile order, not for the potion
                // throw below.
                PauseByte |= 0x02;
                party.RepathAt = _orderClock;
                party.Exchange = Exchange.Placed;
                return;
            }
            if (action == 0x100)
            {
                ActionBeforeRecords = 0x100;
                MovingBeforeTable(0);
                party.RepathAt = _orderClock;
                party.Exchange = Exchange.Placed;
                return;
            }
            // As in Give, an untargeted action is recorded only if it has bit 0x02.
            if (!_targetChosen)
            {
                if ((action & 0x02) == 0x02)
                {
                    ActionBeforeRecords = action;
                    party.Exchange = Exchange.Placed;
                }
                return;
            }
            // A target out of reach records 1 and sets the PlaceOrder high byte to 1, as a walk
            // does, and leaves Exchange as it is.
            if (!_adjacent) { ActionBeforeRecords = 1; MovingBeforeTable(1); return; }
            ActionBeforeRecords = action;
            party.Exchange = Exchange.Placed;
            return;
        }
        // For ground orders only the free spot (-2) is recorded.
        if (CursorTarget != -2) return;
        if (action == 0x100)
        {
            ActionBeforeRecords = 0x100;
            MovingBeforeTable(0);
            party.RepathAt = _orderClock;
            party.Exchange = Exchange.Placed;
            return;
        }
        // This is the same floor check and message as the walk branch of Give.
        if (Battle.RealCombat && Battle.PartyFloor != Battle.FloorShown)
        { _view.Message(UseStairsText, 150); return; }
        ActionBeforeRecords = 1;
        MovingBeforeTable(1);
        party.Exchange = Exchange.None;
        // The party keeps going until 30 ticks after the order clock; the value wraps as a ushort.
        party.GiveUpUntil = (ushort)(_orderClock + 30);
    }
    /// <summary>Sets the high byte of the place order.</summary>
    private void MovingBeforeTable(int value)
        => PlaceOrder = (short)((PlaceOrder & 0x00FF) | (value << 8));
    /// <summary>Esc instead of the key after the menu: back out, nothing made.</summary>
    public void CancelOrder()
    {
        OrderAction = -1;
        // Clearing X makes the later checks treat the spot as not chosen.
        OrderSpot = OrderSpot with { X = 0 };
        if (Selected != -1)
        {
            Combatant s = Battle[Selected];
            // Bit 0x1000 of the flags is put back to what _fleeBefore says, which undoes any flag
            // change made while the order was being set up.
            s.Flags = (TacticalFlags)(_fleeBefore
                ? (ushort)s.Flags | 0x1000 : (ushort)s.Flags & ~0x1000);
            s.Selected = false;
        }
        else if (!Battle.Behaviour.FixEscapeWithoutSelectionPauseByte)
            PauseByte = (byte)((PauseByte & ~0x10) | (_fleeBefore ? 16 : 0));
        _orderMode = false;
        _targetChosen = false;
        _view.RowChanged(-1);
        Cursor = OrderCursor.None;
        CursorTarget = -1;
        Selected = -1;
        ResetOrderMenu();
    }
    /// <summary>Pauses or resumes the battle, the way the hero does it.</summary>
    public void TogglePause()
    {
        // While the battle is running, it pauses and sets the Resume menu item to 1.
        if (Running)
        {
            Paused = true;
            Menus.Set(OrdersItem.Resume, 1);
        }
        else
        {
            // On resume, a pending order is given first through LeaveOrderMode. Then every
            // combatant's AttackRate is set to 255.
            if (Selected != -1) LeaveOrderMode();
            Paused = false;
            Menus.Set(OrdersItem.Resume, 2);
            foreach (Combatant c in Battle.Combatants) c.AttackRate = 255;
        }
    }
    private void RefreshTargetCursor()
    {
        // Only a combatant target (0 or more) has a cursor to refresh; -1, -2 and -3 are left
        // alone.
        if (CursorTarget < 0) return;
        if (!_view.CombatantInView(CursorTarget))
        { Cursor = OrderCursor.None; return; }
        if (Selected < 0) return;
        int action = (ushort)Battle[Selected].Action;
        // With no menu action, the selected combatant's current action decides whether this is a
        // missile or throw order.
        bool missileOrder = OrderAction is 0x80 or 0x100
            || (OrderAction == -1 && action is 0x80 or 0x100);
        if (missileOrder)
        {
            // Any nonzero result from LineBlocked means the line from shooter to target is
            // blocked, and LeaveOrderMode then refuses the order.
            bool blocked = Map.LineBlocked(
                Battle[Selected].Position, Battle[CursorTarget].Position,
                Selected, CursorTarget, 0x80) != 0;
            Cursor = blocked ? OrderCursor.TargetBlocked : OrderCursor.TargetFree;
        }
    }
    /// <summary>Surrender. Only in a real battle.</summary>
    public void Surrender()
    {
        // Outside real combat a surrender does nothing at all.
        if (!Battle.RealCombat) return;
        Battle.Result = BattleResult.Surrendered;
        // "the result is upgraded": a fleer turns it into Fled.
        bool fleer = false, awayElsewhere = false;
        LevelExitCards cards = Battle.ExitCards;
        Battle.ResultCard = cards.Unknown;
        // The enemy floor comes from the first able enemy in 5–12. If no enemy is able, the
        // previous EnemyFloor is kept.
        for (int k = 5; k < 13; k++) if (Battle[k].IsAble) { Battle.EnemyFloor = Battle[k].Floor; break; }
        int enemyFloor = Battle.EnemyFloor;
        for (int i = 0; i < 5; i++)
        {
            Combatant c = Battle[i];
            if (!c.IsAble) continue;
            // An able member on floor -99 turns the result into Fled. Any able member on a floor
            // other than the enemies' sets awayElsewhere.
            if (c.Floor == -99) { fleer = true; Battle.Result = BattleResult.Fled; }
            if (c.Floor != enemyFloor) awayElsewhere = true;
        }
        // The fleer case returns before the awayElsewhere case, even when both hold.
        if (fleer)
        {
            Battle.ResultCard = cards.Fled;
            for (int i = 0; i < 5; i++)
            {
                Combatant c = Battle[i];
                // Members who already left keep their status. Able or unconscious members still on
                // the field become Away.
                if (c.Floor == -99 || c.Status is not (CharacterStatus.Able or CharacterStatus.Unconscious)) continue;
                c.Status = CharacterStatus.Away;
            }
            return;
        }
        // With no fleer but members split across floors, the result becomes Running and ResultCard
        // stays Unknown. For example, with members on floors 2, 2 and 3 and enemies on 2, the two
        // on floor 2 become Away and the one on floor 3 keeps its status.
        if (awayElsewhere)
        {
            Battle.Result = BattleResult.Running;
            for (int i = 0; i < 5; i++)
            {
                Combatant c = Battle[i];
                if (c.Floor != enemyFloor || c.Status is not (CharacterStatus.Able or CharacterStatus.Unconscious)) continue;
                c.Status = CharacterStatus.Away;
            }
        }
    }
    /// <summary>The first two present enemies that wear different animation
    /// slots, for the enemy info strips.</summary>
    public System.Collections.Generic.List<int> EnemyInfoKinds()
    {
        // The list holds combatant indices, not slots. For example, enemies 5 and 6 in slot 5 and
        // enemy 7 in slot 6 give [5, 7]. No enemies give an empty list.
        System.Collections.Generic.List<int> kinds = new();
        int first = -1, second = -1;
        for (int o = 5; o < 13; o++)
        {
            Combatant c = Battle[o];
            int slot = c.AnimationSlot;
            if (c.Status == CharacterStatus.Empty || slot == first || slot == second) continue;
            if (kinds.Count == 0) first = slot; else second = slot;
            kinds.Add(o);
            if (kinds.Count == 2) break;
        }
        return kinds;
    }

    /// <summary>The kind index an animation slot wears, or -1 outside slots 0-6.</summary>
    public int EnemyKindIndex(int slot)
    {
        // The table is filled only for slots 5 and 6, by PlaceEnemies.
        if (slot < 0 || slot >= 7) return -1;
        return _slotKind[slot];
    }
    /// <summary>Sets the order that will be respected.</summary>
    public void SetMarchingOrder(System.Collections.Generic.IReadOnlyList<int> order)
    {
        // Replaces the whole order, stores its bytes, and lines the party up in single file when
        // MoveMode is 2.
        MarchingOrder.Clear();
        MarchingOrder.AddRange(order);
        StoreMarchingOrderBytes();
        if (MoveMode == 2) SingleFile();
    }

    /// <summary>Stops everybody getting on with it: no actions, no moving,
    /// no real combat, and the order menu reset.</summary>
    public void StopEverything()
    {
        // Every combatant, party or enemy, is stopped; Status and Target are left as they are.
        foreach (Combatant c in Battle.Combatants)
        {
            c.Action = CombatAction.None;
            c.Moving = false;
        }
        Battle.RealCombat = false;
        ResetOrderMenu();
    }
    /// <summary>Points the group cursor at a spot on the ground and says
    /// whether the leader could stand there.</summary>
    public void GroupCursor(MapPoint ground, bool cursorKeys = false)
    {
        // An empty marching order leaves the cursor and target unchanged.
        if (MarchingOrder.Count == 0) return;
        int leader = MarchingOrder[0];
        CursorPoint = ground;
        // The cursor lasts 1800 ticks when moved with the cursor keys and 60 otherwise; the sum
        // wraps as a ushort.
        _groupCursorUntil = (ushort)(Clock + (cursorKeys ? 1800 : 60));
        Combatant first = Battle[leader];
        int facing = first.Facing;
        // The collision test runs with the leader's Facing set to 20, and the real facing is put
        // back afterwards.
        first.Facing = 20;
        bool free = Map.Collides(leader, ground.X, ground.Y).IsFree;
        first.Facing = facing;
        // -2 and -3 are the ground-target values that LeaveOrderMode and
        // GiveToRecordBeforeCombatants read as a free or a blocked spot.
        CursorTarget = free ? -2 : -3;
        Cursor = free ? OrderCursor.Confirm : OrderCursor.GroundBlocked;
    }
    /// <summary>Keeps the group cursor for another 60 ticks.</summary>
    public void KeepGroupCursor() => _groupCursorUntil = (ushort)(Clock + 60);
    /// <summary>Drops the group cursor's target once its time is up, unless
    /// the party is in a circle.</summary>
    public void GroupCursorTimeout()
    {
        // In group travel (1) the target stays regardless of time.
        if (MoveMode != 1 && _groupCursorUntil < Clock) CursorTarget = -1;
    }
    /// <summary>Copies each party combatant back to its member.</summary>
    public void MembersFromCombat()
    {
        // Only slots 0–4 that have a member are copied back.
        for (int i = 0; i < 5; i++)
            if (Battle[i].Member != null) CombatantSetup.BackToMember(Battle[i]);
    }
    /// <summary>Hands the refreshed party members back to the fight.</summary>
    public void MembersBackToCombat()
    {
        for (int i = 0; i < 5; i++)
        {
            Combatant c = Battle[i];
            // Each party combatant with a member is refreshed from that member's current data.
            if (c.Member is not { } m) continue;
            CombatantSetup.Refresh(c, m);
            bool missileEvent = c.Action == CombatAction.Missile
                || (Selected == i && OrderAction == 0x80);
            // A member who is shooting, or is selected with a pending missile order, but now has
            // no readied weapon (-1) is made idle with its default weapon, and a pending order is
            // dropped.
            if (c.IsAble && missileEvent && c.ReadiedWeapon == -1)
            {
                c.Action = CombatAction.None;
                c.State = ActionState.Idle;
                c.Target = -1;
                ReadyWeapon(i, c.DefaultWeapon, 0);
                if (Selected == i) { OrderAction = -1; _targetChosen = false; }
            }
        }
        // After the refresh, every AttackRate is reset and the view, facings, effects, missiles
        // and target cursor are brought up to date in that order.
        foreach (Combatant f in Battle.Combatants) f.AttackRate = 0xFF;
        _view.MapChanged();
        TurnTowardTargets();
        Effects.Drawn(_view);
        RemoveArrivedMissiles();
        RefreshTargetCursor();
    }

    /// <summary>Reads the <c>;</c>-separated <c>slot:x,y</c> triples into a
    /// map, one entry per slot; no text gives no map.</summary>
    private static System.Collections.Generic.Dictionary<int, MapPoint>? ParseStaleDestinations(string? text)
    {
        // For example, "3:10,20;4:5,6" gives {3: (10,20), 4: (5,6)}. A non-numeric part makes
        // int.Parse throw, a repeated slot makes ToDictionary throw, and null or empty text gives
        // null.
        if (string.IsNullOrEmpty(text)) return null;
        return text.Split(';')
            .Select(p => p.Split(':', ','))
            .ToDictionary(p => int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                p => new MapPoint(int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture)));
    }
    /// <summary>One bit per level where enemies have been placed.</summary>
    public int EncounteredLevels { get; private set; }
    /// <summary>Where the view should start once the party is placed.</summary>
    public (int X, int Y)? ViewOrigin { get; set; }
    public bool FollowsActive { get; set; }

    /// <summary>
    /// Places the party at (x, y) facing dir: the first five in formation,
    /// the rest scattered around where the hero can see them.
    /// </summary>
    public void PlaceParty(int x, int y, int dir)
    {
        // (-1, -1) skips placement entirely, leaving every position and the view as they were.
        if (x == -1 && y == -1) { return; }
        MapPoint hero = new(x, y);
        // Only directions 0–7 set the view origin: the hero's cell (x>>5, y>>4) plus a quarter of
        // that direction's view offsets. For example, x=320 and y=160 give cell (10, 10).
        if (dir is >= 0 and < 8)
        {
            ViewOrigin =
                (ViewOffsetX[dir] / 4 + (x >> 5),
                 ViewOffsetY[dir] / 4 + (y >> 4));
        }
        FollowsActive = false;

        int[] dx, dy;
        // Five formation offsets for each facing. For dir 0, the first two stand at ±8 across and
        // the next three 8 further along y; dirs 2 and 6 are the same columns mirrored in x. Any
        // other value uses the dir 0 table.
        switch (dir)
        {
            case 0 or 1 or 7:
                dx = [-8, 8, -16, 16, 0];
                dy = [0, 0, 8, 8, 8];
                break;
            case 2:
                dx = [0, 0, -16, -16, -16];
                dy = [+5, -5, 10, -10, 0];
                break;
            case 3 or 4 or 5:
                dx = [-8, 8, -16, 16, 0];
                dy = [0, 0, -8, -8, -8];
                break;
            case 6:
                dx = [0, 0, 16, 16, 16];
                dy = [+5, -5, 10, -10, 0];
                break;
            default:
                dx = [-8, 8, -16, 16, 0];
                dy = [0, 0, 8, 8, 8];
                break;
        }
        // Able members among the first five are moved to (0,0) before any formation spot is tried.
        foreach (Combatant f in Battle.Combatants.Take(5))
            if (f.IsAble) f.Position = new MapPoint(0, 0);
        int slot = 0;
        // Each of the five spots is tried once. slot moves on only when the current member fits,
        // so a blocked spot passes that member on to the next spot. Members still unplaced after
        // five spots are scattered.
        for (int k = 0; k < 5 && slot < MarchingOrder.Count; k++)
        {
            Combatant m = Battle[MarchingOrder[slot]];
            m.SpriteFacing = m.Facing = dir;
            m.Position = new MapPoint(x + dx[k], y + dy[k]);
            if (Map.Collides(m.Index, m.Position.X, m.Position.Y).IsFree) slot++;
        }
        Map.StrictWalls = true;
        bool cleared = false;
        var residue = new BattleMap.ClipResidue();
        for (; slot < MarchingOrder.Count; slot++)
        {
            Combatant m = Battle[MarchingOrder[slot]];
            // A scattered member needs a free spot, offset by Scaled(48) and Scaled(24), in clear
            // line of sight from the hero. After more than 500 failures the furniture near the
            // hero is cleared once and the count restarts; a second run of failures leaves the
            // member on its last tried spot.
            for (int a = 1; ; a++)
            {
                int nx = Scaled(48) + x;
                int ny = Scaled(24) + y;
                m.Position = new MapPoint(nx, ny);
                if (Map.Collides(m.Index, nx, ny).IsFree
                    && Map.LineBlocked(hero, m.Position, residue: residue) == 0)
                {
                    m.SpriteFacing = m.Facing = dir;
                    break;
                }
                if (a > 500 && !cleared)
                {
                    ClearFurnitureAround(x, y);
                    cleared = true;
                    a = 0;
                }
                else if (a > 500)
                {
                    break;
                }
            }
        }

        // StrictWalls is on only while members are being scattered.
        Map.StrictWalls = false;
    }
    /// <summary>Removes the furniture from the 3x3 cells around a spot.</summary>
    private void ClearFurnitureAround(int x, int y)
    {
        // Cells are 32 wide and 16 high, so x>>5 and y>>4 give the cell under the spot.
        int cx = x >> 5;
        int cy = y >> 4;

        for (int y1 = -1; y1 <= 1; ++y1)
        {
            for (int x1 = -1; x1 <= 1; ++x1)
            {
                BattlefieldCell cell = Level[cx + x1, cy + y1];
                Level[cx + x1, cy + y1] = cell.WithFurniture(0, cell.FurnitureOrientation);
            }
        }
        // The furniture change is drawn on the next redraw.
        _redraw = true;
    }
    /// <summary>Places one combatant on a free spot around a spot, facing
    /// away from dir.</summary>
    private bool PlaceAround(int who, MapPoint spot, int dir)
    {
        int[] dx, dy;
        var c = Battle[who];
        // Free moves c onto the candidate spot as it tests it, so a failed search must put c back.
        bool Free(int l)
        {
            c.Position = new MapPoint(spot.X + dx[l], spot.Y + dy[l]);
            return Map.Collides(who, c.Position.X, c.Position.Y).IsFree;
        }
        bool Placed()
        {
            // A successful placement also makes the spot the combatant's Home.
            c.Home = c.Position;
            return true;
        }
        MapPoint back = c.Position;
        // The combatant faces opposite dir. For example, dir 0 gives 4 and dir 2 gives 6.
        c.Facing = c.SpriteFacing = (dir - 4) & 7;
        // Thirteen offsets per even direction, in rows of three 8 or 12 apart that step further
        // away from the spot.
        switch (dir)
        {
            case 0:
                dx = [0, -12, 12, 0, -12, 12, 0, -12, 12, 0, -12, 12, 12];
                dy = [0, 0, 0, -8, -8, -8, -16, -16, -16, -24, -24, -24, -32];
                break;
            case 2:
                dx = [0, 0, 0, 12, 12, 12, 24, 24, 24, 36, 36, 36, 48];
                dy = [0, -8, 8, 0, -8, 8, 0, -8, 8, 0, -8, 8, 8];
                break;
            case 4:
                dx = [0, 12, -12, 0, 12, -12, 0, 12, -12, 0, 12, -12, -12];
                dy = [0, 0, 0, 8, 8, 8, 16, 16, 16, 24, 24, 24, 32];
                break;
            case 6:
                dx = [0, 0, 0, -12, -12, -12, -24, -24, -24, -36, -36, -36, -48];
                dy = [0, 8, -8, 0, 8, -8, 0, 8, -8, 0, 8, -8, -8];
                break;
            default:
                // An odd or out-of-range dir is turned into an even one and retried. For example,
                // 1 becomes 2, 3 becomes 4 and 7 becomes 0.
                return PlaceAround(who, spot, (dir + 1) & 6);
        }
        // Party members try entries 0–11, nearest first, then random spots in sight of the spot,
        // clearing the furniture once after 500 failures. Enemies try entries 12 down to 1 and
        // never use entry 0 or a random spot.
        if (who < 5)
        {
            for (int l = 0; l < 12; ++l) if (Free(l)) return Placed();
            bool cleared = false;
            for (int tries = 1; ; ++tries)
            {
                c.Position = new MapPoint(Scaled(48) + spot.X, Scaled(24) + spot.Y);
                if (Map.Collides(who, c.Position.X, c.Position.Y).IsFree
                    && Map.LineBlocked(spot, c.Position) == 0) return Placed();
                if (tries <= 500) continue;
                if (cleared) break;
                ClearFurnitureAround(spot.X, spot.Y);
                // LevelChanged is raised because the furniture under the level was changed.
                LevelChanged = true;
                cleared = true;
                tries = 0;
            }
        }
        else
        {
            for (int l = 12; l >= 1; --l) if (Free(l)) return Placed();
        }
        // On failure, the combatant goes back to where it stood, and the caller decides what to
        // do.
        c.Position = back;
        return false;
    }
    /// <summary>
    /// Places the enemies present at the start around the initial enemy
    /// spot, on the party's level when that fix is on.
    /// </summary>
    private void PlaceInitialEnemies()
    {
        ActivationsEnabled = true;
        int? arrivalLevel = null;
        // With the fix on and the party on another valid floor, placement happens on the party's
        // floor, and the shown floor is restored afterwards.
        if (Battle.Behaviour.FixFollowersOnShownLevel
            && Battle.PartyFloor != Battle.FloorShown
            && Battle.PartyFloor >= 0 && Battle.PartyFloor < _levels.Count)
        {
            arrivalLevel = Battle.FloorShown;
            SwitchLevel(Battle.PartyFloor);
        }
        for (int i = 5; i < 13; ++i)
        {
            Combatant c = Battle[i];
            if (c.Status is not CharacterStatus.Empty)
            {
                c.Floor = Battle.FloorShown;
                // An enemy that cannot be placed is removed by making its status Empty.
                if (!PlaceAround(i, InitialEnemySpot.Item1, InitialEnemySpot.Item2)) c.Status = CharacterStatus.Empty;
            }
        }
        ActivationsAt = Clock;
        if (arrivalLevel is { } level) SwitchLevel(level);
    }
    /// <summary>Checks the activations, period.</summary>
    private bool CheckActivations()
    {
        bool placed = false;
        // Each floor has its own list of waiting enemy groups, and only the shown floor's list is
        // checked.
        System.Collections.Generic.List<EnemyGroup> activations = Activations[Battle.FloorShown];
        if (Battle.PartyFloor == Battle.FloorShown && ActivationsEnabled && Running && activations.Count != 0)
        {
            // i advances only for a group that is not triggered; a triggered group is removed, so
            // the next group moves into index i.
            for (int i = 0; i < activations.Count;)
            {
                EnemyGroup encounter = activations[i];
                int who = -1;
                // A group triggers only from a non-negative X on a cell that is not void.
                if (encounter.X >= 0 && !Level[encounter.X >> 5, encounter.Y >> 4].IsVoid)
                {
                    MapPoint spot = new(encounter.X, encounter.Y);
                    // The first able member in sight of the group's spot triggers it. Failing
                    // that, the first member closer than Skills[15] + Skills[16] does, with the x
                    // difference halved. For example, a member at (100,50) and a group at (160,50)
                    // give Distance(30, 0).
                    for (int j = 0; j < 5 && who < 0; ++j)
                    {
                        Combatant c = Battle[j];
                        if (c.IsAble && Map.LineBlocked(spot, c.Position) == 0) who = j;
                    }
                    for (int j = 0; j < 5 && who < 0; ++j)
                    {
                        Combatant c = Battle[j];
                        if (c.IsAble && Distance((encounter.X - c.Position.X) / 2, encounter.Y - c.Position.Y) < c.Skills[15] + c.Skills[16]) who = j;
                    }
                }
                if (who < 0) { ++i; continue; }
                placed = PlaceEnemies(0, encounter, who);
                activations.RemoveAt(i);
            }
        }
        // The check runs again 120 ticks later whether or not anything was placed.
        ClockPhase?.Invoke(-8);
        ActivationsAt = (ushort)(Clock + 120);
        return placed;
    }

    /// <summary>Places a group of enemies, either the activation kind or the reinforcements kind.</summary>
    private bool PlaceEnemies(int mode, EnemyGroup? encounter, int who)
    {
        MapPoint spot; int spread; sbyte[] kinds; sbyte[] counts; int dir;
        // Mode 0 places an activation group facing the member who triggered it. Any other mode
        // places a batch of the single reinforcement kind from WaveGroup, and with no WaveGroup
        // nothing is placed.
        if (mode == 0 && encounter != null)
        {
            spot = new MapPoint(encounter.X, encounter.Y);
            spread = encounter.Spread;
            kinds = encounter.Kinds;
            counts = encounter.Counts;
            dir = DirectionToward(spot, Battle[who].Position, false);
        }
        else if (WaveGroup is { } wave)
        {
            spot = new MapPoint(wave.ReinforcementX, wave.ReinforcementY);
            spread = wave.Byte15;
            kinds = new[] { wave.ReinforcementKind };
            counts = new[] { wave.ReinforcementBatch };
            dir = wave.ReinforcementFacing;
        }
        else return false;
        bool placed = false;
        List<EnemyKind> forceKinds = Field.Forces.Kinds[Battle.FloorShown];
        for (int group = 0; group < kinds.Length; ++group)
        {
            // A kind of -1, or a kind past this floor's kind list, is skipped.
            if (kinds[group] == -1 || kinds[group] >= forceKinds.Count) continue;
            EnemyKind kind = forceKinds[kinds[group]];
            for (int placedGroup = 0; placedGroup < counts[group]; ++placedGroup)
            {
                // This looks for the first empty enemy slot in 5–12. When there is none, the
                // remaining count for the kind does nothing.
                int n = System.Array.FindIndex(Battle.Combatants, 5, 8, c => c.Status == CharacterStatus.Empty);
                if (n < 0) continue;
                // The two enemy animation slots go to the first two kinds met.
                ushort identity = kind.Identity;
                int k;
                // Animation slots go to the first two kind identities met. For example, kinds A, B
                // and C in that order give A slot 5 and B slot 6, and C gets no combatant.
                if (identity == EnemySlotIdentity[0]) k = 5;
                else if (identity == EnemySlotIdentity[1]) k = 6;
                else if (EnemySlotIdentity[0] == -1) { k = 5; EnemySlotIdentity[0] = identity; }
                else if (EnemySlotIdentity[1] == -1) { k = 6; EnemySlotIdentity[1] = identity; }
                else continue;
                SlotCodes[k] = kind.Image;
                _slotKind[k] = kinds[group];
                _slotFollows[k] = kind.LevelMask;
                CombatantSetup.FromEnemy(Battle, n, kind, Battle.FloorShown, dir, k, mode == 0);
                Combatant f = Battle[n];
                f.PlacedBaseLoad = kind.BaseLoad;
                f.Appearance = kind.Appearance;
                kind.Palettes.CopyTo(f.Palettes, 0);
                f.EndsBattleWhenKilled = kind.EndsBattleWhenKilled != 0;
                f.SpellsLeft = 0;
                // All ten charges and powers are copied, but SpellsLeft counts every component
                // except index 2.
                for (int a = 0; a < 10; ++a)
                {
                    if (a != 2) f.SpellsLeft += kind.Components[a];
                    f.SpellCharges[a] = kind.Components[a];
                    f.SpellPowers[a] = kind.ComponentQualities[a];
                }
                // A missile kind prefers the other enemy slot when its appearance matches that
                // slot's identity; otherwise PreferredSlot is -1.
                if (kind.MissileFlag != 0)
                {
                    f.PreferredSlot = -1;
                    if (k == 5) { if (f.Appearance == EnemySlotIdentity[1]) f.PreferredSlot = 6; }
                    else if (f.Appearance == EnemySlotIdentity[0]) f.PreferredSlot = 5;
                }
                // Class 2 kinds get the "PT" weapon code; others ready their default weapon, or
                // their readied one for missile kinds.
                if (kind.Class != 2)
                {
                    sbyte weapon = kind.MissileFlag == 0 ? f.DefaultWeapon : f.ReadiedWeapon;
                    ReadyWeapon(n, weapon, kind.MissileFlag);
                }
                else SlotWeapons[k] = "PT";
                // The scatter box: its sides from the kind's position byte and
                // the facing, its size from the spread.
                int pos = kind.Byte27 + (dir / 2) * 3;
                // For example, Byte27 = 1 with dir 4 gives 1 + 2·3 = 7, clamped to the table's
                // range.
                pos = Math.Clamp(pos, 0, BoxSideX.Length - 1);
                int sx = BoxSideX[pos], sy = BoxSideY[pos];
                int half = spread * 2, halfY = spread;
                // A negative side moves the box back by the spread, and an odd side doubles its
                // size. For example, spread 5 with sx = -1 gives cx = spot.X - 10 and rx = 20.
                int cx = spot.X - (sx < 0 ? half : 0);
                int cy = spot.Y - (sy < 0 ? halfY : 0);
                int rx = half << (sx & 1), ry = halfY << (sy & 1);
                // The flags keep their bits 0xFE00, drop the lower nine bits and have 0x2000 and
                // 0x4000 set.
                f.Flags = (TacticalFlags)(((ushort)f.Flags & 0xFE00) | 0x2000 | 0x4000);
                f.Place = PlaceAction.None;
                f.Moving = false;
                f.QueuedStrength = f.QueuedEndurance = 0;
                f.DamageShown = 0;
                f.GaveUp = false;
                f.WasHit = false;
                f.DamageNumber = 0;
                f.State = ActionState.Idle;
                f.Action = CombatAction.None;
                f.Exchange = Exchange.Placed;
                f.WatchedFacingCount = 7;
                if (_library.Sizes(kind.Image) is { } sizes) Slots[k].SetSizes(sizes.Item1, sizes.Item2, sizes.Item3, sizes.Item4);
                f.HalfWidth = Slots[k].CombatHalfWidth;
                f.HalfHeight = Slots[k].CombatHalfHeight;
                int att;
                // The first try is the box corner, then up to 500 random spots in the box. Each
                // must be free and in line of sight of the group's spot, or the enemy is left
                // Empty.
                for (att = 0; att <= 500; att++)
                {
                    if (att == 0) f.Position = new MapPoint(cx, cy);
                    else
                    {
                        int fx = Scaled(rx) + cx;
                        int fy = Scaled(ry) + cy;
                        f.Position = new MapPoint(fx, fy);
                    }
                    if (Map.Collides(n, f.Position.X, f.Position.Y).IsFree && Map.LineBlocked(spot, f.Position) == 0) break;
                }
                if (att > 500) f.Status = CharacterStatus.Empty;
                else
                {
                    placed = true;
                    // An encounter with reinforcements enables waves, with WaveGroup set to a
                    // clone of the encounter.
                    if (mode == 0 && encounter != null && encounter.HasReinforcements == 1)
                    {
                        WavesEnabled = true;
                        WaveGroup = encounter.Clone();
                    }
                    // walking into the battle.
                    f.Pose = Pose.Reload;
                    // A placed enemy enters walking: Pose is written as Reload before
                    // SetPose(Walking), and the frame is reset to 0.
                    SetPose(n, Pose.Walking);
                    f.Frame = 0;
                    DragonWeaponForFight(n);
                }
                f.Home = f.Position;
                // A stale destination is consumed once, keyed by combatant index, even for an
                // enemy left Empty.
                if (StaleDestinations != null && StaleDestinations.Remove(n, out var stale)) f.Destination = stale;
            }
        }
        // If nothing was placed, there is no redraw, no floor bit and no money.
        if (!placed) return false;
        _redraw = true;
        Menus.Set(OrdersItem.EnemyInfo, 1);
        // One bit is set per floor on which enemies were placed.
        EncounteredLevels |= 1 << Battle.FloorShown;
        LevelChanged = true;
        // Coins come only from activation encounters, not from reinforcement waves.
        if (mode == 0 && encounter != null) Purse = AddMoney(Purse, encounter.Florins, encounter.Groschen, encounter.Pfennigs);
        return true;
    }
    private int EnemyKindOfSlot(int slot) => _slotKind[slot];
    private int EnemyFollows(int slot) => _slotFollows[slot];
    /// <summary>Adds coins to the purse, carrying 12 pfennigs to a groschen
    /// and 20 groschen to a florin.</summary>
    private static Money AddMoney(Money purse, int florins, int groschen, int pfennigs)
    {
        // Pfennigs carry first, then groschen. For example, 1f 19g 10p plus 5p gives 15p, which
        // becomes 20g 3p and then 2f 0g 3p. Negative amounts are added with no borrowing.
        int f = purse.Florins, gr = purse.Groschen, p = purse.Pfennigs + pfennigs;
        if (p >= 12) { gr += p / 12; p %= 12; }
        gr += groschen;
        if (gr >= 20) { f += gr / 20; gr %= 20; }
        f += florins;
        return new Money((short)f, (short)gr, (short)p);
    }
}
