using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 24 — <i>The Physician's House</i>.  The physician can judge his own
/// skill, examine and treat the party's wounds for a fee, take on a student
/// and trade in components.
/// </summary>
public sealed class PhysiciansHouse : Card
{
	/// <summary>
	/// The card number.
	/// </summary>
	public const int CardNumber = 24;
	private const string MsgName = "$physi00";
	private const int Picture = 12; // the house in the alley
	private const int ConsultingPicture = 197; // the examination room
	private const int DoorPicture = 347; // the door shut for the night
	private const int Business = 20;
	private const int CraftsQuarter = 26;
	private const int PhysicianSkill = 55; // event holding the physician's skill
	private const int Treated = 54; // the party was treated here
	private const int AskedToTeach = 56; // the party has asked to study
	private const int Apprenticed = 40;
	private const int Redraw = int.MinValue;
	private const int Standing = 0;
	private const int PersuasionSkill = 10;
	private const int MedicineSkill = 13;
	private const int LifeAttribute = 1;
	private const int WitsAttribute = 4;
	private const int CharmAttribute = 5;

	/// <inheritdoc />
	public override int Number => CardNumber;

	/// <inheritdoc />
	public override int Run(CardContext c)
	{
		// This is taken on entry, so Leave's penalty depends on the arrival hour, not the hour of
		// leaving.
		bool arrivedAtNight = !c.IsDaylight;
		_ = c.HereQuery(Standing) > -40 && c.IsDaylight;
		c.Screen.Show(MsgName, PictureNames.Of(Picture));

		OptionState[] picState =
		[
			OptionState.Enabled, // 0 – Judge His Skill
			OptionState.Enabled, // 1 – Have Wounds Examined
			OptionState.Enabled, // 2 – Beg to Be Allowed to Study
			OptionState.Enabled, // 3 – Offer Components for Trade
			OptionState.Hidden, // 4 – Ask Him to Remedy Ills
			OptionState.Enabled, // 5 – Leave
			OptionState.Hidden, // 6 – Leave with an apology (night)
		];

		c.RandomName(c.HereQuery(33) + 800, 0, 0);
		c.PartyMaxSkill(MedicineSkill);

		// The best member speaks for the party.
		byte best = (byte)c.BestMember;
		c.Variables.Chosen[0] = best;
		c.Variables.Chosen[1] = best;

		if (!c.IsDaylight)
		{
			picState[0] = OptionState.Hidden;
			picState[2] = OptionState.Hidden;
			picState[6] = OptionState.Enabled;
		}

		if (c.EventAtHere(Treated))
		{
			// Remedy stays only Shown until the wounds are examined again, which enables it.
			picState[4] = OptionState.Shown;
		}

		// The physician's skill is rolled once and kept as an event.
		int skill;
		if (!c.EventAtHere(PhysicianSkill))
		{
			// The ushort cast keeps the note in 0..9 even for a negative value.
			int note = (ushort)c.HereQuery(33) % 10;
			int size = c.HereQuery(2);
			// For example, size 4, roll 2 and note 7 give (2 + 4 - 3) * 7 = 21. A note of 0 gives
			// 0, which is stored as 1.
			skill = (short)((c.Random(4) + size - 3) * note);
			// The stored value is clamped to 1..99. The local copy used for the fee below is not.
			c.Events.Create(-2, c.Here, Business, PhysicianSkill, 0, Math.Clamp(skill, 1, 99), 0, 168, 0, 0);
		}
		else
		{
			skill = c.EventValueHere(PhysicianSkill);
		}

		if (c.EventAtHere(AskedToTeach))
		{
			picState[2] = OptionState.Shown;
		}

		// The fee is charged per wounded member.
		int wounded = WoundedMembers(c);
		// Each wounded member costs skill/10 + 12 pfennigs. For example, skill 45 with 3 wounded
		// gives (4 + 12) * 3 = 48.
		c.Variables.Money[0] = Money.FromPfennigs((short)((skill / 10 + Picture) * wounded));

		if (wounded == 0)
		{
			// With no one wounded, examination is visible but cannot be chosen.
			picState[1] = OptionState.Shown;
		}

		// Standing is read once, before the menu loop.
		c.StandingSeen = c.HereQuery(Standing);
		while (true)
		{
			if (c.StandingSeen <= -40)
			{
				c.Screen.Show(MsgName, PictureNames.Of(DoorPicture));
				c.Screen.Text(3, TextFrame.OnPicture);
				return Business;
			}

			// The night menu is variant 1.
			CardMenu menu = this.Menu(c, !c.IsDaylight ? 1 : 0);
			menu.Enable(0, 1, 2, 3, 4, 5, 6);
			// The menu state is copied anew on each pass, so changes made by actions, such as
			// enabling treatment, appear on the next redraw.
			for (int e = 0; e < picState.Length; e++)
			{
				menu[e] = picState[e];
			}

			c.Next = Number;
			int result = menu.Run(
				Stay(c, chance => this.JudgeHisSkill(c, chance), () => JudgeChance(c)),
				Stay(c, _ => this.HaveTheWoundsExamined(c, picState), () => OptionHint.Say("Success is assured.", c.Leader)),
				Stay(c, () => this.BegToStudy(c), () => OptionHint.Say("You can hope for the best", c.Variables.Chosen[0])),
				Stay(c, chance => this.OfferComponents(c, chance), () => TradeChance(c)),
				Stay(c, chance => this.PayForTreatment(c, chance, picState), () => TreatmentHint(c)),
				Stay(c, () => this.Leave(c, arrivedAtNight), OptionHint.Saying("Success is assured.")),
				Stay(c, () => LeaveWithAnApology(c), OptionHint.Saying("Success is assured.")));
			// Redraw means an action chose to stay. Any other value leaves the card.
			if (result != Redraw)
			{
				return result;
			}
		}
	}

