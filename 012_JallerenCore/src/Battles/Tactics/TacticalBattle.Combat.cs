/*
 * Runs the combat logic of a tactical battle whose Battle holds party slots 0–4 and enemy slots
 * 5–12. It covers enemy sight, enemies choosing a target and an action, melee and missile
 * exchanges, movement along paths, facings, and the loot piles combatants leave. EnemyTurn drives
 * the enemies: EnemySees fills a seen mask, DistanceRow writes each enemy's row of the
 * Battle.Reaches cost table, and CandidateList ranks party members from that row. MeleeOrRanged,
 * Cast or FindSpot then set Target, Destination, Action and a path. MeleeExchanges acts on
 * combatants whose action is Ready and due on Clock, calls Swing for the animation sequence, and
 * moves walkers through Approach, which repaths and hands over to Arrive at the path's 255
 * terminator. LeavePile and GatherLoot share LootPiles and the loot store, using Offset -1 for
 * piles waiting to share a newly appended block.
 */
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// Presentation-free tactical combat state and deterministic stepping. The UI reads
/// state; rendering events flow through <see cref="ITacticalView"/>.
/// </summary>
public sealed partial class TacticalBattle : IBattleEndActions
{
    /// <summary>
    /// Turns each acting combatant on the shown floor toward its target or aimed spot.
    /// </summary>
    private void TurnTowardTargets()
    {
        for (var i = 0; i < 13; i++)
        {
            var character = Battle[i];
            // Dead combatants and those off the shown floor keep their facing; the shown floor is
            // used here even when FixCombatAcrossLevels is on.
            if (character.Status == CharacterStatus.Dead ||
                character.Floor != Battle.FloorShown)
            {
                continue;
            }

            // Attack actions need a target. Only a plain UseItem may act with Target -1, facing
            // its Destination. Combatants gone away (fled or surrendered) are never turned.
            var acting =
                (character.Action & (CombatAction.Melee | CombatAction.Berserk |
                                     CombatAction.Vulnerable | CombatAction.Standard |
                                     CombatAction.Parry | CombatAction.Missile |
                                     CombatAction.UseItem)) != 0 &&
                (character.Target != -1 || character.Action == CombatAction.UseItem) &&
                character.Status is not CharacterStatus.Away;
            if (!acting)
            {
                continue;
            }

            var toward = FacingToTarget(i);
            character.SpriteFacing = toward;
            character.Facing = toward;
            // EngagedByAi is consumed here. The first turn after it is set also fixes
            // AttackFacing, which PushDirection starts from. The flag is then cleared so later
            // turns leave AttackFacing alone.
            if (character.EngagedByAi)
            {
                character.AttackFacing = toward;
                character.EngagedByAi = false;
            }
        }
    }

    /// <summary>
    /// Marks in seen which party members (0–4) any enemy can see, and returns how many. An enemy
    /// watches only if it is able and not Held. A member counts when it is on the compared floor,
    /// lies in one of the watcher's first WatchedFacingCount facings (a count of 7 accepts any
    /// direction), and LineBlocked returns 0 for the line between them. Seeing anyone sets
    /// EnemySawMember. seen is cleared first, so earlier contents never survive.
    /// </summary>
    private int EnemySees(bool[] seen)
    {
        Array.Clear(seen);
        // The residue is reset so clip data from the previous call is not carried into this line
        // test.
        _seesResidue.Point = default;
        var visible = 0;
        // countable is the number of able combatants among the first five. Once that many are
        // seen, no one can be added, so the inner loop stops early; the outer loop still runs, but
        // every member is then skipped as already seen.
        var countable = Battle.Combatants.Take(5).Count(c => c.IsAble);

        // When the alarm equals EaterWater, every able party member counts as seen with no line
        // test. The alarm is reset to 0, so this happens for one call only.
        if (Battle.Alarm == EaterWater)
        {
            for (var i = 0; i < 5; i++)
            {
                if (Battle[i].IsAble)
                {
                    seen[i] = true;
                    visible++;
                }
            }
            Battle.Alarm = 0;
            return visible;
        }

        for (var j = 5; j < 13; j++)
        {
            var watcher = Battle[j];
            if (!watcher.IsAble || watcher.Held)
            {
                continue;
            }

            for (var m = 0; m < 5; m++)
            {
                var target = Battle[m];
                if (seen[m] || !target.IsAble)
                {
                    continue;
                }

                // With FixCombatAcrossLevels the target must share the watcher's floor; without it
                // the target must be on the shown floor, whatever floor the watcher is on.
                if (target.Floor != (Battle.Behaviour.FixCombatAcrossLevels ? watcher.Floor : Battle.FloorShown))
                {
                    continue;
                }

                var direction = DirectionToward(watcher.Position, target.Position, false);
                var inView = watcher.WatchedFacingCount == 7 ||
                             watcher.WatchedFacings.Take(watcher.WatchedFacingCount).Contains(direction);
                if (inView && Map.LineBlocked(watcher.Position, target.Position, -1, -1, 0, _seesResidue) == 0)
                {
                    EnemySawMember = true;
                    seen[m] = true;
                    visible++;
                }

                if (visible == countable)
                {
                    break;
                }
            }
        }

        return visible;
    }

    /// <summary>Eight-way facing from a ratio-and-quadrant table.</summary>
    private static int DirectionToward(MapPoint from, MapPoint to, bool formation)
    {
        // The x difference is halved before the slope is taken, as DistanceRow also does. ratio is
        // 4·|dy|/|dx| in integer division, or 20 when dx is 0. Example: from (0,0) to (20,-10)
        // gives deltaX 10, deltaY -10 and ratio 40/10 = 4.
        var deltaX = (to.X - from.X) / 2;
        var deltaY = to.Y - from.Y;
        var ratio = deltaX == 0
            ? 20
            : Math.Abs(deltaY) * 4 / Math.Abs(deltaX);

        // Band 0 is near-horizontal (ratio 0, that is 4·|dy| < |dx|), band 1 covers ratio 2 to 7,
        // and band 2 covers ratio 1 or 8 and above. The example's ratio 4 gives band 1.
        var band = ratio == 0
            ? 0
            : formation
                ? ratio < 2 || ratio > 7 ? 2 : 1
                : ratio >= 2 && ratio < 8 ? 1 : 2;

        // Quadrant 0 is dx ≥ 0 with dy < 0, 1 is dx ≥ 0 with dy ≥ 0, 2 is dx < 0 with dy ≥ 0, and
        // 3 is dx < 0 with dy < 0. The example lands in quadrant 0 and returns FacingToward[0,1].
        var quadrant = deltaX >= 0 && deltaY < 0 ? 0 : deltaX >= 0 ? 1 : deltaY >= 0 ? 2 : 3;
        return FacingToward[quadrant, band];
    }

