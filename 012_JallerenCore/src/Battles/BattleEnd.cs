using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles;

/// <summary>
/// The interface-based references to e.g. the GUI (which cannot live in the Core project) are <c>IBattleEndActions</c>.
/// </summary>
public static class BattleEnd
{
	/// <summary>
	/// The floor of a member who left the combat level through an exit.
	/// </summary>
	public const int LeftThroughExit = -99;

	/// <summary>
	/// <c>LOOTSKIP?</c>: is this member out of the combat level? Slots outside the party are not.
	/// </summary>
	public static bool LootSkips(Battle b, int slot)
	{
		// Only party slots 0 to 4 can have left; enemy slots and out-of-range values give false.
		if (slot < 0 || slot >= 5)
			return false;

		if (!b.Behaviour.FixLootExitTestReadsWords)
			return (sbyte)b[2 * slot].Floor == LeftThroughExit && (sbyte)b[2 * slot + 1].Floor == -1;

		return b[slot].Floor == LeftThroughExit;
	}

	/// <summary>
	/// Ends the fight if it should have ended:
	/// flees, left, retreats, victories and the drawn-out end pieces. Returns true if the caller must stop.
	/// </summary>
	public static bool IsOver(Battle b, IBattleEndActions actions)
	{
		// The first five combatants are the party and slots 5 to 12 are the enemies. The loops
		// below rely on this split.
		Combatant[] c = [.. b.Combatants.Take(5)];
		var r2 = true;
		int r3 = 0, r5;
		ushort r7;

		if (b.Result is BattleResult.Surrendered or BattleResult.FellIntoPit)
			// Surrendered, fell into pit
			return true;

		if (b.Result == BattleResult.TimedExit && b.Clock > b.TimedExitTime)
			// escape timer expired
			return true;
		int r8;
		// If no enemy is able, the shown floor counts as the enemy floor.
		b.EnemyFloor = b.FloorShown;
		for (r5 = 5; r5 < 13; r5++)
		{ // first able enemy's floor
			if (b[r5].IsAble)
			{
				b.EnemyFloor = b[r5].Floor;
				break;
			}
		}
		r8 = b.EnemyFloor;

		// r3 counts members who used an exit. r2 stays true only while no able member stands on
		// the enemy floor.
		foreach (var m in c)
		{
			if (m.Floor == LeftThroughExit)
				// number of out-of-combat-level party members
				r3 += 1;
			else if (m.IsAble && m.Floor == r8)
				// at least one party member on the enemy's level
				r2 = false;
		}
		// With this behaviour, an able member still on a third floor keeps the fight from counting
		// as a flight.
		if (r2 && r3 != 0 && b.Behaviour.FixExitedMemberStrandsTheRest && c.Any(m => m.IsAble && m.Floor != LeftThroughExit && m.Floor != r8))
			r2 = false;

		// A flight needs at least one exited member. If nobody exited, the checks below decide
		// instead.
		if (r2 && r3 != 0)
		{
			// the party has left the combat level
			b.Result = b.RealCombat ? BattleResult.Fled : BattleResult.LeftBeforeFight;
			b.ResultCard = b.RealCombat ? b.ExitCards.Fled : b.ExitCards.LeftBeforeFight;

			foreach (var m in c)
			{
				// Able or unconscious members who did not exit are left behind as Away.
				if (m.Floor != LeftThroughExit && m.Status is CharacterStatus.Able or CharacterStatus.Unconscious)
					m.Status = CharacterStatus.Away;
			}
			return true;
		}

		if (b.RealCombat)
		{
			r2 = true;
			int r4 = 0;
			foreach (var m in c)
			{
				if (m.Floor == r8 && m.IsAble)
				{
					r2 = false; // enemy on the party's level
				}
				else if (m.Floor != r8 && m.IsAble)
				{
					r4 += 1;
				}
			}

			// No able member faces the enemy, yet some are able elsewhere. Because r2 holds, only
			// unconscious members on the enemy floor become Away.
			if (r2 && r4 != 0)
			{
				foreach (var m in c)
				{
					if (m.Floor == r8 && m.Status is CharacterStatus.Able or CharacterStatus.Unconscious)
						m.Status = CharacterStatus.Away;
				}
				actions.LootAfterFight();
				var r6 =
					Array.FindIndex(c,
						m =>
							(m.IsAble && (!b.Behaviour.FixExitedMemberStrandsTheRest || m.Floor != LeftThroughExit)));

				// If no member qualifies, control falls through to the end-of-combat checks.
				if (r6 >= 0)
				{
					b.PartyFloor = c[r6].Floor;
					actions.SwitchLevel(b.PartyFloor);

					for (int r5a = 5; r5a < 13; r5a++)
						b[r5a].Status = CharacterStatus.Empty;

					// A null result keeps the member found above. A result of 5 means nobody can
					// lead.
					r6 = ChooseNewLeader(b) ?? r6;
					LeaveCombatMode(b, actions);
					Recover(b, actions);
					actions.RedrawAround(r6);
					return false;
				}
			}

			// end the combat
			r2 = true;
			// r3a means no able enemy. r7a means nobody on the enemy floor is able or unconscious,
			// so r7a implies r2.
			bool r3a = true;
			bool r7a = true;
			foreach (var m in c)
			{
				if (m.Status != CharacterStatus.Empty && m.Floor != LeftThroughExit && m.Floor == r8)
				{
					if (m.IsAble)
					{
						r2 = false;
						r7a = false;
					}
					else if (m.Status == CharacterStatus.Unconscious)
					{
						r7a = false;
					}
				}
			}
			for (int r5a = 5; r5a < 13; r5a++)
				// all enemies unable
				if (b[r5a].IsAble)
				{
					r3a = false;
					break;
				}

			if (r2 | r3a | r7a)
			{
				LeaveCombatMode(b, actions);
				if (r3a)
				{
					b.Result = BattleResult.Won;
					// The sum wraps modulo 65536, as does Clock + 240 below.
					b.EndTime = (ushort)(b.Clock + 60);
				}

				// r7a is tested first and can replace Won. Lost from an able exited member sets no
				// new EndTime.
				if (r7a)
				{
					foreach (var m in c)
					{
						if (m.IsAble && m.Floor == LeftThroughExit)
							b.Result = BattleResult.Lost;
					}
					if (b.Result != BattleResult.Lost)
					{
						b.Result = BattleResult.AllDown;
						b.EndTime = (ushort)(b.Clock + 240);
					}
				}
				else if (r2)
				{
					b.Result = BattleResult.Lost;
					b.EndTime = (ushort)(b.Clock + 240);
				}
			}
		}

		// This clock value is compared with EndTime at the end of the method.
		r7 = b.Clock;

		if (b.Result == BattleResult.Fled)
			b.ResultCard = b.ExitCards.Fled;
		else if (b.Result == BattleResult.Lost)
			b.ResultCard = b.ExitCards.Lost;

		// A defeat only ends the fight once its 240-tick delay has passed.
		if ((b.Result is BattleResult.Lost or BattleResult.AllDown) && b.Clock > b.EndTime)
			return true;

		if (b.Result == BattleResult.Won && b.EndTime < b.Clock)
		{
			// END testing: the victory, once its delay has passed
			for (r5 = 5; r5 < 13; r5++)
				b[r5].Status = CharacterStatus.Empty;

			// Any nonzero value makes the party leave after the victory.
			if (b.DragonFight != 0)
				b.LeaveAfterVictory = true;

			foreach (var m in c)
			{
				if (m.Status != CharacterStatus.Empty)
					m.Action = CombatAction.None;
			}

			actions.VictoryCleanUp();
			if (b.DragonFight == 73)
				actions.RedrawAround(-1);
			ChooseNewLeader(b);
			actions.LootAfterFight();
			Recover(b, actions);
			actions.OpenLoot(b.Leader);
			b.ResultCard = b.ExitCards.Won;

			if (b.LeaveAfterVictory)
				return true;

			if (b.Persistent && b.LeaveAfterVictory == false)
				b.Result = BattleResult.Running;
		}

		// Persistent battles never stop here. Others stop once the clock passes EndTime.
		if (b.Result != BattleResult.Running && !b.Persistent)
			return r7 > b.EndTime; // wait for END before returning to stats

		return false;
	}

