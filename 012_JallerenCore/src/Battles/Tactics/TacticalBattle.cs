/*
 * Runs the per-tick action and AI steps of a 13-combatant tactical battle, where indices 0–4 are
 * the party and 5–12 the enemies. CombatActions walks every occupied slot and dispatches its
 * current order to Step, MeleeFrame, MissileAction, SpellAction, the push handlers and Dying, all
 * of which pace themselves by comparing ushort times against Clock. AiTick runs separately: it
 * rebuilds the symmetric reach table first, then repaths walkers whose target moved and, in real
 * combat, starts and answers melee fights. The handlers share state through the Combatant records,
 * Map collision results (LastParts, LastMask) and the _redraw flag, which CombatActions flushes to
 * the view at the end of a tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Items;

namespace Jalleren.Core.Battles.Tactics;

public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>
    /// Mask that combines the melee stance flags with the missile and item-use flags.
    /// </summary>
    const CombatAction AttackOrders = CombatAction.Melee | CombatAction.Berserk
        | CombatAction.Vulnerable | CombatAction.Standard | CombatAction.Parry
        | CombatAction.Missile | CombatAction.UseItem;

    private readonly IReadOnlyList<BattlefieldLevel> _levels;
    private readonly IAnimationLibrary _library;
    private readonly ITacticalView _view;
    private ushort _partyRethinkAt, _enemyRethinkAt;
    private int _partyRethinkSlot, _enemyRethinkSlot, _enemyRethinkInterval;
    private bool _redraw;
    private bool _tickToDraw;
    private readonly bool _keepFrame;
    /// <summary>Message number 561.</summary>
    public const int MarchingOrderRebuiltText = 561;
    /// <summary>Message number 1610.</summary>
    public const int UseStairsText = 1610;
    /// <summary>Message number 1866.</summary>
    public const int TravelAsGroupText = 1866;
    /// <summary>Message number 1928.</summary>
    public const int SingleFileText = 1928;
    /// <summary>
    /// Length of one battle tick in clock units.
    /// </summary>
    public const int TickLength = 8;

    /// <summary>Message number 6006.</summary>
    public const int SaveRulesText = 6006;
    /// <summary>Message number 1896.</summary>
    public const int TravelIndividuallyText = 1896;
    const int DoorCountAt = 8018, DoorsAt = 8020;
    const int TriggerCountAt = 8580, TriggersAt = 8582;
    const int ListCountAt = 9352, ListsAt = 9354, ListBase = 9414;
    const int StairsCountAt = 12214, StairsAt = 12216;
    const int RegionCountAt = 12300, RegionsAt = 12302, RegionSize = 44;
    const int TrapPatchesAt = 12854;
    const int ZoneCountAt = 13094, ZonesAt = 13096;
    const int FurnitureRemovalAt = 13136, WallRemovalAt = 13186;
    const int MissileTrapsAt = 12654;
    const int DoorOpenAt = 13267;

    /// <summary>
    /// One animation and action tick for all combatants. Pass 0 handles every slot. Pass 1 reruns
    /// only the slots flagged in again, which a higher-index combatant sets when it changes a
    /// lower-index one (a push, or knocking it down) after that one's turn has already run.
    /// </summary>
    void CombatActions()
    {
        bool[] again = new bool[13];
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < 13; i++)
        {
            if (pass == 1 && !again[i])
                continue;
            Combatant c = Battle[i];
            if (c.Status == CharacterStatus.Empty)
                continue;
            // The animation set selects the step offset tables and sequences that the handlers
            // below use.
            int set = AnimationSet(i);
            // A stairs order while another floor is on screen is carried out at once and cleared,
            // so no other handler runs for this slot this pass.
            if (c.Place == PlaceAction.Stairs && Battle.FloorShown != Battle.PartyFloor)
            {
                TakeStairsOrder(i);
                CancelAction(i);
            }
            else
            {
                // A finished or halted action is reset to idle walking before the flag checks
                // below, so none of them fire on stale orders.
                if (c.State == ActionState.Finished || c.Place == PlaceAction.Halt)
                {
                    CancelAction(i);
                    _view.RowChanged(i);
                    SetPose(i, Pose.Walking);
                    c.Moving = false;
                    c.State = ActionState.Idle;
                }
                if ((c.Action & CombatAction.Walk) != 0)
                    Step(i, set);
                // Melee advances only while swinging and once the frame time is reached. The other
                // handlers check their own timing.
                if ((c.Action & CombatAction.Melee) != 0 && c.State == ActionState.Swinging && c.NextFrameAt <= Clock)
                    MeleeFrame(i, set, again);
                if ((c.Action & CombatAction.Missile) != 0)
                    MissileAction(i, set);
                if ((c.Action & CombatAction.UseItem) != 0)
                    SpellAction(i, set);
                if (c.Place != PlaceAction.None)
                    DoPlaceAction(i);
                if (c.Exchange == Exchange.PushedBack)
                    PushBackStep(i, set, again);
                if (c.Exchange == Exchange.PusherFollowing)
                    PusherFollowStep(i, set);
                if (c.Status is CharacterStatus.Unconscious or CharacterStatus.Dead)
                    Dying(i, set);
            }
        }
        // Missiles move once per tick, after every combatant has had the chance to launch.
        AdvanceMissiles();
        foreach (Combatant c in Battle.Combatants)
            if (c.IsAble && c.WasHit)
            {
                // Pending damage is clamped to 42 for display and kept on screen for 150 clock
                // units. Only combatants that are still able show it.
                c.DamageNumber = Math.Min((int)c.DamageShown, 42);
                c.DamageNumberUntil = (ushort)(Clock + 150);
                c.DamageShown = 0;
                c.WasHit = false;
            }
        if (_redraw)
        {
            _view.MapChanged();
            _redraw = false;
        }
    }

    /// <summary>
    /// Takes one queued step (QueuedStep, -1 when none) once NextStepAt is reached. It leaves the
    /// combatant in place on collision and either arrives at its target or records what blocked it.
    /// </summary>
    void Step(int i, int set)
    {
        Combatant c = Battle[i];
        StepTrace?.Invoke($"step {i} clock {Clock} queued {c.QueuedStep} next {c.NextStepAt} delay {c.StepDelay} held {c.Held} wait {c.WaitSteps} moving {c.Moving} at {c.Position.X},{c.Position.Y}");
        if (c.QueuedStep == -1)
            return;
        ushort now = Clock;
        // A step time lying further ahead than one StepDelay is pulled back to now. For example,
        // with now 100, delay 8 and NextStepAt 500, 108 < 500 so the step runs at once. Comparing
        // against the truncated sum also catches a ushort clock wrap.
        if ((ushort)(c.StepDelay + now) < c.NextStepAt)
            c.NextStepAt = now;
        if (c.NextStepAt > now)
            return;
        // A held combatant does not move but keeps pushing its repath time forward.
        if (c.Held)
        {
            c.RepathAt = (ushort)(Scaled(90) + Clock + 30);
            return;
        }
        // In marching mode 2 the head of the marching order re-routes every follower before it
        // steps itself.
        if (MoveMode == 2 && MarchingOrder.Count > 0 && MarchingOrder[0] == i)
            FollowTheHead();
        if (c.WaitSteps != 0)
        {
            c.WaitSteps--;
            c.RepathAt = (ushort)(Scaled(90) + Clock + 30);
            return;
        }
        // Reports the phase to the hook with a negative code derived from the index.
        ClockPhase?.Invoke(-20 - i);
        // The next step is scheduled before the slowing check, so a slowed step still uses up its
        // delay.
        c.NextStepAt = (ushort)(c.StepDelay + Clock);
        SetPose(i, Pose.Walking);
        if (Effects.AreaCount > 0)
        {
            int slow = Effects.SlowingStrength(i);
            // When bit 0 of the speed mask for this slowing strength is clear, the step is
            // skipped. QueuedStep stays set, so it is retried at the next step time.
            if (slow != 0 && (_speedMasks[slow] & 1) == 0)
                return;
        }
        int direction = c.QueuedStep;
        // The low 4 bits give the facing used for step offsets. Bits 4–7 index the sprite facing
        // table.
        c.Facing = direction & 15;
        c.SpriteFacing = FacingOfDirection[direction >> 4 & 15];
        (MapPoint position, int frame) = (c.Position, c.Frame);
        bool moved = false;
        sbyte[] xs = Slots[set].StepX, ys = Slots[set].StepY;
        c.Position = new MapPoint(
            c.Position.X + xs[c.Facing % DartAlongY],
            c.Position.Y + ys[c.Facing % DartAlongY]);
        if (Map.Collides(i, c.Position.X, c.Position.Y).IsFree)
        {
            moved = true;
            int length = c.SequenceLength - 1;
            // Walking frames cycle through 1..length and skip 0. With SequenceLength 5, frame 4
            // becomes 4 % 4 + 1 = 1, and frame 0 becomes 1.
            c.Frame = length > 0 ? c.Frame % length + 1 : 0;
            if (c.Moving)
            {
                c.PathIndex++;
                c.RepathAt = (ushort)(Scaled(90) + Clock + 30);
                c.BlockedBy = 0;
            }
        }
        else if (c.Moving)
        {
            // Bumping into its own target counts as arriving. Position and frame are restored, and
            // the combatant is made ready to strike at once.
            if (c.Target != -1 && Map.LastParts[c.Target] != 0)
            {
                c.Position = position;
                c.Frame = frame;
                moved = true;
                Arrive(i);
                c.EngageAt = Clock;
                c.State = ActionState.Ready;
            }
            else
                c.BlockedBy = Map.LastMask & 8191;
        }
        if (!moved)
            (c.Position, c.Frame) = (position, frame);
        // The queued step is consumed whether or not the move succeeded.
        c.QueuedStep = -1;
    }

    /// <summary>
    /// Gives each follower in the marching order a path to the position of the one ahead of it and
    /// starts it walking. Followers with no path found keep their old orders.
    /// </summary>
    void FollowTheHead()
    {
        for (int j = 1; j < MarchingOrder.Count; j++)
        {
            Combatant ahead = Battle[MarchingOrder[j - 1]], behind = Battle[MarchingOrder[j]];
            behind.Destination = ahead.Position;
            behind.Target = (sbyte)ahead.Index;
            if (FindPath(behind.Index))
            {
                GivePath(behind.Index);
                behind.PathIndex = 0;
                behind.RepathAt = (ushort)(Scaled(60) + Clock + 30);
                behind.Moving = true;
                behind.Action = CombatAction.Walk;
                // A path entry of 255 ends the path, so nothing is queued.
                behind.QueuedStep = behind.Path[behind.PathIndex] == 255
                    ? -1 : behind.Path[behind.PathIndex];
            }
        }
        if (!Battle.RealCombat)
            _view.RowChanged(-1);
    }

    /// <summary>
    /// Advances one melee swing frame. On the last frame it resolves the blow: a miss, a strike
    /// with no target, a knockback, or plain damage.
    /// </summary>
    void MeleeFrame(int i, int set, bool[] again)
    {
        Combatant c = Battle[i];
        c.NextFrameAt = (ushort)(c.FrameDelay + Clock);
        SetPose(i, Pose.Fighting);
        c.Frame++;
        // Party members (index below 5) are credited with weapon use on every frame. The hit
        // credit is added only when a blow resolves.
        if (i < 5)
            c.SkillsUsed |= SkillUse.HandWeapon;
        if (c.Frame != c.SequenceLength - 1)
            return;
        if (Battle.DragonFight != 0 && i == 5)
            DragonMayBreathe(c);
        sbyte target = c.Target;
        // Any exchange other than HeavyHit or Lighter is a swing that lands nothing: it plays a
        // sound and the attacker readies again.
        if (c.Exchange is not (Exchange.HeavyHit or Exchange.Lighter))
        {
            _view.Sound(17);
            c.State = ActionState.Ready;
            return;
        }
        if (target < 0)
        {
            c.State = ActionState.Ready;
            if (i < 5)
                c.SkillsUsed |= SkillUse.HandWeaponHit;
            return;
        }
        Combatant o = Battle[target];
        // A heavy hit pushes the defender back only if the defender is fighting this attacker and
        // both animation sets allow pushing.
        if (c.Exchange == Exchange.HeavyHit
            && o.Target == i
            && Slots[set].CanBePushed
            && SetOf(target).CanBePushed)
        {
            o.Exchange = Exchange.PushedBack;
            o.Pusher = i;
            // A pushed defender takes half its queued damage, rounded down.
            o.QueuedEndurance >>= 1;
            // Starting at -1 lets PushBackStep's pre-increment reach 0 and then 1, so a push lasts
            // two calls.
            o.Frame = -1;
            o.PushDirection = PushDirection(i);
            c.State = ActionState.KnockBack;
            o.State = ActionState.KnockBack;
            c.PushSteps = 0;
            _view.Sound(16);
            if (target < i)
                again[target] = true;
        }
        else
            c.State = ActionState.Ready;
        if (i < 5)
            c.SkillsUsed |= SkillUse.HandWeaponHit;
        // The hit flag is decided from the queued damage before ApplyDamage runs.
        if (o.QueuedEndurance > 0)
            o.WasHit = true;
        ApplyDamage(target);
        // A downed defender ends the exchange for both sides. The dragon slot in a dragon fight
        // stays Ready rather than going idle.
        if (o.Status is CharacterStatus.Unconscious or CharacterStatus.Dead)
        {
            c.Exchange = Exchange.None;
            o.Exchange = Exchange.None;
            c.State = Battle.DragonFight != 0 && i == 5 ? ActionState.Ready : ActionState.Idle;
            _view.RowChanged(i);
            _view.RowChanged(target);
            if (target < i)
                again[target] = true;
        }
    }

    /// <summary>
    /// Drives a missile attack through swing, reload loop, aim and ready. State changes only at the
    /// time points computed when the shot is released.
    /// </summary>
    void MissileAction(int i, int set)
    {
        Combatant c = Battle[i];
        ushort now = Clock;
        if (c.State == ActionState.Swinging)
        {
            if (c.NextFrameAt > now)
                return;
            c.NextFrameAt = (ushort)(c.FrameDelay + now);
            SetPose(i, Pose.Fighting);
            c.Frame++;
            // A combatant already credited with missile use that has ShotSkipped set goes straight
            // to reloading without launching, and the flag is cleared for the next shot.
            bool flying = (c.SkillsUsed & SkillUse.Missile) != 0 && (c.Flags & TacticalFlags.ShotSkipped) != 0;
            c.Flags &= (TacticalFlags)0xFDFF;
            if (!flying)
            {
                if (c.Frame != c.SequenceLength - 1)
                    return;
                LaunchMissile(i, c.Target, 0, 0, 0);
                if (i < 5)
                    c.SkillsUsed |= SkillUse.Missile;
                sbyte weapon = c.ReadiedWeapon;
                // Readied weapons 23–26 leave a recoverable copy at the given missile quality.
                if (weapon >= 23 && weapon <= 26)
                    DropRecoverable(c.ReadiedWeapon, c.MissileQuality);
                // When Scaled(10) comes out below 7, ammunition of type 64 or 65 is also left
                // behind, with quality 25.
                if (Scaled(DartAlongY) < 7)
                {
                    sbyte ammo = Battle.Tables.AmmunitionType(c.ReadiedWeapon);
                    if (ammo is 64 or 65)
                        DropRecoverable(ammo, 25);
                }
                // A result of -1 means no ammunition remains. RanOutOfAmmunition has then run, the
                // default weapon is readied and the attack ends.
                if (Attacks.UseAmmunition(Battle, i, RanOutOfAmmunition) == -1)
                {
                    ReadyWeapon(i, c.DefaultWeapon, 0);
                    c.State = ActionState.Finished;
                    return;
                }
            }
            c.State = ActionState.Reloading;
            // Sets the reload, aim-start and aim-end times. With Clock 1000, Scaled(10) returning
            // 5, range 6 and AimDelay 20: reload at 1015, aim from 24 + 1015 + 5 = 1044, ready at
            // 20 + 1044 + 5 = 1069.
            c.ReloadStartAt = (ushort)(Scaled(DartAlongY) + Clock + DartAlongY);
            c.AimStartAt = (ushort)((byte)c.WeaponRange * 4 + c.ReloadStartAt + Scaled(DartAlongY));
            c.AimEndAt = (ushort)((byte)c.AimDelay + c.AimStartAt + Scaled(DartAlongY));
            c.LoopSetUp = false;
            c.AimSetUp = false;
        }
        else if (c.State == ActionState.Reloading && c.ReloadStartAt <= Clock && Clock < c.AimStartAt)
            PlayLoop(c);
        else if (c.State == ActionState.Aiming && Clock < c.AimEndAt
            || c.State == ActionState.Reloading && c.AimStartAt <= Clock)
        {
            // Reaching AimStartAt while reloading switches to aiming, and aiming lasts until
            // AimEndAt.
            c.State = ActionState.Aiming;
            if (c.NextFrameAt <= now)
            {
                c.NextFrameAt = (ushort)(c.FrameDelay + now);
                AnimationSlot slot = Slots[set];
                if (!c.AimSetUp)
                {
                    c.AimSetUp = true;
                    // The low 7 bits of AimLength give the number of aim frames, copied from
                    // Sequences starting at index 5. Bit 128 makes the aim animation loop instead
                    // of holding its last frame.
                    int start = slot.AimLength & 127;
                    for (int j = 0; j < start && j < c.Sequence.Length; j++)
                        c.Sequence[j] = slot.Sequences[5 + j];
                    c.SequenceLength = start;
                    c.RestartLoop = true;
                }
                if (c.RestartLoop)
                {
                    c.Frame = -1;
                    c.RestartLoop = false;
                }
                if (c.Frame < c.SequenceLength - 1)
                    c.Frame++;
                if ((slot.AimLength & 127) - 1 <= c.Frame && (slot.AimLength & 128) != 0)
                    c.RestartLoop = true;
            }
        }
        else if (c.State == ActionState.Aiming && c.AimEndAt <= Clock)
            c.State = ActionState.Ready;
    }

    /// <summary>
    /// Plays a two-frame loop of sequence entries 0 and 1. Frame goes -1, 0, 1, and reaching 1 sets
    /// RestartLoop, so the next call starts over at 0.
    /// </summary>
    void PlayLoop(Combatant c)
    {
        if (c.NextFrameAt > Clock)
            return;
        c.NextFrameAt = (ushort)(c.FrameDelay + Clock);
        if (!c.LoopSetUp)
        {
            c.Sequence[0] = 0;
            c.Sequence[1] = 1;
            c.LoopSetUp = true;
            c.RestartLoop = true;
        }
        if (c.RestartLoop)
        {
            c.Frame = -1;
            c.RestartLoop = false;
        }
        if (++c.Frame == 1)
            c.RestartLoop = true;
    }

    /// <summary>
    /// Passed to UseAmmunition as the out-of-ammunition callback. Enemies fall back to melee, and
    /// the slot's fire-block counter is set to 2.
    /// </summary>
    void RanOutOfAmmunition(int i)
    {
        if (i >= 5)
            BackToMelee(i);
        _fireBlocked[i] = 2;
        _view.RowChanged(i);
    }

    /// <summary>
    /// Casts a thrown item or spell: a timed chant loop, then the attack sequence, then launch on
    /// its last frame.
    /// </summary>
    void SpellAction(int i, int set)
    {
        Combatant c = Battle[i];
        if (c.State == ActionState.Swinging)
        {
            c.State = ActionState.Chanting;
            // The chant lasts Scaled(40) + 90 clock units from now.
            c.ReloadStartAt = (ushort)(Scaled(40) + Clock + 90);
            c.LoopSetUp = false;
            // The dragon slot in a dragon fight skips the chant. Its state is already Casting, so
            // the sequence copy below is skipped as well and it plays from frame 0 with its
            // current sequence.
            if (Battle.DragonFight != 0 && i == 5)
            {
                c.State = ActionState.Casting;
                c.Frame = 0;
            }
        }
        if (c.State == ActionState.Chanting && Clock < c.ReloadStartAt)
        {
            if (c.NextFrameAt <= Clock)
            {
                SetPose(i, Pose.Fighting);
                PlayLoop(c);
            }
            return;
        }
        if (c.State == ActionState.Chanting && c.ReloadStartAt <= Clock || c.State == ActionState.Casting)
        {
            AnimationSlot slot = Slots[set];
            if (c.State != ActionState.Casting)
            {
                c.State = ActionState.Casting;
                int length = slot.AttackLength;
                c.SequenceLength = length;
                for (int j = 0; j < length && j < c.Sequence.Length; j++)
                    c.Sequence[j] = slot.Sequences[j];
                c.Frame = -1;
            }
            if (c.NextFrameAt <= Clock)
            {
                c.NextFrameAt = (ushort)(c.FrameDelay + Clock);
                SetPose(i, Pose.Fighting);
                c.Frame++;
                // Launch happens when Frame reaches SequenceLength - 1.
                if (c.SequenceLength - c.Frame == 1)
                {
                    // Missile kind 6 carries the spell and its power.
                    LaunchMissile(i, c.Target, 6, c.Spell, c.SpellPower);
                    Effects.UseUpPotion(i, c.Spell, c.SpellPower);
                    c.State = ActionState.Finished;
                    if (Battle.DragonFight != 0 && i == 5)
                    {
                        // After breathing, the dragon returns to a standard attack with no target,
                        // and its slot weapon is reset to its claw.
                        c.State = ActionState.Ready;
                        c.Action = CombatAction.StandardAttack;
                        c.Target = -1;
                        SlotWeapons[5] = ClawCode(Battle.DragonFight);
                    }
                    else if (i < 5)
                        c.SkillsUsed |= SkillUse.Thrown;
                    else
                        c.Target = -1;
                }
            }
        }
    }

    /// <summary>
    /// Clears the place, action and exchange orders but leaves target, state and movement
    /// untouched.
    /// </summary>
    void CancelAction(int i)
    {
        Combatant c = Battle[i];
        c.Place = PlaceAction.None;
        c.Action = CombatAction.None;
        c.Exchange = Exchange.None;
    }

    /// <summary>
    /// Makes every enemy (indices 5–12) that targets i drop the target and stop moving.
    /// </summary>
    void ForgetTarget(int i)
    {
        for (int j = 5; j < 13; j++)
        {
            Combatant o = Battle[j];
            if (o.Target == i)
            {
                o.Target = -1;
                o.Action = CombatAction.None;
                o.Exchange = Exchange.None;
                o.Moving = false;
            }
        }
    }

    /// <summary>
    /// Moves a pushed-back combatant one step along PushDirection. Walls are checked strictly
    /// during the move. Each step that succeeds puts the pusher into waiting and counts one step
    /// for it to follow.
    /// </summary>
    void PushBackStep(int i, int set, bool[] again)
    {
        Combatant c = Battle[i];
        int pusher = c.Pusher;
        SetPose(i, Pose.Hit);
        c.Facing = c.PushDirection;
        c.SpriteFacing = PushFacing[c.PushDirection];
        (MapPoint position, int frame) = (c.Position, c.Frame);
        bool moved = false;
        c.Position = new MapPoint(
            c.Position.X + Slots[set].StepX[c.Facing % DartAlongY],
            c.Position.Y + Slots[set].StepY[c.Facing % DartAlongY]);
        Map.StrictWalls = true;
        Blocking blocked = Map.Collides(i, c.Position.X, c.Position.Y);
        if (blocked.IsFree)
        {
            moved = true;
            Battle[pusher].Exchange = Exchange.PusherWaiting;
            Battle[pusher].PushSteps++;
        }
        Map.StrictWalls = false;
        if (!moved)
            (c.Position, c.Frame) = (position, frame);
        // Frame starts at -1, so the push ends on the second call.
        if (++c.Frame == 1)
        {
            c.Exchange = Exchange.AfterPush;
            c.EngageAt += 60;
            c.State = ActionState.Ready;
            Combatant p = Battle[pusher];
            // If the defender moved in its last step, or earlier while the pusher is still
            // waiting, the pusher follows. Otherwise the push counts as parried.
            if (moved || p.Exchange == Exchange.PusherWaiting)
            {
                p.Exchange = Exchange.PusherFollowing;
                if (pusher < i)
                    again[pusher] = true;
            }
            else
            {
                p.State = ActionState.Ready;
                p.Exchange = Exchange.Parried;
            }
            // Every member of the other side that was in melee with the pushed combatant, but is
            // not its own target, is given a path to it. Its attack order is queued behind a walk.
            int low = i >= 5 ? 0 : 5;
            int high = i >= 5 ? 5 : 13;
            for (int j = low; j < high; j++)
            {
                Combatant o = Battle[j];
                if (o.Target == i && c.Target != j && !o.Moving && (o.Action & CombatAction.Melee) != 0 && FindPath(j))
                {
                    GivePath(j);
                    o.Moving = true;
                    o.PathIndex = 0;
                    o.ClearOrders();
                    o.QueueOrder(o.Action);
                    o.Action = CombatAction.Walk;
                    o.Pose = Pose.Reload;
                    SetPose(j, Pose.Walking);
                }
            }
        }
        // The facing is left at the sprite facing, not the push direction.
        c.Facing = c.SpriteFacing;
    }

    /// <summary>
    /// Moves the pusher one step along its facing after its pushed target. The exchange ends as
    /// parried once FollowSteps reaches 1.
    /// </summary>
    void PusherFollowStep(int i, int set)
    {
        Combatant c = Battle[i];
        SetPose(i, Pose.Walking);
        (MapPoint position, int frame) = (c.Position, c.Frame);
        bool moved = false;
        c.Position = new MapPoint(
            c.Position.X + Slots[set].StepX[c.Facing % DartAlongY],
            c.Position.Y + Slots[set].StepY[c.Facing % DartAlongY]);
        c.FollowSteps++;
        Map.StrictWalls = true;
        if (Map.Collides(i, c.Position.X, c.Position.Y).IsFree)
        {
            moved = true;
            c.PushSteps--;
            c.Frame++;
            // A successful follow step costs one push step and delays repathing by 30.
            c.RepathAt = (ushort)(Clock + 30);
        }
        Map.StrictWalls = false;
        if (!moved)
            (c.Position, c.Frame) = (position, frame);
        if (c.FollowSteps == 1)
        {
            c.Exchange = Exchange.Parried;
            c.State = ActionState.Ready;
        }
    }

    /// <summary>
    /// Plays the dying animation up to its last frame and holds it there. Once the last frame is
    /// reached, a death is processed over two calls: the first plays the sound and leaves remains,
    /// the second finishes the corpse.
    /// </summary>
    void Dying(int i, int set)
    {
        Combatant c = Battle[i];
        SetPose(i, Pose.Dying);
        c.Action = CombatAction.None;
        c.Exchange = Exchange.None;
        c.State = ActionState.Idle;
        if (c.Frame < c.SequenceLength - 1)
            c.Frame++;
        AnimationSlot slot = Slots[set];
        // Animation sets with corpse kind 2 never get past holding the last frame.
        if (slot.CorpseKind == 2)
            return;
        // Unconscious party members stay on the field. Party members are processed further only
        // when dead.
        if (c.Status != CharacterStatus.Dead && i < 5)
            return;
        if (c.Frame != c.SequenceLength - 1 || (c.Flags & TacticalFlags.CorpseDone) != 0)
            return;
        if ((c.Flags & TacticalFlags.DeathSounded) != 0)
        {
            c.Flags |= TacticalFlags.CorpseDone;
            // A corpse on floor -99 does not trigger a redraw.
            if (c.Floor != -99)
                _redraw = true;
            if (i >= 5)
            {
                // A dead enemy's slot is emptied and its animation slot released.
                c.Status = CharacterStatus.Empty;
                ReleaseEnemySlot(i, c.AnimationSlot);
            }
            return;
        }
        c.Flags |= TacticalFlags.DeathSounded;
        _view.Sound(DartAlongY);
        if (c.EndsBattleWhenKilled)
            Battle.LeaveAfterVictory = true;
        LeavePile(c, slot);
        if (WavesEnabled && i >= 5)
        {
            EnemyGroup? reinforced = WaveGroup;
            if (reinforced != null)
            {
                // Every third kill with batch 3 and pool 5 brings in reinforcements and leaves a
                // pool of 2. The next batch takes the pool to -1, so the batch shrinks to 3 + (-1)
                // = 2.
                WaveKills++;
                if (WaveKills == reinforced.ReinforcementBatch && reinforced.ReinforcementPool > 0)
                {
                    WaveKills = 0;
                    reinforced.ReinforcementPool -= reinforced.ReinforcementBatch;
                    if (reinforced.ReinforcementPool < 0)
                        reinforced.ReinforcementBatch += reinforced.ReinforcementPool;
                    PlaceEnemies(1, null, i);
                }
            }
        }
        // Anyone still aiming a missile or item at the dead combatant gives up the attack. The
        // dragon in a dragon fight is excluded.
        for (int j = 0; j < 13; j++)
        {
            Combatant o = Battle[j];
            if (o.IsAble
                && o.Target == i
                && o.Action is CombatAction.Missile or CombatAction.UseItem
                && (Battle.DragonFight == 0 || j != 5))
            {
                o.State = ActionState.Finished;
                o.Target = -1;
            }
        }
    }

    /// <summary>
    /// AI pass: the reach table is rebuilt before FollowMovedTargets and the engagement steps,
    /// because those read it. Fights are started only in real combat.
    /// </summary>
    void AiTick()
    {
        if (Paused)
            return;
        BuildReachTable();
        FollowMovedTargets();
        if (Battle.RealCombat)
        {
            EngageIdle();
            FightBack();
            Schedule();
        }
    }

    /// <summary>
    /// Marks in _inReach every part hit in any of the 10 directions around combatant i. Each
    /// direction's offset is its step offset, widened to at least the reach offset and multiplied
    /// by multiple.
    /// </summary>
    void Probe(int i, int multiple)
    {
        AnimationSlot slot = Slots[AnimationSet(i)];
        Array.Clear(_inReach);
        Combatant c = Battle[i];
        MapPoint position = c.Position;
        for (int d = 0; d < DartAlongY; d++)
        {
            int dy = slot.StepY[d], dx = slot.StepX[d];
            if (Math.Abs(dx) < Math.Abs(ReachX[d]))
                dx = ReachX[d];
            if (Math.Abs(dy) < Math.Abs(ReachY[d]))
                dy = ReachY[d];
            if (Map.Collides(i, position.X + dx * multiple, position.Y + dy * multiple).Mask > 0)
            {
                for (int j = 0; j < 16; j++)
                    if (Map.LastParts[j] != 0)
                        _inReach[j] = true;
            }
        }
        // The saved position is written back after probing.
        c.Position = position;
    }

    /// <summary>
    /// Fills the reach table from each able combatant's probe and then makes it symmetric: if
    /// either of a pair reaches the other, both entries are set.
    /// </summary>
    void BuildReachTable()
    {
        ReachTable reach = Battle.Reaches;
        reach.ClearReach();
        for (int i = 0; i < 13; i++)
            if (Battle[i].IsAble)
            {
                Probe(i, 1);
                for (int j = 0; j < 13; j++)
                    reach[i, j] = _inReach[j];
            }
        for (int i = 0; i < 13; i++)
            if (Battle[i].IsAble)
                for (int j = 0; j < 13; j++)
                    if (reach[i, j] != reach[j, i])
                        reach[i, j] = reach[j, i] = true;
    }

    /// <summary>
    /// For each moving watcher that has not given up, handles at most one other combatant whose
    /// seen position is stale, changing its destination if needed and repathing.
    /// </summary>
    void FollowMovedTargets()
    {
        for (int i = 0; i < 13; i++)
        {
            Combatant watcher = Battle[i];
            if (watcher.IsAble && watcher.Moving && !watcher.GaveUp)
                for (int j = 0; j < 13; j++)
                {
                    MapPoint seen = watcher.SeenPositions[j];
                    Combatant other = Battle[j];
                    if (seen.X == -1 || seen == other.Position)
                        continue;
                    // X distances count half. A move of 20 in X and 5 in Y is measured as
                    // Distance(10, 5).
                    if (Distance((seen.X - watcher.Position.X) / 2, seen.Y - watcher.Position.Y) < 17)
                    {
                        // Within 17 the watcher repaths even when the moved combatant is not its
                        // target. Only for the target does it change the destination.
                        if (watcher.Target == j)
                            watcher.Destination = other.Position;
                    }
                    else
                    {
                        if (watcher.Target != j)
                            continue;
                        // True when both indices are on the same side.
                        bool friendly = j < 5 == i < 5;
                        // A far target that moved less than 12 is ignored, except for a party
                        // member following a stationary leader in marching mode 2.
                        if (Distance((seen.X - other.Position.X) / 2, seen.Y - other.Position.Y) < 12
                            && (Battle[Battle.Leader].Moving || MoveMode != 2 || !friendly))
                            continue;
                        watcher.Destination = other.Position;
                    }
                    if (FindPath(i))
                    {
                        GivePath(i);
                        watcher.PathIndex = 0;
                    }
                    else
                    {
                        // On a failed path search the watcher stops following moved targets for 60
                        // clock units, until the else branch below clears GaveUp.
                        watcher.GaveUp = true;
                        watcher.GiveUpUntil = (ushort)(Clock + 60);
                    }
                    break;
                }
            else if (watcher.GaveUp && watcher.GiveUpUntil < Clock)
                watcher.GaveUp = false;
        }
    }

    /// <summary>
    /// Records what the path can see. With scenery ignored, it collects the collision bits around
    /// every waypoint, then stores the current position of each able combatant found there that is
    /// stationary or is the target. All others get -1, -1, which FollowMovedTargets skips.
    /// </summary>
    void AiPathHook(int i)
    {
        Combatant c = Battle[i];
        int mask = 0;
        Map.IgnoreScenery = true;
        for (int w = 0; w < Paths.WaypointCount; w++)
        {
            MapPoint p = Paths.Waypoint(w);
            for (int d = 0; d < 8; d++)
                mask |= Map.Collides(i, p.X + ReachX[d], p.Y + ReachY[d]).Mask;
        }
        Map.IgnoreScenery = false;
        for (int j = 0; j < 13; j++)
        {
            Combatant other = Battle[j];
            c.SeenPositions[j] = (mask >> j & 1) == 1 && other.IsAble && (!other.Moving || c.Target == j)
                ? other.Position : new MapPoint(-1, -1);
        }
    }

    /// <summary>
    /// An able combatant that is not already in melee and not following attacks the first opponent
    /// in reach on the same floor. That opponent must not be in melee and must not already be
    /// paired with it. The dragon in a dragon fight is skipped.
    /// </summary>
    void EngageIdle()
    {
        if (!Battle.RealCombat)
            return;
        for (int i = 0; i < 13; i++)
        {
            Combatant c = Battle[i];
            if (Battle.DragonFight != 0 && i == 5)
                continue;
            if ((c.Flags & TacticalFlags.Following) != 0 || !c.IsAble || (c.Action & CombatAction.Melee) != 0)
                continue;
            (int lo, int hi) = Opponents(i);
            for (int j = lo; j < hi; j++)
            {
                Combatant o = Battle[j];
                if (Battle.Reaches[i, j] && o.Target != i && c.Target != j && o.Floor == c.Floor && (o.Action & CombatAction.Melee) == 0)
                {
                    StartFight(i, j);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// An able combatant attacked in melee by someone in reach on its floor turns to fight back,
    /// unless it is already in a mutual melee pairing. Nothing is done while KeyMoved is set.
    /// </summary>
    void FightBack()
    {
        for (int i = 0; i < 13; i++)
        {
            Combatant c = Battle[i];
            if (Battle.DragonFight != 0 && i == 5)
                continue;
            if (!c.IsAble || KeyMoved || (c.Flags & TacticalFlags.Following) != 0)
                continue;
            for (int j = 0; j < 13; j++)
            {
                Combatant o = Battle[j];
                if (!Battle.Reaches[i, j] || !o.IsAble || o.Target != i || o.Floor != c.Floor || (o.Action & CombatAction.Melee) == 0)
                    continue;
                if ((c.Action & CombatAction.Melee) != 0 && c.Target >= 0 && Battle[c.Target].Target == i)
                    break;
                StartFight(i, j, fightingBack: true);
                break;
            }
        }
    }

    /// <summary>
    /// Turns i to melee against j: stops it moving, readies its default weapon, clears its orders
    /// and marks it as engaged by the AI. Enemies with a class are sent back to melee first.
    /// </summary>
    void StartFight(int i, int j, bool fightingBack = false)
    {
        Combatant c = Battle[i];
        if (fightingBack)
            c.Moving = false;
        if (i >= 5 && c.EnemyClass != 0)
            BackToMelee(i);
        if (fightingBack)
        {
            c.ClearOrders();
            c.EngagedByAi = true;
        }
        ReadyWeapon(i, c.DefaultWeapon, 0);
        c.Pose = Pose.Reload;
        SetPose(i, Pose.Fighting);
        c.Target = (sbyte)j;
        if (!fightingBack)
        {
            c.AttackRate = 255;
            c.EngagedByAi = true;
            c.Moving = false;
            c.ClearOrders();
        }
        c.Action = Stance(i, j, false);
        c.AttackRate = 255;
        c.EngageAt = Clock;
        c.State = ActionState.Ready;
        _view.RowChanged(i);
    }

    /// <summary>
    /// Chooses the melee stance. A party member's berserk or parry stance is kept. Otherwise i
    /// attacks when force is set or the opponent's skill times 2/3 is below its own: with opponent
    /// 30 and own 25, 20 &lt; 25. The attack is vulnerable when the low nibble of its weapon class
    /// is at most the opponent's first armour value. Failing that, it parries.
    /// </summary>
    CombatAction Stance(int i, int t, bool force)
    {
        Combatant c = Battle[i];
        if (i < 5 && c.Action is
            CombatAction.BerserkAttack or CombatAction.ParryAttack)
            return c.Action;
        Combatant o = Battle[t];
        if (o.ReadiedSkill * 2 / 3 < c.ReadiedSkill | force)
            return (c.WeaponClass & 15) <= o.ArmourValue[0] ? CombatAction.VulnerableAttack : CombatAction.StandardAttack;
        return CombatAction.ParryAttack;
    }

    /// <summary>
    /// Aims i at t. A reach cost of 0 means it strikes in place. Otherwise it walks a found path
    /// with the forced stance queued after the walk. If no path is found, only the target and
    /// destination change.
    /// </summary>
    void SetTarget(int i, int t)
    {
        Combatant c = Battle[i];
        c.Target = (sbyte)t;
        c.Destination = Battle[t].Position;
        if (Battle.Reaches.Cost(i * 5 + t) == 0)
        {
            c.ClearOrders();
            c.Action = Stance(i, t, true);
            c.State = ActionState.Ready;
            return;
        }
        if (FindPath(i))
        {
            GivePath(i);
            c.Moving = true;
            c.PathIndex = 0;
            c.ClearOrders();
            c.QueueOrder(Stance(i, t, true));
            c.Action = CombatAction.Walk;
            ClockAfterPathSearch();
            c.RepathAt = (ushort)(Clock + 30);
        }
    }

    static void ClockAfterPathSearch() => ClockPhase?.Invoke(-2);

    /// <summary>
    /// Stores endurance as a fraction of 64 for able combatants: 30 of 60 gives 32. A maximum of 0
    /// gives 0, and combatants that are not able get 255.
    /// </summary>
    void UpdatePreferences()
    {
        for (int i = 0; i < 13; i++)
        {
            Combatant c = Battle[i];
            _preference[i] = (byte)(c.IsAble ? c.MaximumEndurance == 0 ? 0 : c.Endurance * 64 / c.MaximumEndurance : 255);
        }
    }

    const int FlagsHighByte = 16;
    const int EaterWater = 99;
    ushort _groupCursorUntil;

    /// <summary>Message number 1224.</summary>
    public const int NoLockPicksText = 1224;
    /// <summary>Message number 1272.</summary>
    public const int LockYieldsText = 1272;
    /// <summary>Message number 1304.</summary>
    public const int BeyondSkillText = 1304;
    /// <summary>Message number 1344.</summary>
    public const int RefusesText = 1344;
    /// <summary>Message number 1370.</summary>
    public const int FindsSecretDoorText = 1370;
    /// <summary>Message number 1392.</summary>
    public const int DiscoversTrapText = 1392;
    /// <summary>Message number 1410.</summary>
    public const int TrapDisarmedText = 1410;
    /// <summary>Message number 1424.</summary>
    public const int EaterWaterText = 1424;

    const int TriggerCount = 8580, TriggerHandlers = 8588, TriggerSize = 14;
    /// <summary>Message number 1604.</summary>
    public const int OopsText = 1604;
    int _picker;

    /// <summary>Message number 7114.</summary>
    public const int PitText = 7114;

    bool _stopped;
    /// <summary>
    /// DartAlongY (10) also serves as the number of step directions (Probe's loop and the Facing
    /// modulus), as the sound played in Dying, and as a term in the reload timing.
    /// </summary>
    const int DartAlongX = 0, DartAlongY = 10;
    const int FarAway = 32000;
    bool _lootLeft;
    int _gatheredOffset;
    bool _targetChosen, _adjacent, _fleeBefore;
    ushort _orderClock;
    int _throwPotion, _throwQuality;
    bool _throwAtTargetOnly, _orderMode;
}