    /// <summary>
    /// One enemy decision pass. It does nothing while paused or before DelayedStartAt, and a dragon
    /// fight is handed whole to DragonTurn. Otherwise it computes what the enemies see and starts
    /// real combat on the first sighting. It drops targets that are no longer able or on the right
    /// floor, then lets idle, untargeted enemies choose, nearest first, among the party members
    /// ranked by CandidateList.
    /// </summary>
    private void EnemyTurn()
    {
        if (Paused)
        {
            return;
        }

        if (DelayedStart && Clock < DelayedStartAt)
        {
            return;
        }

        if (Battle.DragonFight != 0)
        {
            DragonTurn();
            return;
        }

        DelayedStart = false;
        // _turnRotation runs 0,1,2,3,0…, so mover cycles through slots 5 to 8; see the NoTarget
        // check below.
        _turnRotation = (_turnRotation + 1) & 3;
        var mover = _turnRotation + 5;

        var seen = new bool[5];
        var visible = EnemySees(seen);

        // On the first sighting every able combatant joins the fight through JoinFight.
        // CombatBoxRetryAt is set 300 clock units ahead, wrapping as a ushort.
        if (visible > 0 && !Battle.RealCombat)
        {
            Battle.RealCombat = true;
            CombatBoxRetryAt = (ushort)(Clock + 300);
            for (var i = 0; i < 13; i++)
            {
                JoinFight(i);
            }
        }

        if (visible > 0 && Battle.RealCombat)
        {
            Menus.Set(OrdersItem.Surrender, 1);
        }

        for (var i = 5; i < 13; i++)
        {
            var character = Battle[i];
            // Only enemies whose current target is missing from the seen mask are reconsidered; an
            // enemy that still sees its target keeps it.
            if (!character.IsAble || character.Target == -1 || seen[character.Target])
            {
                continue;
            }

            var target = Battle[character.Target];
            // A target that is no longer able, or is on another floor (compared as in EnemySees),
            // is forgotten entirely: orders, action, movement, exchange and target are all
            // cleared.
            if (!target.IsAble || target.Floor != (Battle.Behaviour.FixCombatAcrossLevels ? character.Floor : Battle.FloorShown))
            {
                character.ClearOrders();
                CancelAction(i);
                character.Moving = false;
                character.Exchange = Exchange.None;
                character.Target = -1;
            }

            // A shooter or caster (class 1 or 2) with an unseen target becomes a melee fighter for
            // good. Every able party member is then marked seen, so visible counts them and later
            // enemies choose among them all. This runs even when the target was just cleared
            // above.
            if (Battle.RealCombat && (character.EnemyClass == 1 || character.EnemyClass == 2))
            {
                BackToMelee(i);
                ReadyWeapon(i, character.DefaultWeapon, 0);
                character.Pose = Pose.Reload;
                SetPose(i, Pose.Fighting);
                character.ClearOrders();
                CancelAction(i);
                character.Frame = 0;
                visible = 0;
                for (var j = 0; j < 5; j++)
                {
                    if (Battle[j].IsAble)
                    {
                        seen[j] = true;
                        visible++;
                    }
                }
                character.Target = -1;
            }
        }

        // With nobody seen, the enemies make no new choices this pass.
        if (visible <= 0)
        {
            return;
        }

        // _best gets FarAway for enemies that are unable or already have a target, so they sort
        // late.
        for (var i = 5; i < 13; i++)
        {
            DistanceRow(i, seen);
        }

        // Selection sort of _best[5..12] by ascending Distance. Enemies nearest a seen party
        // member choose first and get first pick of the least crowded members.
        for (var outer = 5; outer < 12; outer++)
        {
            var swap = outer;
            var best = _best[outer];
            for (var inner = outer + 1; inner < 13; inner++)
            {
                if (_best[inner].Distance < best.Distance)
                {
                    swap = inner;
                    best = _best[inner];
                }
            }

            _best[swap] = _best[outer];
            _best[outer] = best;
        }

        for (var rank = 5; rank < 13; rank++)
        {
            var attacker = _best[rank].Slot;
            var character = Battle[attacker];
            // Enemies flagged NoTarget are skipped unless they are mover or mover + 4. Example:
            // _turnRotation 2 gives mover 7, so only NoTarget enemies in slots 7 and 11 are
            // reconsidered; each such slot gets a retry every fourth pass.
            if ((character.Flags & TacticalFlags.NoTarget) != 0 &&
                attacker != mover &&
                mover - attacker != -4)
            {
                continue;
            }

            if (!character.IsAble || character.Target != -1 || character.Action != CombatAction.None || character.Held)
            {
                continue;
            }

            var list = CandidateList(attacker);
            // Classes other than 2 go to MeleeOrRanged. A class 2 caster tries a spell only when
            // Scaled(3) is 0 and otherwise waits for a later pass.
            if (character.EnemyClass != 2)
            {
                MeleeOrRanged(attacker, list, seen);
            }
            else if (Scaled(3) == 0)
            {
                Cast(attacker, list, seen);
            }
        }
    }

    /// <summary>
    /// Ranks party members by how many enemies already target them, then by distance.
    /// </summary>
    private (int Distance, int Occupants, int Target)[] CandidateList(int enemy)
    {
        var pairs = new (int Distance, int Occupants, int Target)[5];
        for (var i = 0; i < 5; i++)
        {
            // Occupants counts the enemies whose Target is this member. An unable member keeps 0,
            // but callers pass over it through their IsAble checks.
            var occupants = 0;
            if (Battle[i].IsAble)
            {
                for (var j = 5; j < 13; j++)
                {
                    if (Battle[j].Target == i)
                    {
                        occupants++;
                    }
                }
            }

            // Distance is read from the enemy's row of Battle.Reaches at index enemy*5 + member,
            // as written by DistanceRow; unseen or unable members hold FarAway.
            pairs[i] = (Battle.Reaches.Cost(enemy * 5 + i), occupants, i);
        }

        for (var outer = 0; outer < 4; outer++)
        {
            var swap = outer;
            var best = pairs[outer];
            for (var inner = outer + 1; inner < 5; inner++)
            {
                // Example: member 0 has one attacker at distance 40 and member 3 has none at
                // distance 90. Member 3 ranks first because fewer occupants beats a nearer
                // distance; on equal occupants the nearer member wins.
                if (pairs[inner].Occupants < best.Occupants ||
                    pairs[inner].Occupants == best.Occupants && pairs[inner].Distance < best.Distance)
                {
                    swap = inner;
                    best = pairs[inner];
                }
            }

            pairs[swap] = pairs[outer];
            pairs[outer] = best;
        }

        return pairs;
    }