	/// <summary>
	/// <c>ChooseLeader</c>: the leader died or left — a living member leads. Returns null when the leader needs no
	/// replacement, the index of the chosen member, or the party size when no member can lead.
	/// </summary>
	private static int? ChooseNewLeader(Battle b)
	{
		// A leader in any other status, such as Able or Unconscious, keeps the lead.
		if (b[b.Leader].Status is not (CharacterStatus.Empty or CharacterStatus.Dead or CharacterStatus.Away))
			return null;

		for (int i = 0; i < 5; i++)
		{
			// The first able or unconscious slot takes the lead, and the active member follows it.
			if (b[i].Status is CharacterStatus.Able or CharacterStatus.Unconscious)
			{
				b.Leader = b.ActiveMember = i;
				return i;
			}
		}

		return 5;
	}

	/// <summary>
	/// <c>LeaveCombatMode</c>: ends combat mode and clears the alarm.
	/// </summary>
	public static void LeaveCombatMode(Battle b, IBattleEndActions actions)
	{
		b.RealCombat = false;
		b.Alarm = 0;
		actions.LeftCombatMode();
	}

	/// <summary>
	/// <c>Recover</c>: after the fight, able and unconscious members lose their pending damage and get back to at least
	/// 3/4 of their maximum endurance; unconscious members wake up.
	/// </summary>
	public static void Recover(Battle b, IBattleEndActions actions)
	{
		for (int i = 0; i < 5; i++)
		{
			Combatant c = b[i];
			// Set for every slot, empty and dead ones included.
			c.RecoverAt = b.Clock;

			if (c.Status is CharacterStatus.Able or CharacterStatus.Unconscious)
			{
				c.DamageNumber = 0;
				c.WasHit = false;
				c.QueuedEndurance = 0;
				c.QueuedStrength = 0;
				// Integer division: a maximum of 30 gives 22. Endurance is only raised, never
				// lowered.
				sbyte r0 = (sbyte)(c.MaximumEndurance * 3 / 4);
				if (c.Endurance < r0)
					c.Endurance = r0;
			}

			// Waking comes after the heal, so a woken member starts at or above the 3/4 floor.
			if (c.Status == CharacterStatus.Unconscious)
			{
				c.Status = CharacterStatus.Able;
				actions.PlaceWokenMember(i);
			}
		}
	}

