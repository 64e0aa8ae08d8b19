/*
 * Keeps the tactical map in step with where combatants stand, and changes the level bytes when
 * something is set off. PrepareLevels runs once per battle: it moves each chest's item list into
 * the loot store and rebases the wall-group offsets, so that WallGroup and RevealGroup can read
 * them later. Each tick, PartyLocations checks every able party member against the door, stairs,
 * chest and exit boxes, in that order, and then against the trigger records. For the leader, these
 * checks also set the menu states of the orders. Handlers for secret doors, traps, pits and alarms
 * edit the cell bytes, set LevelChanged, and turn triggers off by negating their first word.
 */
using System;
using System.Collections.Generic;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using static Jalleren.Core.Battles.Battle;

namespace Jalleren.Core.Battles.Tactics;

public sealed partial class TacticalBattle : IBattleEndActions
{
	/// <summary>
	/// Store.Prepared makes this run once per battle: the list-offset step adds ListBase in place,
	/// so a second run would shift the offsets again.
	/// </summary>
	void PrepareLevels()
	{
		if (Store.Prepared)
			return;
		Store.Prepared = true;
		foreach (var l in _levels)
		{
			// Each region record holds an item count at +11, a chest index at +12, and six-byte
			// item entries from +20 (a code word, then four bytes); the inner loop stops before an
			// entry would reach past byte 13308.
			for (int n = 0; n < l.GetByte(RegionCountAt); n++)
			{
				int r = RegionsAt + RegionSize * n;
				byte count = l.GetByte(r + 11);
				var items = new List<Jalleren.Core.Characters.ItemStack>();
				for (int j = 0; j < count && r + 20 + 6 * j + 6 <= 13308; j++)
				{
					int a = r + 20 + 6 * j;
					items.Add(new((ushort)l.GetWord(a), l.GetByte(a + 2), l.GetByte(a + 3), l.GetByte(a + 4), l.GetByte(a + 5)));
				}
				byte what = l.GetByte(r + 12);
				// The items go into the loot store whatever the chest index is, but the store
				// offset is saved in ChestOffsets only when the index at +12 fits the array.
				int arena = Store.Loot.Append(items, items.Count);
				if (what < Store.Loot.ChestOffsets.Length)
					Store.Loot.ChestOffsets[what] = arena;
			}
			for (int n = 0; n < l.GetByte(ListCountAt); n++)
				l.SetWord(ListsAt + 2 * n, l.GetWord(ListsAt + 2 * n) + ListBase);
			if (l.LevelNumber == Battle.FloorShown && (sbyte)l.Image[8017] >= 0)
				OpenGroupBit(l.LevelNumber, (sbyte)l.Image[8017]);
		}
	}

	/// <summary>
	/// Sets bit n of the level's open-group mask; a level outside 0..FlagsHighByte-1 is ignored,
	/// and an n outside 0..31 ORs in zero.
	/// </summary>
	void OpenGroupBit(int level, int n)
	{
		if (level >= 0 && level < FlagsHighByte)
			Store.DoorsOpened[level] |= (uint)(n >= 0 && n < 32 ? 1 << n : 0);
	}

	/// <summary>
	/// Yields the cells of wall group n. The group's list offset is read from the list table; each
	/// word in the list holds x in its high byte and y in its low byte, and 0xFFFF ends the list.
	/// </summary>
	System.Collections.Generic.IEnumerable<(int X, int Y)> WallGroup(int n)
	{
		if (n < 0 || n >= 64) yield break;
		ushort at = (ushort)Level.GetWord(ListsAt + 2 * n);
		for (int j = 0; at + j + 1 < 13308; j += 2)
		{
			ushort w = (ushort)Level.GetWord(at + j);
			if (w == 0xFFFF) yield break;
			yield return (w >> 8, w & 255);
		}
	}

	/// <summary>
	/// Marks the group open for the shown floor and clears bit 0x80 of byte 3 in each of its cells,
	/// which undoes the hiding done by LevelShown.
	/// </summary>
	void RevealGroup(int n)
	{
		OpenGroupBit(Battle.FloorShown, n);
		foreach (var c in WallGroup(n))
			Level.SetCellByte(c.X, c.Y, 3, (byte)(Level.CellByte(c.X, c.Y, 3) & ~0x80));
	}

