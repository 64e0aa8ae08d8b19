/*
 * Runs the lodging card: it prices a meal, builds an eight-line menu and dispatches each choice to
 * a lambda that passes time, shows pictures and texts and sets c.Next. The local picture variable
 * is shared by the lambdas; TheCultistsAttack returns the picture it leaves on screen, and callers
 * store it so later trunk visits restore that background. Whether the meal is affordable is
 * checked at setup and rechecked by UpdateMeal after the second and third lines. When VillageEvil
 * is present here, those two lines can lead into the cultist battle.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 137 - "Old Woman's Lodging"
/// </summary>
public sealed class OldWomansLodging : Card
{
    public const int CardNumber = 137;
    private const int Picture = 27;
    private const int VillageEvil = 61;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        var picture = Picture;

        c.Variables.Location = c.Here;

        // Meal cost in pfennigs is 1 when location query 0 is at least 50; otherwise it is the
        // count of party items with flag 8192 plus the party size. For example, 2 such items and 4
        // members cost 6.
        var meal = Jalleren.Core.Economy.Money.FromPfennigs(c.LocationQuery(c.Here, 0) >= 50
            ? 1
            : c.CountItemsWithFlags(-2, 8192u) + c.PartySize);
        c.Variables.Money[0] = meal;

        var menu = this.Menu(c, 0, false);
        menu.Enable(0, 2, 3, 7);
        menu[1] = c.State.Party.Purse < meal ? OptionState.Shown : OptionState.Enabled;

        void UpdateMeal()
        {
            if (c.State.Party.Purse < meal)
                menu[1] = OptionState.Shown;
        }

        // Shows the trunk picture and text, then restores the shared picture, which may be the one
        // TheCultistsAttack returned. Only after that does it open the item store and pass an
        // hour.
        void UseTheTrunk(int trunkPicture, int text)
        {
            ShowPicture(c, trunkPicture);
            c.Screen.Text(text, TextFrame.OnPicture);
            ShowPicture(c, picture);
            c.Screens.ItemStore();
            c.PassHours(1);
            c.Next = CardNumber;
        }

        return menu.Run(
            new MenuLine(() =>
            {
                c.PassHours(2);
                c.Events.Create(-2, c.Here, 95, 7, 15, 0, 0, 72, 0, 0);
                ShowPicture(c, 233);
                c.Screen.Text(0x01, TextFrame.OnPicture);
                ShowPicture(c, picture);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured."), null),

            new MenuLine(() =>
            {
                // The attack path is taken only when VillageEvil exists here and HoursUntil(hour,
                // 0) is at most 9. Otherwise the ordinary branch adds 99 to attribute 0 and 1 to
                // attribute 1, then passes 9 hours.
                if (c.EventAtHere(VillageEvil) && Jalleren.Core.Time.TimeOfDay.HoursUntil((int)c.State.Date.Hour, 0) <= 9)
                {
                    picture = TheCultistsAttack(c);
                }
                else
                {
                    ShowPicture(c, 196);
                    c.Screen.Text(0x02, TextFrame.OnPicture);
                    ShowPicture(c, picture);
                    c.AddAttribute(-2, 0, 99);
                    c.AddAttribute(-2, 1, 1);
                    c.PassHours(9);
                }
                UpdateMeal();
            }, OptionHint.Saying("Success is assured."), null),

            new MenuLine(() =>
            {
                c.Screens.Camp(0x02);
                if (c.EventAtHere(VillageEvil))
                {
                    c.WaitUntilHour(0);
                    picture = TheCultistsAttack(c);
                }
                else
                {
                    // Without the evil event, camping returns to this card unless event 81 is
                    // present here, which sends the party to card 181 instead.
                    c.Next = c.EventAtHere(81) ? 181 : CardNumber;
                }
                UpdateMeal();
            }, OptionHint.Saying("Success is assured."), null),

            new MenuLine(() =>
            {
                c.Screen.Text(0x05, TextFrame.OnPicture);
                c.PassHours(1);
                c.OpenShop(-1, "Village Stable", 8192, 0);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured."), null),

            new MenuLine(() => UseTheTrunk(169, 3), OptionHint.Saying("Success is assured."), null),

            new MenuLine(() => UseTheTrunk(170, 4), OptionHint.Saying("Success is assured."), null),

            new MenuLine(() =>
            {
                c.PassHours(2);
                // Both saved-card fields point back here before control moves to card 114.
                c.State.SavedCard = CardNumber;
                c.State.SavedCard2 = CardNumber;
                c.Next = 114;
            }, OptionHint.Saying("Success is assured."), null),

            new MenuLine(() =>
            {
                c.PassHours(0);
                c.Next = 133;
            }, OptionHint.Saying("Success is assured."), null)
        );
    }

    // --- The Cultists' Attack ------------------------------------------------

    private static int TheCultistsAttack(CardContext c)
    {
        // Waits until hour 0 if needed, then fights battle 24 with values scaled by party lore. It
        // returns the picture the caller should restore and sets the location's arrival card to
        // 138 after the switch.
        var date = c.State.Date;
        if (date.Hour != 0)
            c.WaitUntilHour(0);

        var picture = 177;
        ShowPicture(c, picture);
        c.Screen.Text(0x06, TextFrame.OnPicture);

        int lore = c.PartyLoreLevel();
        // Example with lore 12: t3 = 12/4 + 1 = 4, t2 = Random(4) + 4 + 1, t4 = Random(3) + 3 + 3.
        // Higher lore puts larger values into the battle array.
        int t3 = lore / 4 + 1;
        int t2 = c.Random(4) + lore / 3 + 1;
        int t4 = c.Random(3) + lore / 4 + 3;

        // Results 0 to 2 report away, restore the lodging picture and go to card 138 after an
        // hour. Results 3 and 4 drop away, pick text 0x09 or 0x08 by whether quest 1 exists, and
        // go to card 143 after three hours. Any other result leaves picture 177 and c.Next as they
        // were.
        switch (c.RunBattle(24, c.Here, [11, t4, t2, 4, t3, 1, -1, 0, 0]))
        {
            case 0:
            case 1:
            case 2:
                c.ReportAway();
                picture = Picture;
                ShowPicture(c, picture);
                c.Screen.Text(0x07, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 138;
                break;
            case 3:
            case 4:
                c.Screen.Text(c.Events.QuestExists(1) ? 0x09 : 0x08, TextFrame.OnPicture);
                c.DropAway();
                c.PassHours(3);
                c.Next = 143;
                break;
        }

        // Because this runs after every outcome, a later arrival at this location opens card 138.
        c.State.Locations[c.Here].ArrivalCard = 138;
        return picture;
    }
}