	/// <summary>
	/// <c>ImproveSkills</c>: use-based skill growth after the fight.
	/// </summary>
	public static void ImproveSkills(Battle b, Action<int, int, int, int>? changed = null)
	{
		if (b.Result == BattleResult.FellIntoPit)
			return;

		for (int i = 0; i < 5; i++)
		{
			Combatant c = b[i];
			if (c.Status is not (CharacterStatus.Able or CharacterStatus.Unconscious))
				continue;

			SkillUse r2 = c.SkillsUsed;

			if (r2.HasFlag(SkillUse.HandWeaponHit))
			{
				TryImprove(b, i, b.Tables.SkillCategory(c.DefaultWeapon), 1, changed);
				// The mask keeps only bits set in 246 (11110110), clearing bits 0 and 3. The other
				// masks work the same way.
				r2 &= (SkillUse)246;
			}
			else if (r2.HasFlag(SkillUse.HandWeapon))
			{
				TryImprove(b, i, b.Tables.SkillCategory(c.DefaultWeapon), 0, changed);
				r2 &= (SkillUse)254;
			}

			if (r2.HasFlag(SkillUse.MissileHit))
			{
				TryImprove(b, i, b.Tables.SkillCategory(c.ReadiedWeapon), 1, changed);
				r2 &= (SkillUse)237;
			}
			else if (r2.HasFlag(SkillUse.Missile))
			{
				TryImprove(b, i, b.Tables.SkillCategory(c.ReadiedWeapon), 0, changed);
				r2 &= (SkillUse)253;
			}

			if (r2.HasFlag(SkillUse.Thrown))
			{
				TryImprove(b, i, (int)Skill.ThrownWeapons, 1, changed);
				r2 &= (SkillUse)251;
			}

			if (r2.HasFlag(SkillUse.ArtificeSucceeded))
			{
				TryImprove(b, i, (int)Skill.Artifice, 1, changed);
				r2 &= (SkillUse)159;
			}
			else if (r2.HasFlag(SkillUse.ArtificeTried))
			{
				TryImprove(b, i, (int)Skill.Artifice, 0, changed);
				r2 &= (SkillUse)191;
			}

			c.SkillsUsed = r2;
		}
	}

	/// <summary>
	/// <c>MImprove</c>: a growth attempt for one skill; mode 1 (a success) doubles the chance. Reports a change through
	/// <paramref name="changed" /> (member, skill, old value, new value).
	/// </summary>
	public static void TryImprove(Battle b, int member, int skill, int mode, Action<int, int, int, int>? changed)
	{
		Combatant c = b[member];
		int r0 = c.Skills[skill];
		// The chance falls as the skill rises. At skill 40, mode 1 gives 30 and mode 0 gives 15.
		int r1 = mode == 1 ? (100 - r0) / 2 : (100 - r0) / 4;

		if (r0 < 99 && b.RollScaled(100) <= r1)
		{
			int r2 = b.RollOneTo(b.Tables.SkillGainDie(b.Difficulty)) + b.Tables.SkillGainAddition(b.Difficulty);
			if (r2 == 0)
				return;
			sbyte r3 = c.Skills[skill];
			// The sum is narrowed to a signed byte, then clamped to 0..99.
			c.Skills[skill] = (sbyte)Math.Clamp((int)(sbyte)(r3 + r2), 0, 99);
			// The call fires whenever a nonzero gain was rolled, even if clamping left the value
			// unchanged.
			if (changed != null)
				changed(member, skill, r3, c.Skills[skill]);
		}
	}
}