	/// <summary>
	/// Runs when a floor is displayed: it rebuilds the twin-door marks and re-hides every wall
	/// group whose bit in the open mask is clear.
	/// </summary>
	void LevelShown()
	{
		Array.Clear(_twinDoor);
		for (int k = 0; k < 40; k++)
		{
			int at = DoorsAt + 14 * k;
			sbyte twin = (sbyte)Level.GetByte(at + 12);
			// A door that is already marked does not mark its own twin, so each pair is marked
			// once. For example, door 0 with twin 3 marks 3; door 3, with twin 0, is then skipped.
			if (!_twinDoor[k] && twin != -1 && twin >= 0 && twin < 40)
				_twinDoor[twin] = true;
		}
		uint open = Battle.FloorShown >= 0 && Battle.FloorShown < FlagsHighByte ? Store.DoorsOpened[Battle.FloorShown] : 0;
		for (int n = 0; n < Level.GetByte(9352); n++)
		{
			if ((open & 1) == 0)
			{
				foreach (var c in WallGroup(n))
					Level.SetCellByte(c.X, c.Y, 3, (byte)(Level.CellByte(c.X, c.Y, 3) | 0x80));
			}
			// The mask moves one bit per group. Group n tests bit n, and groups from 32 up see
			// zero, so they are always hidden here.
			open >>= 1;
		}
	}