	/// <summary>
	/// Turns "stay on this card" into Redraw so the loop redraws in place rather than returning to
	/// the caller. int.MinValue differs from every card number used here.
	/// </summary>
	private static MenuLine Stay(CardContext c, Action act, Func<OptionHint> hint) =>
		new(() =>
		{
			act();
			if (c.Next == CardNumber)
			{
				c.Next = Redraw;
			}
		}, hint);

	private static MenuLine Stay(CardContext c, Action<int> act, Func<OptionHint> hint) =>
		new(chance =>
		{
			act(chance);
			if (c.Next == CardNumber)
			{
				c.Next = Redraw;
			}
		}, hint);

	/// <summary>
	/// Members who are not dead and not at full life.
	/// </summary>
	private static int WoundedMembers(CardContext c)
	{
		int count = 0;
		for (int m = 0; m < c.PartySize; m++)
		{
			if (c.Status(m) != CharacterStatus.Dead
				&& c.Attribute(m, LifeAttribute) < c.AttributeMaximum(m, LifeAttribute))
			{
				count++;
			}
		}

		return count;
	}

	private void ShowTheRoom(CardContext c) =>
		c.Screen.Show(MsgName, PictureNames.Of(ConsultingPicture));

	private void BackToTheHouse(CardContext c) =>
		c.Screen.Show(MsgName, PictureNames.Of(Picture));

	/// <summary>
	/// The chosen member's chance of judging the physician's skill.
	/// </summary>
	private static OptionHint JudgeChance(CardContext c)
	{
		int skill = c.EventValueHere(PhysicianSkill);
		int judge = c.Variables.Chosen[1];
		// This is not clamped. For example, wits 20, charm 16 and skill 30 give 20 + 8 + 30 = 58.
		return OptionHint.ChanceOf(c.Attribute(judge, WitsAttribute) + c.Attribute(judge, CharmAttribute) / 2 + skill, judge);
	}