    /// <summary>
    /// Tries the ranked candidates in order until one works. Class 0 always walks to its target
    /// with a StandardAttack queued for arrival. Class 1 walks in only when the target is closer
    /// than 32, becoming a melee fighter; otherwise it fires a missile if LineBlocked in mode 128
    /// finds the line clear. A candidate with no path found is dropped, and the next one is tried.
    /// </summary>
    private void MeleeOrRanged(int enemy, (int Distance, int Occupants, int Target)[] list, bool[] seen)
    {
        var character = Battle[enemy];
        _turnResidue.Point = default;
        var done = false;

        for (var rank = 0; rank < 5 && !done; rank++)
        {
            var target = list[rank].Target;
            // Candidates that are unable, unseen, or on another floor (checked only with
            // FixCombatAcrossLevels) are passed over.
            if (!Battle[target].IsAble || !seen[target] || OtherLevel(enemy, target))
            {
                continue;
            }

            if (character.EnemyClass == 0 ||
                (character.EnemyClass == 1 && list[rank].Distance < 32))
            {
                if (character.EnemyClass == 1)
                {
                    BackToMelee(enemy);
                    ReadyWeapon(enemy, character.DefaultWeapon, 0);
                    character.Pose = Pose.Reload;
                    SetPose(enemy, Pose.Fighting);
                    character.Frame = 0;
                }

                // Destination is the target's position at this moment; Approach refreshes it from
                // the target at each repath.
                character.Destination = Battle[target].Position;
                character.Target = (sbyte)target;
                if (FindPath(enemy))
                {
                    GivePath(enemy);
                    character.Action = CombatAction.Walk;
                    character.PathIndex = 0;
                    character.Moving = true;
                    // The queued StandardAttack lets Arrive's TakeNextOrder turn the finished walk
                    // into an attack.
                    character.QueueOrder(CombatAction.StandardAttack);
                    // Approach repaths toward the target after 30 plus Scaled(90) clock units.
                    character.RepathAt = (ushort)(Scaled(90) + Clock + 30);
                    character.Flags &= (TacticalFlags)0xFBFF;
                    done = true;
                }
                else
                {
                    character.Target = -1;
                }
            }
            else if (character.EnemyClass == 1 &&
                     Map.LineBlocked(character.Position, Battle[target].Position, enemy, target, 128, _turnResidue) == 0)
            {
                // The missile is due at once: MeleeExchanges fires only once EngageAt has come and
                // the state is Ready.
                ReadyWeapon(enemy, character.ReadiedWeapon, 128);
                character.Target = (sbyte)target;
                character.Action = CombatAction.Missile;
                character.EngageAt = Clock;
                character.State = ActionState.Ready;
                done = true;
            }
        }

        if (done)
        {
            return;
        }

        // If no candidate was taken, a class 1 shooter looks for a better position with FindSpot.
        // Any other class is flagged NoTarget, so EnemyTurn reconsiders it only on its rotation
        // pass.
        if (character.EnemyClass == 1)
        {
            FindSpot(enemy, list);
        }
        else
        {
            character.Flags |= TacticalFlags.NoTarget;
        }
    }

    /// <summary>
    /// Draws a spell type with repeated Scaled(10) calls, skipping type 2 and types with no charges
    /// left. It spends a charge and one of SpellsLeft before choosing an aim. A caster with no
    /// spells left falls back to melee through StopCasting. The meleeSpell type (6) aims at the
    /// first suitable candidate. Other types aim at a visible party member at distance 32 or more
    /// whose spell area holds the fewest able enemies.
    /// </summary>
    private void Cast(int enemy, (int Distance, int Occupants, int Target)[] list, bool[] seen)
    {
        var character = Battle[enemy];
        if (character.SpellsLeft == 0)
        {
            StopCasting(enemy, list, seen);
            return;
        }

        int type;
        do
        {
            type = Scaled(10);
        }
        while (type == 2 || character.SpellCharges[type] == 0);

        var power = character.SpellPowers[type];
        character.SpellCharges[type]--;
        character.SpellsLeft--;

        var residue = new BattleMap.ClipResidue();
        const int meleeSpell = 6;

        // For meleeSpell only the first candidate in list order that is able, seen and has a clear
        // line matters. If it is nearer than 32, the caster turns to melee; otherwise the spell
        // goes to the point halfway to that member. If no candidate qualifies, nothing is cast,
        // though the charge is already spent.
        if (type == meleeSpell)
        {
            for (var rank = 0; rank < 5; rank++)
            {
                var target = list[rank].Target;
                var enemyTarget = Battle[target];
                if (!enemyTarget.IsAble || !seen[target] || OtherLevel(enemy, target) ||
                    Map.LineBlocked(character.Position, enemyTarget.Position, -1, -1, 0, residue) != 0)
                {
                    continue;
                }

                if (list[rank].Distance < 32)
                {
                    StopCasting(enemy, list, seen);
                    return;
                }

                BeginCast(enemy, type, power);
                // Example: caster at (100,40) and target at (180,80) give (280>>1, 120>>1) =
                // (140,60). Target stays -1, so TurnTowardTargets and FacingToTarget face this
                // Destination.
                character.Destination = new MapPoint(
                    (character.Position.X + enemyTarget.Position.X) >> 1,
                    (character.Position.Y + enemyTarget.Position.Y) >> 1);
                character.Target = -1;
                return;
            }
            return;
        }

        // aim holds, per party slot, the slot, how many able enemies its spell area would catch
        // (Sight), and its ranked distance. Slot and Sight 255 mark members that are unseen,
        // unable, behind an obstacle, or nearer than 32.
        var aim = new (int Slot, int Sight, int Distance)[5];
        var from = character.Position;
        for (var slot = 0; slot < 5; slot++)
        {
            var subject = Battle[slot];
            if (subject.IsAble && seen[slot] && Map.LineBlocked(from, subject.Position, -1, -1, 0, residue) == 0)
            {
                // The distance comes from the member's CandidateList entry; aim[slot].Distance is
                // still 0 here and stays if no entry matches.
                var ranked = aim[slot].Distance;
                for (var r = 0; r < 5; r++)
                {
                    if (list[r].Target == slot)
                    {
                        ranked = list[r].Distance;
                        break;
                    }
                }

                aim[slot] = (slot, 0, ranked);
                if (ranked >= 32)
                {
                    var inside = 0;
                    for (var y = 5; y < 13; y++)
                    {
                        var living = Battle[y];
                        if (!living.IsAble)
                        {
                            continue;
                        }

                        // Effects.InArea is asked about each able enemy slot, the caster included,
                        // for the member's position and this spell type; Sight counts the positive
                        // answers.
                        if (Effects.InArea(subject.Position, type, y))
                        {
                            inside++;
                        }
                    }
                    aim[slot].Sight = inside;
                    continue;
                }
            }

            aim[slot] = (255, 255, aim[slot].Distance);
        }

        // Selection sort by ascending Sight. Members whose area would catch the fewest enemies
        // come first, and the marked 255 entries come last.
        for (var outer = 0; outer < 4; outer++)
        {
            var swap = outer;
            var best = aim[outer];
            for (var inner = outer + 1; inner < 5; inner++)
            {
                if (aim[inner].Sight < best.Sight)
                {
                    swap = inner;
                    best = aim[inner];
                }
            }
            aim[swap] = aim[outer];
            aim[outer] = best;
        }

        if (aim[0].Slot != 255)
        {
            // cut counts the leading entries tied on the lowest Sight, and Scaled(cut) picks among
            // them. Example: Sights 0,0,1,255,255 give cut 2, so the goal is aim[Scaled(2)].
            var cut = 5;
            for (var i = 1; i < 5; i++)
            {
                if (aim[i].Sight != aim[0].Sight)
                {
                    cut = i;
                    break;
                }
            }

            var goal = aim[Scaled(cut)].Slot;
            BeginCast(enemy, type, power);
            character.Destination = Battle[goal].Position;
            character.Target = (sbyte)goal;
            return;
        }

        // exposed stays true unless some entry is an able member farther than 32. It decides
        // between dropping to melee and repositioning with FindSpot.
        var exposed = true;
        for (var i = 0; i < 5; i++)
        {
            if (aim[i].Distance > 32 && aim[i].Slot < 13 && Battle[aim[i].Slot].IsAble)
            {
                exposed = false;
                break;
            }
        }

        if (exposed)
        {
            StopCasting(enemy, list, seen);
        }
        else
        {
            FindSpot(enemy, list);
        }
    }

