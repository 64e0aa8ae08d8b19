using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 27 — <i>The Fortress by Day</i>.
/// Three ways of getting a commission from the fortress: ask for an
/// audience, seek service, or call upon one of the saints.  A party the
/// city does not favour is turned away, sometimes with a loss of standing.
/// </summary>
public sealed class FortressByDay : Card
{
	/// <summary>
	/// The card number.
	/// </summary>
	public const int CardNumber = 27;
	private const int Picture = 236; // the Fortress seen from the square
	private const int GuardPicture = 10; // a guard at the gate
	private const int AudiencePicture = 293; // the equerry is about to conduct you
	private const int WaitPicture = 40; // waiting to be received
	private const int TurnedAwayPicture = 277; // the party is sent away
	private const int BlessingPicture = 240;
	private const int RefusedPicture = 263;
	private const int Challenged = 1;
	private const int MainStreet = 6;
	private const int MainStreetAtNight = 8;
	private const int SideStreet = 9;
	private const int SideStreetAtNight = 10;
	private const int CitySquare = 18;
	private const int CitySquareAtNight = 25;
	private const int Commission = 144;
	private const int Shut = 58; // the fortress is closed to the party
	private const int Refused = 60; // the party was recently turned away
	private const int Welcome = 59; // the party is to be let in gladly
	private const int Standing = 0;
	private const int PersuasionSkill = 10;
	private const int CharmAttribute = 5;
	private const int PartyRenown = 4;
	private const int DuskHour = 18;
	private const int EveningHour = 19;
	private const int DawnHour = 5;
	private const int StAndrew = 5;
	private const int StVeronica = 112;
	private const int StFridolin = 134;
	private const int StElizabeth = 129;

	/// <inheritdoc />
	public override int Number => CardNumber;

	/// <inheritdoc />
	public override int Run(CardContext c)
	{
		c.PlayMusic(17);
		this.Show(c, Picture);

		OptionState askForAnAudience = OptionState.Shown;
		OptionState seekService = OptionState.Shown;
		OptionState callUponASaint = OptionState.Shown;

		// This must be set before SaintsUsable and before SaintChance or CallUponASaint index
		// CardSaints by menu slot.
		c.SetCardSaints(StAndrew, StVeronica, StFridolin, StElizabeth);
		// Any other value leaves all three fortress options Shown rather than Enabled.
		if (c.HereQuery(24) == 0)
		{
			askForAnAudience = OptionState.Enabled;
			seekService = OptionState.Enabled;
			callUponASaint = c.SaintsUsable();
		}

		CardMenu menu = this.Menu(c, 0);
		menu.Enable(0, 1, 2, 8, 9);
		menu[0] = askForAnAudience;
		menu[1] = seekService;
		menu[2] = callUponASaint;
		// Lines that set no destination, such as a failed saint call or a SeekService that shuts
		// the gate, keep the party on this card.
		c.Next = Number;
		return menu.Run(
			new MenuLine(
				chance => this.AskForAnAudience(c, chance),
				() => AdmissionChance(c)),
			new MenuLine(
				chance => this.SeekService(c, chance),
				() => AdmissionChance(c)),
			new MenuLine(
				_ => this.CallUponASaint(c),
				hint: OptionHint.Saying("Select a person and a saint."),
				popup: () => SaintChance(c)),
			Idle(c, () => OptionHint.Say("Success is assured.")),
			Idle(c, () => OptionHint.Say("Success is assured.")),
			Idle(c, () => OptionHint.Say("Success is assured.")),
			Idle(c, () => OptionHint.Say("Success is assured.")),
			Idle(c, () => OptionHint.ChanceOf(100, c.Leader)),
			new MenuLine(
				() =>
				{
					c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight;
				},
				hint: OptionHint.Saying("Success is assured.")),
			new MenuLine(
				() =>
				{
					c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
				},
				hint: OptionHint.Saying("Success is assured.")));
	}