	/// <summary>
	/// Judges the physician's skill and names it.
	/// </summary>
	private void JudgeHisSkill(CardContext c, int chance)
	{
		int skill = c.EventValueHere(PhysicianSkill);
		if (c.Random(100) > chance)
		{
			c.PassHours(1);
			this.ShowTheRoom(c);
			c.Screen.Text(9, TextFrame.OnPicture);
			this.BackToTheHouse(c);
			c.Next = Number;
			return;
		}

		// A skill of 1 is the stored floor, and such a physician gives a different answer and ends
		// the visit.
		if (skill <= 1)
		{
			this.ShowTheRoom(c);
			c.Screen.Text(10, TextFrame.OnPicture);
			c.PassHours(1);
			c.Next = Business;
			return;
		}

		c.Variables.Numbers[0] = skill;
		// The bands are 0-19, 20-39, 40-59, 60-79 and 80 or more.
		c.Variables.Texts[0] = skill switch
		{
			< 20 => "Poor",
			< 40 => "Modest",
			< 60 => "Good",
			< 80 => "Very Good",
			_ => "Excellent",
		};
		c.PassHours(1);
		this.ShowTheRoom(c);
		c.Screen.Text(8, TextFrame.OnPicture);
		this.BackToTheHouse(c);
		c.Next = Number;
	}

	/// <summary>
	/// Quotes the fee for treating the wounded members and opens the
	/// treatment option.
	/// </summary>
	private void HaveTheWoundsExamined(CardContext c, OptionState[] picState)
	{
		c.PassHours(1);
		int skill = c.EventValueHere(PhysicianSkill);
		int cost = skill / 10 + Picture;
		int wounded = WoundedMembers(c);
		c.Variables.Money[0] = Money.FromPfennigs((short)(wounded * cost));
		c.Variables.Numbers[0] = wounded;
		this.ShowTheRoom(c);
		c.Screen.Text(2, TextFrame.OnPicture);
		this.BackToTheHouse(c);
		picState[4] = OptionState.Enabled;
		c.Next = Number;
	}

	/// <summary>
	/// Asks the physician to take on a student.
	/// </summary>
	private void BegToStudy(CardContext c)
	{
		int skill = c.EventValueHere(PhysicianSkill);
		this.ShowTheRoom(c);
		// A skill of 1 never triggers this refusal.
		if (c.PartyMaxSkill(MedicineSkill) > skill && skill > 1)
		{
			// The party already knows more than the physician.
			c.Screen.Text(6, TextFrame.OnPicture);
			this.BackToTheHouse(c);
			c.Next = Number;
			return;
		}

		if (c.EventAtHere(AskedToTeach))
		{
			c.Screen.Text(11, TextFrame.OnPicture);
			this.BackToTheHouse(c);
			c.Next = Number;
			return;
		}

		// The year makes the answer change from year to year. The fee is skill/5 + 10, so skill 45
		// gives 19.
		if ((c.HereQuery(33) + c.State.Date.Year) % 3 != 0 && skill > 1)
		{
			c.Variables.Money[0] = Money.FromPfennigs(skill / 5 + 10);
			// The apprenticeship event is created only once.
			if (!c.EventTypeAtHere(Apprenticed, MedicineSkill))
			{
				c.Events.Create(-2, c.Here, 50, Apprenticed, MedicineSkill, 60, 0, 168, 0, 0);
			}

			c.Screen.Text(4, TextFrame.OnPicture);
		}
		else
		{
			// Put off for one to four days.
			c.Variables.Numbers[0] = c.Random(4) + 1;
			c.Screen.Text(5, TextFrame.OnPicture);
			// While AskedToTeach lasts, the study option is only Shown and asking again gets text
			// 11.
			c.EventHere(AskedToTeach, 30);
		}

		this.BackToTheHouse(c);
		c.Next = Number;
	}