    /// <summary>
    /// An enemy that shoots or casts (class 1 or 2) fights hand to hand from now on: its class
    /// becomes 0, the one that always closes in, as UseAmmunition also sets when the ammunition
    /// runs out. Callers ready the default weapon themselves.
    /// </summary>
    private void BackToMelee(int enemy) => Battle[enemy].EnemyClass = 0;

    /// <summary>
    /// Makes a caster or shooter a melee fighter with its default weapon, fighting pose and frame
    /// 0. It then reruns MeleeOrRanged, which, now for class 0, either starts a walk to a candidate
    /// or sets NoTarget.
    /// </summary>
    private void StopCasting(int enemy, (int Distance, int Occupants, int Target)[] list, bool[] seen)
    {
        var character = Battle[enemy];
        BackToMelee(enemy);
        ReadyWeapon(enemy, character.DefaultWeapon, 0);
        character.Pose = Pose.Reload;
        SetPose(enemy, Pose.Fighting);
        character.Frame = 0;
        MeleeOrRanged(enemy, list, seen);
    }

    /// <summary>
    /// Prepares a spell as a UseItem action that MeleeExchanges starts as soon as it is reached,
    /// since EngageAt is Clock and the state is Ready. Callers set Destination and Target
    /// afterwards. The weapon entry of the caster's animation slot is replaced.
    /// </summary>
    private void BeginCast(int enemy, int type, int power)
    {
        var character = Battle[enemy];
        SlotWeapons[character.AnimationSlot] = "PT";
        character.Spell = type;
        character.SpellPower = power;
        character.Action = CombatAction.UseItem;
        character.EngageAt = Clock;
        character.State = ActionState.Ready;
    }

    /// <summary>
    /// Moves an enemy to somewhere it can act from. Up to 50 spots are drawn as SpotX/SpotY offsets
    /// (index Scaled(16)) around the enemy. The first spot with a clear mode-128 line to a
    /// candidate not at FarAway, and a path found, is walked to. Failing that, TryWalkCut walks at
    /// most 20 steps toward each such candidate, then toward each other able enemy. If everything
    /// fails, Target ends at -1.
    /// </summary>
    private void FindSpot(int enemy, (int Distance, int Occupants, int Target)[] list)
    {
        var character = Battle[enemy];
        var arrived = false;
        var residue = new BattleMap.ClipResidue();

        for (var tries = 0; tries < 50 && !arrived; tries++)
        {
            var offset = Scaled(16);
            var spot = new MapPoint(SpotX[offset] + character.Position.X, SpotY[offset] + character.Position.Y);

            var seeable = false;
            for (var rank = 0; rank < 5; rank++)
            {
                // FarAway marks candidates that DistanceRow found unseen or unable; only the
                // others count for the sight test.
                if (list[rank].Distance != FarAway &&
                    Map.LineBlocked(spot, Battle[list[rank].Target].Position, enemy, list[rank].Target, 128, residue) == 0)
                {
                    seeable = true;
                }
            }

            if (!seeable)
            {
                continue;
            }

            character.Destination = spot;
            if (!FindPath(enemy))
            {
                continue;
            }

            GivePath(enemy);
            character.Action = CombatAction.Walk;
            character.PathIndex = 0;
            character.Moving = true;
            character.RepathAt = (ushort)(Scaled(90) + Clock + 30);
            arrived = true;
        }

        if (!arrived)
        {
            for (var rank = 0; rank < 5 && !arrived; rank++)
            {
                if (list[rank].Distance == FarAway)
                {
                    continue;
                }

                character.Destination = Battle[list[rank].Target].Position;
                // Target is set from the rank here; TryWalkCut resets it to -1 once the walk
                // starts.
                character.Target = (sbyte)rank;
                arrived = TryWalkCut(enemy);
            }
        }

        if (!arrived)
        {
            for (var slot = 5; slot < 13 && !arrived; slot++)
            {
                if (!Battle[slot].IsAble || slot == enemy)
                {
                    continue;
                }

                character.Destination = Battle[slot].Position;
                character.Target = (sbyte)slot;
                arrived = TryWalkCut(enemy);
            }
        }

        if (!arrived)
        {
            character.Target = -1;
        }
    }

