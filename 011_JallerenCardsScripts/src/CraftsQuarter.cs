using System;
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 26 — <i>Craftsmen's Quarter</i>.
/// A street of shops: a physician, an apothecary, a jeweller, an artificer
/// and a clothmaker, with the military crafts and the streets beyond.
/// </summary>
public sealed class CraftsQuarter : Card
{
	/// <summary>
	/// The card number.
	/// </summary>
	public const int CardNumber = 26;
	private const int Picture = 34;
	private const int MainStreet = 6;
	private const int MainStreetAtNight = 8;
	private const int SideStreet = 9;
	private const int SideStreetAtNight = 10;
	private const int MilitaryCrafts = 23;
	private const int Physician = 24;
	private const int Clothmaker = 37;
	private const int ClothmakerAtNight = 38;
	private const int Artificer = 87;
	private const int ArtificerAtNight = 88;
	private const int Apothecary = 89;
	private const int Jeweller = 93;
	private const int JewellerAtNight = 94;
	private const int NightEncounter = 60;
	private const int NoGo = 98;
	private const int StreetWiseSkill = 15;
	private const int StealthSkill = 16;

	/// <inheritdoc />
	public override int Number => CardNumber;

	/// <inheritdoc />
	public override int Run(CardContext c)
	{
		c.PlayMusic(12);
		this.Show(c, Picture);

		// The first two options are closed on some days.
		OptionState church = OptionState.Enabled;
		OptionState inn = OptionState.Enabled;
		// The church test adds the year, so the church can be open one year and closed the next.
		// The inn tests below use only the location value, so the inn's state does not change from
		// year to year.
		if (c.HereQuery(2) <= 3 && (c.HereQuery(33) + c.State.Date.Year) % 3 == 0)
		{
			church = OptionState.Hidden;
		}

		if (c.HereQuery(2) <= 3 && c.HereQuery(33) % 2 == 0)
		{
			inn = OptionState.Hidden;
		}

		// This size band is separate from the one above. Either test alone is enough to hide the
		// inn.
		if (c.HereQuery(2) == 4 && c.HereQuery(33) % 3 == 0)
		{
			inn = OptionState.Hidden;
		}

		CardMenu menu = this.Menu(c, 0);
		menu.Enable(0, 1, 3, 4, 7, 8, 9);
		menu[0] = church;
		menu[1] = inn;
		// This is the default destination. Every line below sets its own.
		c.Next = Number;
		return menu.Run(
			Visit(c, () => Physician, false),
			Visit(c, () => Apothecary, false),
			Visit(c, () => c.IsDaylight ? Jeweller : JewellerAtNight, true),
			Visit(c, () => c.IsDaylight ? Artificer : ArtificerAtNight, true),
			Visit(c, () => c.IsDaylight ? Clothmaker : ClothmakerAtNight, true),
			new MenuLine(
				() =>
				{
					c.PassHours(0);
					c.Next = NoGo;
				},
				hint: OptionHint.Saying("Success is assured.")),
			new MenuLine(
				() =>
				{
					c.PassHours(0);
					c.Next = NoGo;
				},
				hint: OptionHint.Saying("Success is assured.")),
			new MenuLine(
				() =>
				{
					c.PassHours(1);
					c.Next = MilitaryCrafts;
				},
				hint: OptionHint.Saying("Success is assured.")),
			new MenuLine(
				() =>
				{
					c.PassHours(0);
					c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
				},
				hint: OptionHint.Saying("Success is assured.")),
			new MenuLine(
				() =>
				{
					c.PassHours(0);
					c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight;
				},
				hint: OptionHint.Saying("Success is assured.")));
	}

	/// <summary>
	/// By day the way is safe; at night the chance rests on the party's street
	/// wisdom and stealth against the local risk.
	/// </summary>
	private static OptionHint Safety(CardContext c) => !c.IsDaylight
		? OptionHint.ChanceOf(
			Math.Clamp(c.PartyAverageSkill(StreetWiseSkill) + (c.PartyMaxSkill(StealthSkill) - c.LocalPrice(StreetWiseSkill, 5)), 1, 99))
		: OptionHint.Say("Success is assured.");

	/// <summary>
	/// By day the hint says success is assured. At night the chance is street average plus (best
	/// stealth minus local price), clamped to 1..99. For example, 30 + (40 - 50) = 20.
	/// </summary>
	private static MenuLine Visit(CardContext c, Func<int> shop, bool roused) => new(
		choose: chance =>
		{
			// Rousing the proprietor at night takes an hour.
			if (roused && !c.IsDaylight)
			{
				// Only the jeweller, artificer and clothmaker are roused. The physician and
				// apothecary never cost this extra hour.
				c.PassHours(1);
			}

			// A chance of -1 never leads to the encounter.
			if (c.Random(100) > chance && chance != -1)
			{
				// A night encounter interrupts the visit; it returns here afterwards.
				c.State.SavedCard = CardNumber;
				c.Next = NightEncounter;
				return;
			}

			c.PassHours(1);
			// The shop is chosen after the hours have passed, so a visit that runs past dusk or
			// dawn opens the matching day or night shop.
			c.Next = shop();
		},
		hint: () => Safety(c));
}