	private static MenuLine Idle(CardContext c, Func<OptionHint> hint) =>
		new(() => c.PassHours(0), hint);

	/// <summary>
	/// The chance of being received at the fortress.
	/// </summary>
	private static OptionHint AdmissionChance(CardContext c)
	{
		int chance;
		// A chance of 0 makes both requests send the party to the challenge card.
		if (c.HereQuery(Standing) <= -40)
		{
			chance = 0;
		}
		else
		{
			// For example, with persuasion 40, standing 10 and charm 30: (40/2 + 10 + 30)/2 = 30.
			chance = (c.Skill(-1, PersuasionSkill) / 2 + c.HereQuery(Standing) + c.Attribute(-1, CharmAttribute)) / 2;
			if (c.EventAtHere(Refused))
			{
				chance = 1;
			}

			// This is checked after Refused, so when both events are present the chance is 99.
			if (c.EventAtHere(Welcome))
			{
				chance = 99;
			}

			chance = Math.Clamp(chance, 0, 99);
		}

		return OptionHint.ChanceOf(chance);
	}

	/// <summary>
	/// Starts the commission at the nearest matching location and moves on to
	/// the commission card, returning afterwards to the given card.
	/// </summary>
	private static void ReceiveACommission(CardContext c, Func<int> returnTo)
	{
		Location here = c.State.Locations[c.Here];
		c.Variables.Location = c.NearestLocationOfType(here.X, here.Y, 2);
		c.StartQuest3(
			10,
			c.Variables.Location,
			c.City.Ordinal + 98,
			15,
			2,
			0);
		c.PassHours(1);
		// The return card is chosen after the hour passes, so it matches the time the commission
		// is given.
		c.State.SavedCard = returnTo();
		c.State.SavedCard2 = c.Variables.Location;
		c.Next = Commission;
	}