    /// <summary>
    /// Starts a walk along a newly found path, cut to its first 20 steps by writing the 255
    /// terminator at index 20, so Arrive ends the walk there. Target is cleared, so Arrive drops
    /// any action on arrival and EnemyTurn can choose again. Returns false, leaving the combatant
    /// as it was, when no path is found.
    /// </summary>
    private bool TryWalkCut(int enemy)
    {
        var character = Battle[enemy];
        if (!FindPath(enemy))
        {
            return false;
        }

        GivePath(enemy);
        character.Path[20] = 255;
        character.Action = CombatAction.Walk;
        character.PathIndex = 0;
        character.Moving = true;
        character.RepathAt = (ushort)(Scaled(90) + Clock + 30);
        character.Target = -1;
        return true;
    }

    /// <summary>
    /// True only when FixCombatAcrossLevels is on and the two stand on different floors; without
    /// the fix, floors are not compared here.
    /// </summary>
    private bool OtherLevel(int a, int b) =>
        Battle.Behaviour.FixCombatAcrossLevels && Battle[a].Floor != Battle[b].Floor;

    /// <summary>
    /// Fills one enemy's distance row to the seen party members and records its nearest distance.
    /// </summary>
    private void DistanceRow(int n, bool[] seen)
    {
        var best = FarAway;
        var character = Battle[n];
        // Only an able enemy with no target gets its row rewritten. For any other enemy the old
        // row stays, and _best records FarAway.
        if (character.IsAble && character.Target == -1)
        {
            for (var j = 0; j < 5; j++)
            {
                if (Battle[j].IsAble && seen[j])
                {
                    // As in DirectionToward, the x difference is halved before Distance is taken.
                    var d = Distance(
                        (Battle[j].Position.X - character.Position.X) / 2,
                        Battle[j].Position.Y - character.Position.Y);
                    Battle.Reaches.SetCost(n * 5 + j, d);
                    if (d < best)
                    {
                        best = d;
                    }
                }
                else
                {
                    Battle.Reaches.SetCost(n * 5 + j, FarAway);
                }
            }
        }

        // _best pairs the nearest distance with the slot, so after EnemyTurn sorts _best each
        // entry still names its enemy.
        _best[n] = (best, n);
    }

    /// <summary>
    /// Puts an able combatant into fight mode. It sets InFight, clears the loop and aim set-up
    /// flags, and takes the combat half-size from its animation set. If that box collides at the
    /// current position, the normal half-size is restored and the 0x4000 flag bit cleared.
    /// Otherwise the combatant gets CombatBox.
    /// </summary>
    private void JoinFight(int i)
    {
        var character = Battle[i];
        if (!character.IsAble)
        {
            return;
        }

        character.Flags |= TacticalFlags.InFight;
        var slot = Slots[AnimationSet(i)];
        character.HalfWidth = slot.CombatHalfWidth;
        character.HalfHeight = slot.CombatHalfHeight;
        character.LoopSetUp = character.RestartLoop = character.AimSetUp = false;

        if (Map.Collides(i, character.Position.X, character.Position.Y).IsFree)
        {
            character.Flags |= TacticalFlags.CombatBox;
        }
        else
        {
            character.HalfWidth = slot.HalfWidth;
            character.HalfHeight = slot.HalfHeight;
            character.Flags &= (TacticalFlags)0xBFFF;
        }
    }

    /// <summary>
    /// Calls JoinFight again for each able combatant that is in the fight but lacks CombatBox, so
    /// one whose combat box collided earlier can get it once its spot is free.
    /// </summary>
    private void RetryCombatBoxes()
    {
        for (var i = 0; i < 13; i++)
        {
            var character = Battle[i];
            if (!character.IsAble || (character.Flags & TacticalFlags.InFight) == 0 ||
                (character.Flags & TacticalFlags.CombatBox) != 0)
            {
                continue;
            }

            JoinFight(i);
        }
    }

    /// <summary>
    /// 1 means this combatant's last missile attempt in MeleeExchanges found its line blocked; it
    /// is reset to 0 whenever the combatant next acts.
    /// </summary>
    public int FireBlocked(int i) => _fireBlocked[i];

    /// <summary>
    /// Carries out due actions for all thirteen slots. A combatant acts when it has an attack
    /// action, is not moving, its EngageAt has come, and its state is Ready. Missiles are first
    /// checked for a blocked line and melee for the target still being hostile and in reach, then
    /// Swing builds the animation sequence. Moving combatants go through Approach, and every slot,
    /// able or not, has its due modifiers ended.
    /// </summary>
    private void MeleeExchanges()
    {
        ClockPhase?.Invoke(-2);
        for (var i = 0; i < 13; i++)
        {
            var character = Battle[i];
            if (!character.IsAble)
            {
                Effects.EndModifiersDue(i);
                continue;
            }

            var acting = (character.Action & (CombatAction.Melee | CombatAction.Berserk |
                CombatAction.Vulnerable | CombatAction.Standard | CombatAction.Parry |
                CombatAction.Missile | CombatAction.UseItem)) != 0 &&
                !character.Moving && character.EngageAt <= Clock && character.State == ActionState.Ready;
            if (acting)
            {
                _fireBlocked[i] = 0;

                // In a dragon fight, slot 5 picks its victim just before acting, and only while
                // the result is still Running.
                if (Battle.DragonFight != 0 && i == 5 && Battle.Result == BattleResult.Running)
                {
                    DragonPicksVictim(character);
                }

                var target = character.Target;
                if ((character.Action & CombatAction.Missile) != 0 && target >= 0)
                {
                    // Only a LineBlocked result of exactly 1 counts as blocked here. A blocked
                    // party member keeps its order and retries 30 plus Scaled(60) clock units
                    // later. A blocked enemy finishes and drops its target so EnemyTurn chooses
                    // again.
                    if (Map.LineBlocked(character.Position, Battle[target].Position, i, target, 128, null) == 1)
                    {
                        if (character.Pose != Pose.Fighting)
                        {
                            SetPose(i, Pose.Fighting);
                            character.Frame = 0;
                        }

                        _fireBlocked[i] = 1;
                        _view.RowChanged(i);
                        if (i < 5)
                        {
                            character.EngageAt = (ushort)(Scaled(60) + Clock + 30);
                        }
                        else
                        {
                            character.State = ActionState.Finished;
                            character.Target = -1;
                        }
                    }
                    else
                    {
                        _view.RowChanged(i);
                    }
                }

                if (_fireBlocked[i] == 0)
                {
                    // A melee action whose target fails HostilePair ends without a swing; the
                    // continue also skips Approach for this slot on this pass.
                    if ((character.Action & CombatAction.Melee) != 0 && !HostilePair(i, target))
                    {
                        character.State = ActionState.Finished;
                        character.Target = -1;
                        Effects.EndModifiersDue(i);
                        continue;
                    }

                    // Frame -1, the Swinging state and NextFrameAt equal to Clock make the swing
                    // animation due now. The next engagement is due 60 plus Scaled(30) clock units
                    // later.
                    character.Frame = -1;
                    character.State = ActionState.Swinging;
                    character.NextFrameAt = Clock;
                    Attacks.UpdateAttackRate(Battle, i);
                    character.EngageAt = (ushort)(Scaled(30) + Clock + 60);
                    Swing(i, target);
                }
            }

            if (character.Moving)
            {
                Approach(i);
            }

            Effects.EndModifiersDue(i);
        }
    }