	/// <summary>
	/// Runs the location checks each tick. For party slots 0..4, the first check whose flag changed
	/// calls Moved and skips the rest of the checks for that slot this tick. Slots 5..12 get only
	/// Triggers. Doors whose first word is positive and whose record byte +7 is zero open when any
	/// able combatant in slots 5..12 stands in their box.
	/// </summary>
	void PartyLocations()
	{
		void Moved(int w, bool entered)
		{
			if (entered)
				Battle[w].Flags |= TacticalFlags.PlaceChanged;
			_view.RowChanged(w);
			Battle[w].Flags &= ~TacticalFlags.EnteredRegion;
		}
		for (int slot = 0; slot < 5; slot++)
		{
			Combatant ch = Battle[slot];
			// Returns the new flag value when the bit has flipped from `before`, else null. On a
			// flip, it clears the bits of 255-keep: for keep 255-37, it clears the flag bits worth
			// 1, 4 and 32 and keeps every higher bit.
			bool? Changed(int before, int bit, int keep)
			{
				bool now = (((ushort)ch.Flags & bit) != 0);
				if ((before == 0 && now) || (before != 0 && !now))
				{
					ch.Flags = (TacticalFlags)((ushort)ch.Flags & ~(byte)~keep);
					return now;
				}
				return null;
			}
			if (ch.IsAble && (!Battle.Behaviour.FixPlaceActionsOnOwnLevel || ch.Floor == Battle.FloorShown))
			{
				int a0 = ((ushort)ch.Flags & 2) >> 1;
				DoorAt(slot);
				if (Changed(a0, 2, 255 - 37) is bool m0) { Moved(slot, m0); continue; }
				int p = (ushort)ch.Flags;
				OnStairsAt(slot);
				if (Changed(p & 1, 1, 255 - 38) is bool m1) { Moved(slot, m1); continue; }
				int a = ((ushort)ch.Flags & 4) >> 2;
				RegionAt(slot);
				if (Changed(a, 4, 255 - 35) is bool m2) { Moved(slot, m2); continue; }
				int z = ((ushort)ch.Flags & 32) >> 5;
				ZoneAt(slot);
				if (Changed(z, 32, 255 - 7) is bool m3) { Moved(slot, m3); continue; }
				Triggers(slot);
				ch.Flags &= ~TacticalFlags.EnteredRegion;
			}
		}
		for (int slot = 5; slot < 13; slot++)
		{
			if (Battle[slot].IsAble)
			{
				Triggers(slot);
			}
		}
		for (int i = 0; i < Level.GetByte(DoorCountAt); i++)
		{
			int a = DoorsAt + TriggerSize * i;
			if (Level.GetByte(13267 + i) == 0 && Level.GetByte(a + 7) == 0 && Level.GetWord(a) > 0)
			{
				var (dx, dy, dw, dh) = Box(a);
				for (int slot = 5; slot < 13; slot++)
				{
					if (Battle[slot].IsAble && Inside(Battle[slot].Position, dx, dy, dw, dh))
					{
						SetDoor(i, true, true);
						_view.MapChanged();
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Finds the first door box that holds combatant i. Byte +8 or +9 gives the door side (bit 7,
	/// then bit 6, from +8 before +9), and the low six bits give the cell. DoorOpens is true when
	/// that side's wall nibble is below 8. Every non-matching door seen before a match clears
	/// InDoorway.
	/// </summary>
	void DoorAt(int i)
	{
		Combatant c = Battle[i];
		int lastA = 0;
		for (int n = 0; n < Level.GetByte(8018); n++)
		{
			int a = DoorsAt + 14 * n;
			var (dx, dy, dw, dh) = Box(a);
			if (dx > 0)
			{
				if (Inside(c.Position, dx, dy, dw, dh))
				{
					int record8 = Level.GetByte(a + 8), record9 = Level.GetByte(a + 9);
					if ((record8 & 128) != 0) c.DoorSide = 0; else if ((record8 & 64) != 0) c.DoorSide = 1; else if ((record9 & 128) != 0) c.DoorSide = 2; else if ((record9 & 64) != 0) c.DoorSide = 3;
					uint wall = Level[record8 & 63, record9 & 63].Bits;
					lastA = c.DoorSide switch
					{
						0 => (int)(wall & 0xF0000) >> 16,
						1 => (int)(wall & 0x0F),
						2 => (int)(wall & 0xF000000) >> 24,
						3 => (int)(wall & 0xF00) >> 8,
						_ => lastA,
					};
					c.Flags |= TacticalFlags.InDoorway;
					c.DoorOpens = lastA < 8;
					c.Door = n;
					break;
				}
				c.Flags &= ~TacticalFlags.InDoorway;
			}
		}
		// Only the leader sets menu states, and only while Running.
		if (Battle.Leader != i || !Running)
		{
			return;
		}
		if ((c.Flags & TacticalFlags.InDoorway) != 0)
		{
			// A nonzero byte +7 locks the door. Outside real combat, that enables PickLock and, if
			// the combatant carries eater water, DissolveLock. In real combat the menu states are
			// left as they were.
			sbyte twin = (sbyte)Level.GetByte(DoorsAt + TriggerSize * c.Door + 7);
			if (twin != 0 && !Battle.RealCombat)
			{
				Menus.Set(OrdersItem.UseDoor, 2); Menus.Set(OrdersItem.DissolveLock, 2);
				Menus.Set(OrdersItem.PickLock, 1); LockIsDoor = true;
				FindEaterWater(i);
				if (c.DissolveSlot == -1)
					return;
				Menus.Set(OrdersItem.DissolveLock, 1);
				return;
			}
			else if (twin != 0)
				return;
			else
				Menus.Set(OrdersItem.UseDoor, 1);
		}
		else
		{
			Menus.Set(OrdersItem.UseDoor, 2);
			// RegionAt runs after this and sets the lock orders for a chest, so they are left
			// alone here.
			if ((c.Flags & TacticalFlags.AtChest) != 0)
				return;
		}
		Menus.Set(OrdersItem.DissolveLock, 2);
		Menus.Set(OrdersItem.PickLock, 2);
	}

	void FindEaterWater(int i) => Battle[i].DissolveSlot = WeakestEaterWater(Battle[i]);

	/// <summary>
	/// Picks the eater-water stack with the lowest quality below 100, taking the first one on a
	/// tie, or -1 if there is none.
	/// </summary>
	static int WeakestEaterWater(Combatant c)
	{
		int at = -1;
		int best = 100;
		for (int j = 0; j < c.Items.Count; j++)
			if (c.Items[j].Code == EaterWater && (byte)c.Items[j].Quality < best)
			{ at = j; best = (byte)c.Items[j].Quality; }
		return at;
	}

	void UseUpDissolveSlot(int i)
	{
		var c = Battle[i];
		// The mask turns -1 into 255. When Battle.Behaviour selects the first path, an index out
		// of range, or a slot that no longer holds eater water, is searched again, so 255 with ten
		// items leads to a fresh WeakestEaterWater.
		int slot = c.DissolveSlot & 0xFF;
		if (Battle.Behaviour.FixStaleDissolveSlot)
		{
			if (slot >= c.Items.Count || c.Items[slot].Code != EaterWater)
				slot = WeakestEaterWater(c);
			if (slot >= 0)
				Attacks.ConsumeSlot(Battle, i, slot);
			return;
		}
		ConsumeSlotAsOriginal(i, slot);
	}

	/// <summary>
	/// For m below 5 and k below 64, the item goes to Attacks.ConsumeSlot. Otherwise the pair is
	/// flattened to m*64+k and, when that lies in 0..319, the stack there loses one. For example, m
	/// 0 with k 255 gives 255, which is Battle[3].Items[63]; Stacks drops only when the count
	/// reaches zero and m is not negative.
	/// </summary>
	void ConsumeSlotAsOriginal(int m, int k)
	{
		if (m >= 5) return;
		if (m >= 0 && k < 64) { Attacks.ConsumeSlot(Battle, m, k); return; }
		int at = m * 64 + k;
		if (at < 0 || at >= 160 * 2) return;
		var pack = Battle[at / 64].Items;
		var s = pack[at % 64];
		pack[at % 64] = s with { Count = (byte)(s.Count - 1) };
		if (s.Count - 1 <= 0)
		{
			if (m < 0) return;
			Battle[m].Items.Stacks = (sbyte)(Battle[m].Items.Stacks - 1);
		}
	}

	/// <summary>
	/// Uses the same first-match scan as DoorAt. While the party's floor differs from the shown
	/// one, UseStairs is forced on and the exit reverts to StairsBack.
	/// </summary>
	void OnStairsAt(int i)
	{
		Combatant c = Battle[i];
		for (int n = 0; n < Level.GetByte(StairsCountAt); n++)
		{
			var (dx, dy, dw, dh) = Box(StairsAt + TriggerSize * n);
			if (Inside(c.Position, dx, dy, dw, dh))
			{
				c.StairsExit = n;
				c.Flags |= TacticalFlags.OnStairs;
				break;
			}
			c.Flags &= ~TacticalFlags.OnStairs;
		}
		if (Battle.Leader == i && Running)
		{
			if (Battle.PartyFloor != Battle.FloorShown)
			{
				Menus.Set(OrdersItem.UseStairs, 1);
				c.StairsExit = c.StairsBack;
				return;
			}
			Menus.Set(OrdersItem.UseStairs, (byte)((c.Flags & TacticalFlags.OnStairs) != 0 ? 1 : 2));
		}
	}

	/// <summary>
	/// Finds the chest box holding combatant i. For the leader it resets the four chest orders to 2
	/// and then enables exactly one path: lock (low seven bits of +8), then trap (+9), then open,
	/// with none in real combat.
	/// </summary>
	void RegionAt(int i)
	{
		Combatant c = Battle[i];
		for (int n = 0; n < Level.GetByte(RegionCountAt); n++)
		{
			int r = RegionsAt + RegionSize * n;
			var (dx, dy, dw, dh) = Box(r);
			if (dx > 0)
			{
				if (Inside(c.Position, dx, dy, dw, dh))
				{
					c.Chest = n;
					c.Flags |= TacticalFlags.AtChest;
					break;
				}
				c.Flags &= ~TacticalFlags.AtChest;
			}
		}
		if (Battle.Leader != i || !Running)
		{
			return;
		}
		if ((c.Flags & TacticalFlags.AtChest) != 0)
		{
			Menus.Set(OrdersItem.OpenChest, 2);
			Menus.Set(OrdersItem.PickLock, 2);
			Menus.Set(OrdersItem.DissolveLock, 2);
			Menus.Set(OrdersItem.DisarmTrap, 2);
			int at = RegionsAt + RegionSize * c.Chest;
			int locked = Level.GetByte(at + 8), trap = Level.GetByte(at + 9);
			if ((locked & 127) != 0 && !Battle.RealCombat)
			{
				Menus.Set(OrdersItem.PickLock, 1);
				LockIsDoor = false;
				FindEaterWater(i);
				if (c.DissolveSlot != -1)
					Menus.Set(OrdersItem.DissolveLock, 1);
				return;
			}
			if (trap != 0 && !Battle.RealCombat)
			{
				Menus.Set(OrdersItem.DisarmTrap, 1);
				switch (trap)
				{
				// Other trap values keep the previous DisarmText.
				case 20: Menus.DisarmText = 1522; break;
				case 50: Menus.DisarmText = 1548; break;
				case 80: Menus.DisarmText = 1576; break;
				}
				return;
			}
			if ((locked & 127) == 0 && trap == 0 && !Battle.RealCombat)
				Menus.Set(OrdersItem.OpenChest, 1);
			return;
		}
		Menus.Set(OrdersItem.OpenChest, 2);
		// While in a doorway, the lock orders belong to DoorAt's result, so they are kept.
		if ((c.Flags & TacticalFlags.InDoorway) == 0)
		{
			Menus.Set(OrdersItem.PickLock, 2);
			Menus.Set(OrdersItem.DissolveLock, 2);
			Menus.Set(OrdersItem.DisarmTrap, 2);
		}
	}

	/// <summary>
	/// Exit zones are ten-byte records of word x, y, w and h; a zone counts only when the combatant
	/// is on the shown floor.
	/// </summary>
	void ZoneAt(int i)
	{
		Combatant c = Battle[i];
		for (int n = 0; n < Level.GetByte(ZoneCountAt); n++)
		{
			int z = ZonesAt + 10 * n;
			int zx = Level.GetWord(z), zy = Level.GetWord(z + 2), zw = Level.GetWord(z + 4), zh = Level.GetWord(z + 6);
			if (zx > 0)
			{
				if (c.Floor == Battle.FloorShown && Inside(c.Position, zx, zy, zw, zh))
				{
					c.ExitZone = n;
					c.Flags |= TacticalFlags.InExitZone;
					break;
				}
				c.Flags &= ~TacticalFlags.InExitZone;
			}
		}
		if (Battle.Leader == i && Running)
			Menus.Set(OrdersItem.Exit, (byte)((c.Flags & TacticalFlags.InExitZone) != 0 ? 1 : 2));
	}

	/// <summary>
	/// A trigger whose first word is zero or less is off. Slots 5 and above set off only spell and
	/// missile traps. The handler code is the word at +6, with parameters at +10 and +12.
	/// </summary>
	void Triggers(int i)
	{
		Combatant c = Battle[i];
		if (Battle.Behaviour.FixTriggersOfOtherLevels && c.Floor != Battle.FloorShown)
			return;
		for (int n = 0; n < Level.GetByte(8580); n++)
		{
			int t = TriggersAt + TriggerSize * n;
			var (dx, dy, dw, dh) = Box(t);
			var func = (TriggerHandler)Level.GetWord(t + 6);
			if (dx <= 0 || !Inside(c.Position, dx, dy, dw, dh) || (i >= 5 && func != TriggerHandler.SpellTrap && func != TriggerHandler.MissileTrap))
				continue;
			int d = Level.GetWord(t + 10), d2 = Level.GetWord(t + 12);
			switch (func)
			{
			case TriggerHandler.SecretDoor: SearchSecretDoor(i, n, (ushort)d, d2); break;
			case TriggerHandler.HiddenTrap: DiscoverTrap(i, n, d, d2); break;
			case TriggerHandler.SpellTrap: SpellTrap(i, n, d); break;
			case TriggerHandler.MissileTrap: MissileTrap(i, n, d, d2); break;
			case TriggerHandler.Pit: Pit(i, n, d, d2); break;
			case TriggerHandler.OpenWalls: OpenWalls(i, n, d); break;
			case TriggerHandler.FurnitureAlarm: FurnitureAlarm(i, n, (byte)d, d2); break;
			case TriggerHandler.WallAlarm: WallAlarm(i, n, (byte)d, d2); break;
			}
		}
	}

	/// <summary>
	/// Negating the first word switches the trigger off or back on; indices outside 0..49 are
	/// ignored.
	/// </summary>
	void ToggleTrigger(int h)
	{
		if (h < 0 || h >= 50)
			return;
		int a = TriggersAt + TriggerSize * h;
		Level.SetWord(a, -Level.GetWord(a));
	}

	/// <summary>
	/// A pile counts when it lies on the shown floor, is not empty, and sits within -16..+15 of the
	/// combatant on both axes; the first such pile wins.
	/// </summary>
	void PileNextTo(int i)
	{
		Combatant c = Battle[i];
		c.LootPile = LootPiles.FindIndex(p => p.Level == Battle.FloorShown && p.Count != 0
			&& c.Position.X - 16 <= p.Position.X && p.Position.X < c.Position.X + 16
			&& c.Position.Y - 16 <= p.Position.Y && p.Position.Y < c.Position.Y + 16);
		NextToPile = c.LootPile != -1;
		if (Battle.Leader == i && Running)
			Menus.Set(OrdersItem.LootBodies, (byte)(NextToPile && !Battle.RealCombat ? 1 : 2));
	}

	/// <summary>
	/// Fires only when every able party member stands inside the pit box. The trigger is then set
	/// to -1, the party is placed from the furniture-removal record n, and the battle stops with
	/// FellIntoPit.
	/// </summary>
	void Pit(int i, int k, int n, int card)
	{
		var (dx, dy, dw, dh) = Box(TriggersAt + 14 * k);
		for (int slot = 0; slot < 5; slot++)
		{
			if (Battle[slot].IsAble && !Inside(Battle[slot].Position, dx, dy, dw, dh))
				return;
		}
		Level.SetWord(TriggersAt + 14 * k, -1);
		LevelChanged = true;
		int at = FurnitureRemovalAt + 10 * (n & 0xFF);
		PlaceParty(Level.GetWord(at + 6), Level.GetWord(at + 8), Level.GetByte(at + 5));
		_stopped = true;
		Battle.Result = BattleResult.FellIntoPit;
		Battle.ResultCard = card;
		_view.Message(PitText, 60);
	}

	/// <summary>
	/// Set by Pit and Alarm; once set, nothing here clears it.
	/// </summary>
	public bool Stopped => _stopped;

	void FurnitureAlarm(int i, int k, byte n, int card) => Alarm(i, k, n, card, FurnitureRemovalAt, furniture: true);

	void WallAlarm(int i, int k, byte n, int card) => Alarm(i, k, n, card, WallRemovalAt, furniture: false);

	/// <summary>
	/// When record byte 0 is 1, the furniture or wall is removed first. The timer starts only on
	/// the first stop, so later alarms keep the first TimedExitTime. The two record kinds store the
	/// placement x, y and third value at different offsets.
	/// </summary>
	void Alarm(int i, int k, byte n, int card, int records, bool furniture)
	{
		if (Battle.RealCombat)
			return;
		Battle.ResultCard = card;
		int at = records + 10 * n;
		if (Level.GetByte(at) == 1)
			if (furniture) RemoveFurniture(n, k);
			else RemoveWall(n, k);
		Battle.Result = BattleResult.TimedExit;
		if (!_stopped) { Battle.TimedExitTime = Clock; NextTickAt = (ushort)(Clock + 1000); _stopped = true; }
		if (furniture)
			PlaceParty(Level.GetWord(at + 6), Level.GetWord(at + 8), Level.GetByte(at + 5));
		else
			PlaceParty(Level.GetWord(at + 4), Level.GetWord(at + 6), Level.GetByte(at + 8));
		var (tx, ty, tw, th) = Box(TriggersAt + TriggerSize * k);
		AlarmTrigger = (tx, ty, tw, th);
	}

	void DiscoverTrap(int i, int k, int n, int skill)
	{
		Combatant c = Battle[i];
		// The combatant's Attributes[3] must exceed the record's skill value.
		if (c.Attributes[3] <= skill) return;
		ToggleTrigger(k);
		// Each twelve-byte patch holds four x, four y and four value bytes, and x of zero skips an
		// entry. A value below 0x80 is ORed into the floor byte. Otherwise its low seven bits are
		// ORed into the cell bits at shift 12, or at 20 when x has bit 7. For example, x 0x85 and
		// value 0x83 ORs 3<<20 into cell 5.
		int at = TrapPatchesAt + 12 * n;
		for (int j = 0; j < 4; j++)
		{
			int x = Level.GetByte(at + j), y = Level.GetByte(at + 4 + j), b = Level.GetByte(at + 8 + j);
			if (x == 0) continue;
			if (b < 0x80)
				Level.SetFloorByte(x, y, (byte)(Level.FloorByte(x, y) | b));
			else
			{
				int sh = (x & 0x80) == 0 ? 12 : 20;
				int xk = x & 0x3F;
				Level[xk, y] = new(Level[xk, y].Bits | ((uint)((b & 0x7F) << sh)));
			}
		}
		_view.Message(DiscoversTrapText, 150, c.Index);
		_view.MapChanged();
		// Every party member stops moving once the trap is shown.
		for (int j = 0; j < 5; j++)
			Battle[j].Moving = false;
	}

	void OpenWalls(int who, int h, int n)
	{
		LevelChanged = true;
		if (n >= 0)
			RevealGroup(n);
		ToggleTrigger(h);
		_view.MapChanged();
	}

	/// <summary>
	/// The low byte of the record names the door, and the high byte names a second trigger to
	/// toggle, with 0xFF meaning none. The roll works as in DiscoverTrap.
	/// </summary>
	void SearchSecretDoor(int who, int h, ushort record, int roll)
	{
		Combatant c = Battle[who];
		int l = record & 0xFF, m = record >> 8;
		if (c.Attributes[3] <= roll) return;
		ToggleTrigger(h);
		if (m != 0xFF) ToggleTrigger(m);
		int at = DoorsAt + 14 * l;
		int x = Level.GetByte(at + 8), y = Level.GetByte(at + 9);
		if ((x & 0x80) != 0) c.DoorSide = 0; else if ((x & 0x40) != 0) c.DoorSide = 1; else if ((y & 0x80) != 0) c.DoorSide = 2; else if ((y & 0x40) != 0) c.DoorSide = 3;
		int cx = x & 0x3F, cy = y & 0x3F;
		// Clears the low nibble of the wall on both faces of the door edge: the door cell's side
		// and the facing side of its neighbour.
		switch (c.DoorSide)
		{
		case 0:
			Level.SetCellByte(cx, cy, 2, Level.CellByte(cx, cy, 2) & 240);
			Level.SetCellByte(cx, cy - 1, 3, Level.CellByte(cx, cy - 1, 3) & 240);
			break;
		case 1:
			Level.SetCellByte(cx, cy, 0, Level.CellByte(cx, cy, 0) & 240);
			Level.SetCellByte(cx + 1, cy, 1, Level.CellByte(cx + 1, cy, 1) & 240);
			break;
		case 2:
			Level.SetCellByte(cx, cy, 3, Level.CellByte(cx, cy, 3) & 240);
			Level.SetCellByte(cx, cy + 1, 2, Level.CellByte(cx, cy + 1, 2) & 240);
			break;
		case 3:
			Level.SetCellByte(cx, cy, 1, Level.CellByte(cx, cy, 1) & 240);
			Level.SetCellByte(cx - 1, cy, 0, Level.CellByte(cx - 1, cy, 0) & 240);
			break;
		}
		_view.Message(FindsSecretDoorText, 150, who);
		LevelChanged = true;
		// A non-negative byte +6 of the door record names a wall group to reveal.
		sbyte back2 = (sbyte)Level.GetByte(at + 6);
		if (back2 >= 0)
			RevealGroup(back2);
		_view.MapChanged();
	}

	void RemoveFurniture(int n, int h)
	{
		ToggleTrigger(h);
		LevelChanged = true;
		int at = FurnitureRemovalAt + 10 * n;
		// Up to two cells have the high nibble of byte 0 cleared; an x of zero skips a cell.
		int ax = Level.GetByte(at + 1), ay = Level.GetByte(at + 2), bx = Level.GetByte(at + 3), by = Level.GetByte(at + 4);
		if (ax != 0)
			Level.SetCellByte(ax, ay, 0, Level.CellByte(ax, ay, 0) & 15);
		if (bx != 0)
			Level.SetCellByte(bx, by, 0, Level.CellByte(bx, by, 0) & 15);
	}

	void RemoveWall(int n, int h)
	{
		ToggleTrigger(h);
		LevelChanged = true;
		int at = WallRemovalAt + 10 * n;
		sbyte back = (sbyte)Level.GetByte(at + 3);
		// Only a positive group number is revealed, so group 0 is never opened from here.
		if (back > 0) RevealGroup(back);
		int a1 = Level.GetByte(at + 1), b1 = Level.GetByte(at + 2);
		// The side comes from the bits in the same way as a door's; with no bit set, it falls back
		// to 0.
		int side = (a1 & 128) != 0 ? 0 : (a1 & 64) != 0 ? 1 : (b1 & 128) != 0 ? 2 : (b1 & 64) != 0 ? 3 : 0;
		int x = a1 & 63, y = b1 & 63;
		switch (side)
		{
		case 0: ClearWall(x, y, 0); ClearWall(x, y - 1, 2); break;
		case 1: ClearWall(x, y, 1); ClearWall(x + 1, y, 3); break;
		case 2: ClearWall(x, y, 2); ClearWall(x, y + 1, 0); break;
		case 3: ClearWall(x, y, 3); ClearWall(x - 1, y, 1); break;
		}
	}

	/// <summary>
	/// Directions 0 and 3 zero bytes 2 and 1 outright, while 1 and 2 clear only the low nibble of
	/// bytes 0 and 3.
	/// </summary>
	void ClearWall(int x, int y, int dir)
	{
		switch (dir)
		{
		case 0: Level.SetCellByte(x, y, 2, 0); break;
		case 1: Level.SetCellByte(x, y, 0, Level.CellByte(x, y, 0) & 240); break;
		case 2: Level.SetCellByte(x, y, 3, Level.CellByte(x, y, 3) & 240); break;
		case 3: Level.SetCellByte(x, y, 1, 0); break;
		}
	}

	void SpellTrap(int who, int h, int t)
	{
		_view.Message(OopsText, 60);
		int a = MissileTrapsAt + 10 * t;
		Combatant c = Battle[who];
		Effects.Lands(c.Position.X, c.Position.Y, who, Level.GetByte(a + 2), Level.GetByte(a + 3), who, Battle.FloorShown);
		ToggleTrigger(h);
		// The linked trigger in word 0 of the trap record is only ever switched off: it is toggled
		// just while it is non-negative.
		short t3 = Level.GetWord(a);
		if (t3 >= 0 && t3 < 50 && Level.GetWord(TriggersAt + 14 * t3) >= 0)
			ToggleTrigger(t3);
	}

	void MissileTrap(int who, int h, int t, int t2)
	{
		_view.Message(OopsText, 60);
		ToggleTrigger(h);
		int t_ = t;
		bool secondPass = false;
		short t3 = Level.GetWord(MissileTrapsAt + 10 * t_);
		if (t3 >= 0 && t3 < 50 && Level.GetWord(TriggersAt + 14 * t3) >= 0)
			ToggleTrigger(t3);
		// The party's half sizes are swapped for the Slots values while the darts fly and restored
		// afterwards, so LineBlocked tests hits with those sizes.
		var sizes = new (int, int)[5];
		for (int j = 0; j < 5; j++)
		{
			sizes[j] = (Battle[j].HalfWidth, Battle[j].HalfHeight);
			Battle[j].HalfWidth = Slots[j].HalfWidth;
			Battle[j].HalfHeight = Slots[j].HalfHeight;
		}
		while (true)
		{
			int a = MissileTrapsAt + 10 * t_;
			int x = Level.GetWord(a + 2), y = Level.GetWord(a + 4);
			// A negative count fires nothing. Direction d is 0, 2, 4 or 6, and any other value
			// makes the source equal the stop.
			int count = (sbyte)Level.GetByte(a + 6);
			int d = Level.GetByte(a + 7);
			int vv = Level.GetByte(a + 8);
			int w = Level.GetByte(a + 9);
			// Cells are 32 units wide and 16 high. Each direction scans up to 16 cells for a wall
			// nibble and stops the dart at the first one, or at a fixed far point.
			int cx = x >> 5, cy = y >> 4;
			for (int i = 0; i < count; i++)
			{
				MapPoint source, stop;
				switch (d)
				{
				case 0: source = new(DartOffset(0, count, i) + x, y - 3); stop = new(source.X, (cy << 4) - 236); for (int r = 0; r < 16; r++) { if ((Level.CellByte(cx, cy - r, 2) & 15) != 0) { stop = new(source.X, ((cy - r) << 4) + 4); break; } } break;
				case 2: source = new(x + 3, DartOffset(10, count, i) + y); stop = new((cx << 5) + 506, source.Y); for (int r = 0; r < 16; r++) { if ((Level.CellByte(cx + r, cy, 0) & 15) != 0) { stop = new(((cx + r) << 5) + 26, source.Y); break; } } break;
				case 4: source = new(DartOffset(0, count, i) + x, y + 3); stop = new(source.X, (cy << 4) + 251); for (int r = 0; r < 16; r++) { if ((Level.CellByte(cx, cy + r, 3) & 15) != 0) { stop = new(source.X, ((cy + r) << 4) + 11); break; } } break;
				case 6: source = new(x - 3, DartOffset(10, count, i) + y); stop = new((cx << 5) - 474, source.Y); for (int r = 0; r < 16; r++) { if ((Level.CellByte(cx - r, cy, 1) & 15) != 0) { stop = new(((cx - r) << 5) + 6, source.Y); break; } } break;
				default: stop = new(x, y); source = stop; break;
				}
				// A result below 50 means no combatant was hit; from 50 up, it is the combatant
				// index plus 50.
				int first = Map.LineBlocked(source, stop, -2, -2, 0, null);
				if (first < 50)
					LaunchTrapMissile(-2, -1, d, vv, source, stop);
				else
				{
					first -= 50;
					Combatant target = Battle[first];
					if (target.Agility >= Scaled(100))
						LaunchTrapMissile(-2, first, d, vv, source, stop);
					else
					{
						int damage = Scaled(6) + Battle.Tables.WeaponDamage(vv) - 2;
							int protection = Battle.Tables.WeaponClass(vv) & 0xF;
						int armour = target.ArmourValue[0];
						// Damage is full when protection beats the armour value, half when they
						// are equal, and an eighth when it is lower. With a base of 12 and both at
						// 3, that gives 6; then w 40 against quality 20 adds 2, for 8.
						damage = protection > armour ? damage : protection == armour ? damage / 2 : damage / 8;
						damage += (w - target.ArmourQuality[0]) / 10;
						Attacks.QueueDamage(Battle, damage, first, protection, armour);
						LaunchTrapMissile(-1, first, d, vv, source, stop);
					}
				}
			}
			// Record t fires first, then t2 once unless it is 0xFF. The loop ends after that
			// second pass.
			if (secondPass || t2 == 0xFF)
				break;
			t_ = t2;
			secondPass = true;
		}
		for (int j = 0; j < 5; j++)
		{
			(Battle[j].HalfWidth, Battle[j].HalfHeight) = sizes[j];
		}
	}

	/// <summary>
	/// Table 0 gives x offsets for vertical shots and table 10 gives y offsets for horizontal ones,
	/// at index table + count*3 + i. For example, count 2, dart 1 on table 10 reads index 17, and
	/// an index outside DartData gives 0.
	/// </summary>
	static int DartOffset(int table, int cnt, int i)
	{
		int at = table + cnt * 3 + i;
		return at < 0 || at >= DartData.Length ? 0 : (sbyte)DartData[at];
	}
}