	/// <summary>
	/// The leader's persuasion and charm, shifted by the month and the
	/// party's standing here.
	/// </summary>
	private static OptionHint TradeChance(CardContext c)
	{
		int skill = c.Skill(c.Leader, PersuasionSkill);
		int charm = c.Attribute(c.Leader, CharmAttribute);
		// The ushort cast keeps the month term in 0..29. The total is then capped at 75.
		int month = (ushort)(c.HereQuery(33) + c.State.Date.Month) % 30;
		return OptionHint.ChanceOf(Math.Clamp(skill + charm + month + c.StandingSeen, 0, 75), c.Leader);
	}

	/// <summary>
	/// Offers components for trade; on success the barter screen opens.
	/// </summary>
	private void OfferComponents(CardContext c, int chance)
	{
		if (c.Random(100) <= chance)
		{
			c.Barter(9, 1024L, null);
			c.PassHours(1);
		}
		else
		{
			this.ShowTheRoom(c);
			c.Screen.Text(Picture, TextFrame.OnPicture);
			this.BackToTheHouse(c);
		}

		c.Next = Number;
	}

	/// <summary>
	/// The treatment fee, and whether the party can pay it.
	/// </summary>
	private static OptionHint TreatmentHint(CardContext c)
	{
		Money fee = Money.FromPfennigs((short)((c.EventValueHere(PhysicianSkill) / 10 + Picture) * WoundedMembers(c)));
		// The fee is stored so the hint text shows the current amount.
		c.Variables.Money[0] = fee;
		// PayForTreatment pays and heals only when it receives chance 0, which this branch gives.
		return c.State.Party.Purse < fee
			? OptionHint.Say("Not enough money")
			: OptionHint.ChanceOf(0);
	}

	/// <summary>
	/// Pays the fee and heals the wounded members; a more skilled physician
	/// heals more, an unskilled one may do harm.
	/// </summary>
	private void PayForTreatment(CardContext c, int chance, OptionState[] picState)
	{
		this.ShowTheRoom(c);
		if (chance == 0)
		{
			int skill = c.EventValueHere(PhysicianSkill);
			int cost = skill / 10 + Picture;
			int wounded = WoundedMembers(c);

			c.Variables.Money[0] = Money.FromPfennigs((short)(cost * wounded));
			c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
			c.PassHours(1);

			for (int m = 0; m < c.PartySize; m++)
			{
				if (c.Status(m) != CharacterStatus.Dead
					&& c.Attribute(m, LifeAttribute) < c.AttributeMaximum(m, LifeAttribute))
				{
					// Skill 75 heals 75/30 = 2 per member, and any skill above 1 heals at least 1.
					// A skill of 1 or less gives Random(2) - 2, which can be negative.
					int gain = skill > 1 ? Math.Clamp(skill / 30, 1, 99) : c.Random(2) - 2;
					c.AddAttribute(m, LifeAttribute, gain);
				}
			}

			c.EventHere(Treated, Business);
			c.Screen.Text(13, TextFrame.OnPicture);
		}
		else
		{
			c.Screen.Text(14, TextFrame.OnPicture);
		}

		this.BackToTheHouse(c);
		c.Next = Number;
	}

	/// <summary>
	/// Leaves for the Craftsmen's Quarter; a party that came at night may
	/// lose some standing on the way out.
	/// </summary>
	private void Leave(CardContext c, bool arrivedAtNight)
	{
		if (arrivedAtNight && c.Random(100) <= 50)
		{
			// The total loss is Random(4) + 1.
			int loss = c.Random(4);
			c.LocationSet(c.Here, Standing, c.HereQuery(Standing) - loss - 1);
			c.Screen.Show(MsgName, PictureNames.Of(DoorPicture));
			c.Screen.Text(7, TextFrame.OnPicture);
		}

		c.Next = CraftsQuarter;
	}

	/// <summary>
	/// Leaves with an apology; at night a small sum is left behind.
	/// </summary>
	private static void LeaveWithAnApology(CardContext c)
	{
		if (!c.IsDaylight)
		{
			c.State.Party.Purse = c.State.Party.Purse.Subtract(0, 2, 0);
		}

		c.Next = Business;
	}
}