    /// <summary>
    /// Resolves one attack through Attacks.Attack and loads the attacker's Sequence from the frames
    /// of target, the slot of i's AnimationSet. defender, the slot of the attacker's AnimationSlot,
    /// supplies NoParrySequence. As read here, target.Sequences holds attack frames from index 0,
    /// parry frames from 5, and five-frame miss variants from 10.
    /// </summary>
    private void Swing(int i, int t)
    {
        var attacker = Battle[i];
        var target = Slots[AnimationSet(i)];
        var defender = Slots[attacker.AnimationSlot];

        var outcome = Attacks.Attack(Battle, i, t, target.CanMiss, defender.NoParrySequence);
        // A non-negative Reaction becomes the attacker's Exchange; a negative one leaves it
        // unchanged.
        if (outcome.Reaction >= 0)
        {
            attacker.Exchange = (Exchange)(byte)outcome.Reaction;
        }

        if (outcome.Result == HitResult.Missed)
        {
            // Example: MissVariant 1 copies Sequences[15..19].
            for (var k = 0; k < 5; k++)
            {
                attacker.Sequence[k] = target.Sequences[10 + 5 * outcome.MissVariant + k];
            }
            attacker.SequenceLength = 5;
            return;
        }

        if (outcome.Result == HitResult.Parried)
        {
            // In a dragon fight, parries and hits both return before any sequence is written.
            if (Battle.DragonFight != 0)
            {
                return;
            }

            if (!defender.NoParrySequence)
            {
                // Only the low seven bits of AimLength are the frame count, and a count of 0
                // leaves an empty sequence. With NoParrySequence set, a parry falls through and
                // plays the normal attack frames.
                var aimLength = target.AimLength & 127;
                if (aimLength == 0)
                {
                    attacker.SequenceLength = 0;
                    return;
                }

                attacker.SequenceLength = aimLength;
                for (var k = 0; k < aimLength && k < attacker.Sequence.Length; k++)
                {
                    attacker.Sequence[k] = target.Sequences[5 + k];
                }
                return;
            }
        }

        if (Battle.DragonFight != 0)
        {
            return;
        }

        var length = target.AttackLength;
        attacker.SequenceLength = length;
        // Copying stops at the length of the attacker's Sequence even when AttackLength is larger.
        for (var k = 0; k < length && k < attacker.Sequence.Length; k++)
        {
            attacker.Sequence[k] = target.Sequences[k];
        }
    }

    /// <summary>
    /// Tells whether i and j can exchange blows. In a dragon fight slot 5 always can. Otherwise j
    /// must exist and share i's floor, each side is probed with argument 4, and the pair counts if
    /// either is in the other's reach.
    /// </summary>
    private bool HostilePair(int i, int j)
    {
        if (i == 5 && Battle.DragonFight != 0)
        {
            return true;
        }

        if (j == -1 || Battle[i].Floor != Battle[j].Floor)
        {
            return false;
        }

        Probe(i, 4);
        if (_inReach[j])
        {
            return true;
        }

        // The second Probe overwrites _inReach, which is why the first result is checked before
        // it.
        Probe(j, 4);
        return _inReach[i];
    }

    /// <summary>
    /// Turns AttackFacing by up to one step. A Scaled(DartAlongY) result below 2 adds one, above 7
    /// subtracts one, and the direction wraps within 0–7. Example: AttackFacing 7 with a result of
    /// 1 gives 8, which wraps to 0.
    /// </summary>
    private int PushDirection(int i)
    {
        var direction = Battle[i].AttackFacing;
        var wiggle = Scaled(DartAlongY);
        if (wiggle < 2)
        {
            direction++;
        }

        if (wiggle > 7)
        {
            direction--;
        }

        if (direction > 7)
        {
            direction = 0;
        }

        if (direction < 0)
        {
            direction = 7;
        }

        return direction;
    }

    /// <summary>
    /// Handles one pass of a moving combatant. A Held one only has its frame reset. Reaching the
    /// 255 terminator ends the walk through Arrive. Otherwise, when RepathAt is due, the path is
    /// searched again, toward the target's current position if there is a target.
    /// </summary>
    private void Approach(int i)
    {
        var character = Battle[i];
        if (character.Held)
        {
            character.Frame = 0;
            return;
        }

        // Casting PathIndex to byte and taking modulo 250 keeps the index within 0–249, the size
        // SavePath also caps at.
        var step = character.Path[(byte)character.PathIndex % 250];
        if (step == 255)
        {
            Arrive(i);
            return;
        }

        // -1 marks no pending step; a step already queued is not overwritten.
        if (character.QueuedStep == -1)
        {
            character.QueuedStep = step;
        }

        if (character.RepathAt <= Clock)
        {
            if (character.Target != -1)
            {
                character.Destination = Battle[character.Target].Position;
            }

            if (FindPath(i))
            {
                GivePath(i);
                character.PathIndex = 0;
            }
            else
            {
                // To test the destination, the combatant is placed there for the Collides call and
                // then put back; Map.LastMask then holds a bit per blocking slot.
                var at = character.Position;
                character.Position = character.Destination;
                var blockage = Map.Collides(i, character.Position.X, character.Position.Y);

                // The action is dropped only when the destination is blocked and at least one
                // blocker is standing still; if every blocker is still moving, the walk goes on.
                // An enemy that gives up gets NoTarget and waits for its rotation pass in
                // EnemyTurn.
                if (!blockage.IsFree && StandingOneBlocks())
                {
                    CancelAction(i);
                    character.State = ActionState.Idle;
                    character.Moving = false;
                    character.Target = -1;
                    character.ClearOrders();
                    if (i >= 5)
                    {
                        character.Flags |= TacticalFlags.NoTarget;
                    }
                }

                character.Position = at;
            }
            // Repathing repeats every 30 plus Scaled(60) clock units, whether or not the search
            // succeeded.
            character.RepathAt = (ushort)(Scaled(60) + Clock + 30);
        }
    }