	private void AskForAnAudience(CardContext c, int chance)
	{
		c.Variables.Chosen[0] = c.Leader;
		// This covers standing of -40 or less, and also a formula result clamped up to 0.
		if (chance == 0)
		{
			c.Next = Challenged;
			return;
		}

		// While Shut is present, no roll is made and the guard turns the party back.
		if (c.EventAtHere(Shut))
		{
			ShowPicture(c, GuardPicture);
			c.Screen.Text(1, TextFrame.OnPicture);
		}
		else
		{
			int roll = c.Random(100);
			if (roll <= chance)
			{
				// The second test decides between an immediate audience and a wait. For example,
				// standing 20 plus renown 50/10 gives 25: a roll of 18 is seen at once, a roll of
				// 28 waits.
				if (c.HereQuery(Standing) + c.PartyGet(PartyRenown) / 10 >= roll)
				{
					c.PassHours(1);
					ShowPicture(c, AudiencePicture);
					c.Screen.Text(4, TextFrame.OnPicture);
				}
				else
				{
					int untilDusk = TimeOfDay.HoursUntil((int)c.State.Date.Hour, DuskHour);
					// The wait is capped at the hours left until dusk. One more hour is passed on
					// top of it.
					c.Variables.Numbers[0] = Math.Min(c.Random(3) + 1, untilDusk);
					c.PassHours(c.Variables.Numbers[0] + 1);
					ShowPicture(c, WaitPicture);
					c.Screen.Text(2, TextFrame.OnPicture);
				}

				this.Show(c, Picture);
				// Refused is set even on success. While it lasts, AdmissionChance drops to 1
				// unless Welcome is present.
				c.EventHere(Refused, 168);
				ReceiveACommission(c, () => c.IsDaylight ? CitySquare : CitySquareAtNight);
				return;
			}

			c.EventHere(Refused, 168);
			// A roll above twice the chance means a sharp refusal. With chance 30, any roll over
			// 60 costs 10 standing. A lesser miss waits until evening and costs 1 standing.
			if (chance * 2 < roll)
			{
				c.LocationSet(c.Here, Standing, c.HereQuery(Standing) - 10);
				ShowPicture(c, TurnedAwayPicture);
				c.Screen.Text(5, TextFrame.OnPicture);
				c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
				return;
			}

			c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, EveningHour));
			c.LocationSet(c.Here, Standing, c.HereQuery(Standing) - 1);
			ShowPicture(c, TurnedAwayPicture);
			c.Screen.Text(3, TextFrame.OnPicture);
		}

		c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
	}

	private void SeekService(CardContext c, int chance)
	{
		c.Variables.Chosen[0] = c.Leader;
		if (chance == 0)
		{
			c.Next = Challenged;
			return;
		}

		if (c.EventAtHere(Shut))
		{
			ShowPicture(c, GuardPicture);
			c.Screen.Text(1, TextFrame.OnPicture);
		}
		else
		{
			int roll = c.Random(100);
			if (roll <= chance)
			{
				// This is stricter than an audience. Standing 30 and renown 60 give 30/3 + 60/20 =
				// 13.
				if (c.HereQuery(Standing) / 3 + c.PartyGet(PartyRenown) / 20 >= roll)
				{
					c.PassHours(1);
					ShowPicture(c, AudiencePicture);
					c.Screen.Text(4, TextFrame.OnPicture);
					this.Show(c, Picture);
					ReceiveACommission(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight);
					return;
				}

				// The fortress is closed to the party until dawn.
				c.PassHours(2);
				// This is measured after the two hours above, so Shut lasts from the new hour
				// until dawn.
				int untilDawn = TimeOfDay.HoursUntil((int)c.State.Date.Hour, DawnHour);
				c.Events.Create(-2, c.Here, 90, Shut, 0, 99, 4, untilDawn, 0, 0);
				c.Screen.Text(7, TextFrame.OnPicture);
				return;
			}

			c.EventHere(Refused, 168);
			// Standing of 10 or more spares the party the 10-point loss even on a bad roll.
			if (chance * 2 < roll && c.HereQuery(Standing) < 10)
			{
				c.LocationSet(c.Here, Standing, c.HereQuery(Standing) - 10);
				ShowPicture(c, TurnedAwayPicture);
				c.Screen.Text(5, TextFrame.OnPicture);
				c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
				return;
			}

			c.Screen.Text(6, TextFrame.OnPicture);
		}

		c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight;
	}

	/// <summary>
	/// The range of chances that the chosen saint answers the chosen member.
	/// </summary>
	private static OptionHint SaintChance(CardContext c)
	{
		// Computing this hint also writes Chosen[0].
		c.Variables.Chosen[0] = c.MenuMember;
		int saint = c.CardSaints[c.MenuEntrySlot];
		int low = c.SaintChanceLow(c.MenuMember, saint);
		return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)));
	}

	/// <summary>
	/// Calls upon the chosen saint; a favourable answer brings a commission.
	/// </summary>
	private void CallUponASaint(CardContext c)
	{
		int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
		// On -1, nothing changes and the destination stays on this card.
		if (result == -1)
		{
			return;
		}

		c.Variables.Chosen[1] = c.MenuMember;
		if (result == 1)
		{
			// Any other slot shows no text but still grants the commission.
			switch (c.MenuSlot)
			{
				case 0:
				case 1:
				case 2:
					ShowPicture(c, AudiencePicture);
					c.Screen.Text(9, TextFrame.OnPicture);
					c.Screen.Text(8, TextFrame.BlankPage);
					break;
				case 3:
					ShowPicture(c, AudiencePicture);
					c.Screen.Text(10, TextFrame.OnPicture);
					ShowPicture(c, BlessingPicture);
					c.Screen.Text(8, TextFrame.OnPicture);
					break;
			}

			ReceiveACommission(c, () => c.IsDaylight ? CitySquare : CitySquareAtNight);
			return;
		}

		ShowPicture(c, RefusedPicture);
		c.Screen.Text(11, TextFrame.OnPicture);
		c.Next = Number;
	}
}