    /// <summary>
    /// True when any slot whose bit j is set in Map.LastMask, from the last Collides call, is not
    /// moving.
    /// </summary>
    private bool StandingOneBlocks()
    {
        for (var j = 0; j < 13; j++)
        {
            if ((Map.LastMask & (1 << j)) != 0 && !Battle[j].Moving)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ends a walk: stops movement, clears the 0x1000 flag bit, sets Ready and takes the next
    /// queued order. An attack action held before, or taken from the queue, is due at once.
    /// AttackFacing is copied from Facing only when the attack comes from the queue. Any action
    /// left without a target becomes None, which ends the targetless walks that TryWalkCut starts.
    /// </summary>
    private void Arrive(int i)
    {
        var character = Battle[i];
        if (character.Frame != 0)
        {
            character.Frame = 0;
        }

        character.Moving = false;
        character.Flags &= (TacticalFlags)0xEFFF;
        character.State = ActionState.Ready;
        var chained = false;

        if ((character.Action & (CombatAction.Melee | CombatAction.Berserk | CombatAction.Vulnerable |
                                 CombatAction.Standard | CombatAction.Parry | CombatAction.Missile |
                                 CombatAction.UseItem)) != 0)
        {
            character.EngageAt = Clock;
            chained = true;
        }

        character.TakeNextOrder();

        if ((character.Action & (CombatAction.Melee | CombatAction.Berserk | CombatAction.Vulnerable |
                                 CombatAction.Standard | CombatAction.Parry | CombatAction.Missile |
                                 CombatAction.UseItem)) != 0)
        {
            character.EngageAt = Clock;
            if (!chained)
            {
                character.AttackFacing = character.Facing;
            }
        }

        if (character.Target == -1 && character.Action != CombatAction.None)
        {
            character.Action = CombatAction.None;
        }

        if (i < 5)
        {
            _view.RowChanged(i);
        }
    }

    /// <summary>
    /// Returns an eight-way facing toward the target, or toward Destination for a targetless
    /// UseItem, and keeps SpriteFacing when there is neither. Unlike DirectionToward it uses the
    /// full x difference. Quadrants 0 and 2 split only on whether |dy|/|dx| reaches 1; quadrants 1
    /// and 3 split on 4·|dy|/|dx| being 0, 1–3, 4–9, or more.
    /// </summary>
    public int FacingToTarget(int i)
    {
        var character = Battle[i];

        int dx, dy;
        if (character.Action == CombatAction.UseItem && character.Target == -1)
        {
            dx = character.Destination.X - character.Position.X;
            dy = character.Destination.Y - character.Position.Y;
        }
        else if (character.Target >= 0)
        {
            dx = Battle[character.Target].Position.X - character.Position.X;
            dy = Battle[character.Target].Position.Y - character.Position.Y;
        }
        else
        {
            return character.SpriteFacing;
        }

        var absDy = Math.Abs(dy);
        var absDx = Math.Abs(dx);

        int ratio;
        int rational;
        if (absDx == 0)
        {
            rational = ratio = 20;
        }
        else
        {
            ratio = absDy / absDx;
            rational = absDy * 4 / absDx;
        }

        // Examples: dx 10, dy 6 is quadrant 1 with rational 24/10 = 2, band 1, facing 3. dx 10, dy
        // -6 is quadrant 0 with ratio 0, band 0, facing 2. dx 0, dy 5 is quadrant 1 with rational
        // 20, band 3, facing 5.
        var quadrant = dx >= 0 && dy < 0 ? 0 : dx >= 0 ? 1 : dy >= 0 ? 2 : 3;
        var band = quadrant is 0 or 2
            ? (ratio != 0 ? 1 : 0)
            : rational == 0 ? 0 : rational <= 3 ? 1 : rational <= 9 ? 2 : 3;

        return new[,] { { 2, 1, 0, 0 }, { 2, 3, 4, 5 }, { 6, 5, 0, 0 }, { 6, 7, 0, 1 } }[quadrant, band];
    }

    /// <summary>
    /// Searches a path for combatant i using its animation set's step sizes, passing callbacks that
    /// open doors during the search and run AiPathHook for i. The result is left in the shared
    /// Paths buffer.
    /// </summary>
    private bool FindPath(int i)
    {
        var geometry = Slots[AnimationSet(i)];
        return Paths.Find(Battle, i, geometry.StepX, geometry.StepY,
            pressed => OpenDoorsForSearch(pressed), () => AiPathHook(i));
    }

    /// <summary>
    /// Copies the shared search result into the combatant's own Path; every caller here does so
    /// right after a successful FindPath.
    /// </summary>
    private void GivePath(int i) =>
        PathFinder.GiveTo(Battle[i].Path, Paths.Path, Paths.PathLength);

    public int SavedPathLength { get; set; }

    /// <summary>
    /// Keeps a copy of the current search result, one entry more than its length and at most 250,
    /// so GiveSavedPath can hand it out after later searches.
    /// </summary>
    private void SavePath()
    {
        SavedPathLength = Paths.PathLength;
        Array.Copy(Paths.Path, SavedPath, Math.Min(SavedPathLength + 1, 250));
    }

    private void GiveSavedPath(int i) => PathFinder.GiveTo(Battle[i].Path, SavedPath, SavedPathLength);

    /// <summary>
    /// Leaves a pile where combatant c fell. With FixPileOfOtherLevel, a combatant on another valid
    /// floor leaves it on its own floor; otherwise the pile goes on the shown floor. If the slot
    /// drops loot and a pile on that level lies near c, both contents are merged into a newly
    /// appended store block for the new pile, and the older pile stays in LootPiles.
    /// </summary>
    private void LeavePile(Combatant c, AnimationSlot slot)
    {
        var store = Store.Loot;
        var wrongLevel = Battle.Behaviour.FixPileOfOtherLevel && c.Floor >= 0 && c.Floor < _levels.Count &&
                         c.Floor != Battle.FloorShown;
        var level = wrongLevel ? c.Floor : Battle.FloorShown;

        var pile = new LootPile { Level = level };
        if (slot.DropsLoot)
        {
            var carriedCount = c.Items.Count;
            // The window is half-open: a pile X from c.X-16 up to but excluding c.X+16, and the
            // same for Y. FindIndex takes the first such pile.
            var previous = LootPiles.FindIndex(p => p.Level == level &&
                                                     c.Position.X - 16 <= p.Position.X &&
                                                     p.Position.X < c.Position.X + 16 &&
                                                     c.Position.Y - 16 <= p.Position.Y &&
                                                     p.Position.Y < c.Position.Y + 16);

            if (previous == -1)
            {
                pile.Count = carriedCount;
                pile.Offset = store.Append(c.Items, carriedCount);
            }
            else
            {
                var offsetOfPile = new[] { LootPiles[previous].Offset };
                // Only the low byte of the old Count is used. A negative Offset means the old pile
                // holds nothing in the store, so nothing is taken.
                var countInPile = new[] { LootPiles[previous].Count & 255 };

                _lootList.Clear();
                if (offsetOfPile[0] >= 0)
                {
                    store.Take(_lootList, 0, countInPile, offsetOfPile, 1);
                }

                LootStore.Merge(_lootList, c.Items, carriedCount);
                var offset = store.Append(_lootList, _lootList.Count);

                pile.Offset = offset;
                pile.Count = _lootList.Count;

                // Piles with Offset -1, the duplicates GatherLoot marks, are pointed at the same
                // new block.
                foreach (var other in LootPiles)
                {
                    if (other.Offset == -1)
                    {
                        other.Offset = offset;
                        other.Count = _lootList.Count;
                    }
                }
            }
        }

        pile.Position = c.Position;
        // Only piles on the shown floor are nudged, using the view's screen tiles.
        if (!wrongLevel)
        {
            pile.Position = NudgePile(pile.Position);
        }

        // CorpseKind 1 shows the pile and 0 hides it; any other value leaves Visible at its
        // initial value.
        if (slot.CorpseKind == 1)
        {
            pile.Visible = true;
        }
        else if (slot.CorpseKind == 0)
        {
            pile.Visible = false;
        }

        LootPiles.Add(pile);
    }

    /// <summary>
    /// Shifts a pile within its tile depending on which neighbouring screen tiles match its own.
    /// </summary>
    private MapPoint NudgePile(MapPoint at)
    {
        int[] dx = { -8, 8, -8, 8 };
        int[] dy = { -4, -4, 4, 4 };

        var x = at.X;
        var y = at.Y;
        // x -= ex moves x to offset 24 within its 32-wide cell, and x += mx moves it to offset 8.
        // y -= ey moves y to offset 12, and y += my moves it to offset 4. Example: x 100 has
        // offset 4, so ex is -20 and x -= ex gives 120, offset 24.
        var ex = x % 32 - 24;
        var ey = y % 16 - 12;
        var mx = -(x % 32 - 8);
        var my = -(y % 16 - 4);

        // The tile index is x with its low five bits cleared, times 8, plus y/16. Neighbours are
        // read at offsets (-8,-4), (8,-4), (-8,4) and (8,4), in that order.
        var central = _view.ScreenTileOf((x & 65504) * 8 + (y >> 4));
        var around = new int[4];
        var beside = 0;
        for (var j = 0; j < 4; j++)
        {
            around[j] = _view.ScreenTileOf((dx[j] + x & 0xFFE0) * 8 + (dy[j] + y >> 4));
            if (around[j] == central)
            {
                beside++;
            }
        }

        // With two matches, neighbours 0 and 1 move y to 12, 0 and 2 move x to 24, 2 and 3 move y
        // to 4, and any other pair moves x to 8. One match moves both: to 24/12 for neighbour 0,
        // 8/12 for 1, 24/4 for 2 and 8/4 for 3. With zero, three or four matches the position is
        // kept.
        if (beside == 2)
        {
            if (around[0] == central && around[1] == central)
            {
                y -= ey;
            }
            else if (around[0] == central && around[2] == central)
            {
                x -= ex;
            }
            else if (around[2] == central && central == around[3])
            {
                y += my;
            }
            else
            {
                x += mx;
            }
        }
        else if (beside == 1)
        {
            if (around[0] == central)
            {
                x -= ex;
                y -= ey;
            }
            else if (around[1] == central)
            {
                x += mx;
                y -= ey;
            }
            else if (central == around[2])
            {
                x -= ex;
                y += my;
            }
            else
            {
                x += mx;
                y += my;
            }
        }

        return new MapPoint(x, y);
    }

    /// <summary>
    /// Collects the piles added since the last gather, together with Recoverables, into one new
    /// store block. Piles with Offset -2 are left out. When several piles share an offset, only the
    /// first keeps it, and the others get -1 both in LootPiles and in the list passed to
    /// store.Take. The block goes to the first pile with Offset -1, which also becomes the leader's
    /// LootPile.
    /// </summary>
    private void GatherLoot()
    {
        var store = Store.Loot;

        var offsets = new List<int>();
        var counts = new List<int>();
        var indices = new List<int>();
        for (var i = store.Gathered; i < LootPiles.Count; i++)
        {
            if (LootPiles[i].Offset == -2)
            {
                continue;
            }

            offsets.Add(LootPiles[i].Offset);
            indices.Add(i);
            counts.Add(LootPiles[i].Count);
        }

        var contributing = offsets.Count;

        for (var i = 0; i < contributing - 1; i++)
        {
            for (var j = i + 1; j < contributing; j++)
            {
                if (offsets[i] == offsets[j])
                {
                    LootPiles[indices[j]].Offset = -1;
                    offsets[j] = -1;
                }
            }
        }

        _lootList.Clear();
        // Recoverables come first in _lootList; store.Take adds the piles' items after them,
        // starting at the current count.
        foreach (var item in Recoverables)
        {
            _lootList.Add(new ItemStack(
                item.Item, item.Kind, item.Quality, item.Count, item.Pad));
        }

        var offsetArray = offsets.ToArray();
        if (contributing != 0)
        {
            store.Take(_lootList, _lootList.Count, counts.ToArray(), offsetArray, contributing);
        }

        var party = Battle[Battle.Leader];
        // LootPile stays 0 when nothing was gathered, and _lootLeft records whether anything was.
        party.LootPile = 0;

        if (contributing < 1 && Recoverables.Count == 0)
        {
            _lootLeft = false;
        }
        else
        {
            _lootLeft = true;
            var offset = store.Append(_lootList, _lootList.Count);
            int q;
            for (q = 0; q < LootPiles.Count; q++)
            {
                if (LootPiles[q].Offset == -1)
                {
                    LootPiles[q].Count = _lootList.Count;
                    LootPiles[q].Offset = offset;
                    party.LootPile = q;
                    break;
                }
            }

            // With no -1 pile to hold the block, LootPile becomes minus the Recoverables count and
            // the block's offset is kept in _gatheredOffset.
            if (q == LootPiles.Count)
            {
                party.LootPile = -Recoverables.Count;
                _gatheredOffset = offset;
            }
        }

        // Gathered moves past every pile now listed, so the next call starts with later piles.
        // Recoverables is emptied only after its count was used above.
        store.Gathered = LootPiles.Count;
        Recoverables.Clear();
    }
}
