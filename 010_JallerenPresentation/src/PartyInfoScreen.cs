/*
 * Shows the party information screen, drawing headings, fame, time, date, place, money and the
 * party's map marker once, then saving that image so the town box can be cleared from it. It then
 * polls mouse and keyboard until any other key or a left click ends it. Hovering the map describes
 * the nearest town, and the stepping keys walk through the town indices with _town as cursor.
 * _back must be saved after all static drawing and before any town is described, since every
 * description first restores the box from it.
 */
using System.Globalization;
using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/// <summary>Bildschirm &quot;Gruppeninformation&quot;: Überschriften, Ruhm, Tageszeit, Datum, Ort, Geld, Stadtbeschreibung und Gruppenposition auf der Karte.</summary>
public sealed class PartyInfoScreen
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private const byte ShadowColor = 191;
    private const byte TitleColor = 5;
    private const byte TextColor = 14;

    /// <summary>
    /// ShiftTab steps backwards; together with 3849 and 0 (no key) it is one of the three codes
    /// that keep the screen open.
    /// </summary>
    private const int ShiftTab = 3840;
    /// <summary>
    /// The hover test is strict, so the bounding pixels themselves count as outside the map.
    /// </summary>
    private const int MapLeft = 198;
    private const int MapTop = 74;
    private const int MapRight = 320;
    private const int MapBottom = 195;
    private const int TownBoxX = 200;
    private const int TownBoxY = 18;
    private const int TownCenterX = 258;

    private readonly GameUi _ui;
    private readonly PartyPanel _panel;
    private SavedScreen _back = default!;   // Hintergrund mit Überschriften
    private int _town;                     // Nächste per Tastatur zu beschreibende Stadt

    public PartyInfoScreen(GameUi ui, PartyPanel panel)
    {
        _ui = ui;
        _panel = panel;
    }

    public void Show(GameState state)
    {
        _ui.PointerHotSpot = default;
        _ui.PointerShape = null;
        var canvas = _ui.Canvas;

        // The cursor starts at the current or nearest city, so the first forward step describes
        // that city itself before moving on.
        _town = state.InCity ? state.CurrentLocation : LocationRules.NearestCity(state, state.MapPosition.X, state.MapPosition.Y);

        // The returned save is replaced below once all static text has been drawn.
        _back = ScreenDrawing.DrawBackground(_ui, _panel, state.Party, "ptystats");

        DrawPartyMarker(state);
        DrawWealthAndPlace(state);
        DrawTitles(state.Party.Fame);

        // This snapshot holds the headings and static values but no town text, so restoring the
        // box from it removes a previous description.
        _back = canvas.SaveScreen();

        ScreenDrawing.WaitForRelease(_ui);                  // Öffnender Mausklick soll nicht als Schließklick dienen

        // -2 matches no town and is not -1, so the first hover over a town always draws, and a
        // first hover over an empty spot clears the box.
        var shown = -2;
        while (true)
        {
            var mouse = _ui.Mouse;
            int town;
            if (mouse.X is > MapLeft and < MapRight && mouse.Y is > MapTop and < MapBottom)
            {
                // Offsets are shifted by -3 in x and +3 in y before TownUnder scales them to map
                // coordinates.
                town = TownUnder(state, mouse.X - MapLeft - 3, mouse.Y - MapTop + 3);
                if (town != shown && town != -1)
                {
                    shown = town;
                    DescribeTown(state, town, 120, 52);
                }
                else if (town == -1 && shown != -1)
                {
                    // Restores the 120x52 box from the snapshot and records that nothing is shown.
                    canvas.CopyFrom(_back, TownBoxX, TownBoxY, 120, 52);
                    shown = -1;
                }
            }

            var key = _ui.PollKeyOnly();
            if (key is not (0 or 3849 or ShiftTab))        // Jede andere Taste schließt den Bildschirm
            {
                break;
            }

            if (_ui.Mouse.Left)
            {
                break;
            }

            // Only 3849 and ShiftTab get here; ShiftTab steps backwards.
            if (key != 0)
            {
                StepToTown(state, key == ShiftTab);
            }
        }

        _ui.WaitForButtonRelease();
        _ui.TakeLeftReleases();
    }

    // Tab blättert zur nächsten Stadt, Shift+Tab zur vorigen.
    private void StepToTown(GameState state, bool back)
    {
        // _town already points one past the last described town, so going back subtracts two:
        // after showing 4, _town is 5 and becomes 3. Below zero it wraps to 91.
        if (back)
        {
            _town -= 2;
            if (_town < 0)
            {
                _town = 91;
            }
        }

        DescribeTown(state, _town, 122, 50);

        // Advances the cursor and wraps from 91 to 0, keeping it in 0..91.
        _town++;
        if (_town >= 92)
        {
            _town = 0;
        }
    }

    // Name, Größe, Ansehen und Ansehenswert einer Stadt im Kartenkasten.
    private void DescribeTown(GameState state, int town, int clearWidth, int clearHeight)
    {
        // The caller chooses the cleared size: 120x52 on hover, 122x50 when stepping by key.
        _ui.Canvas.CopyFrom(_back, TownBoxX, TownBoxY, clearWidth, clearHeight);
        var location = state.Locations[town];

        // Four centered lines, 10 pixels apart: name, size word, standing word and the raw
        // reputation number.
        ScreenDrawing.Centered(_ui, TownCenterX, 34, location.Name, TextColor);
        ScreenDrawing.Centered(_ui, TownCenterX, 44, PartyStanding.SizeWord(location.Size), TextColor);
        ScreenDrawing.Centered(_ui, TownCenterX, 54, "Rep: " + PartyStanding.StandingWord(state, town), TextColor);
        ScreenDrawing.Centered(_ui, TownCenterX, 64, $"({location.Reputation})", TextColor);
    }

    private static int TownUnder(GameState state, int x, int y)
    {
        // Integer scaling from box-relative pixels to map coordinates, the inverse of the marker
        // scaling; offsets (58, 56) give 58*327/118 = 160 and 56*931/106 = 491, truncated.
        return PartyStanding.NearestTown(state, x * 327 / 118, y * 931 / 106);
    }

    private void DrawPartyMarker(GameState state)
    {
        var here = state.Here;
        // Takes the current location's coordinates when Here is set, otherwise the party's map
        // position.
        var (mapX, mapY) = (here?.X ?? state.MapPosition.X, here?.Y ?? state.MapPosition.Y);
        // Scales map coordinates into the box: x 327 gives 116 + 200 = 316, y 931 gives 106 + 70 =
        // 176.
        ScreenDrawing.Overlay(_ui, "maploctr", mapX * 116 / 327 + TownBoxX, mapY * 106 / 931 + 70);
    }

    private void DrawWealthAndPlace(GameState state)
    {
        var text = _ui.Text;
        var canvas = _ui.Canvas;

        var date = state.Date;
        // The bell name comes from the hour's time-of-day band; the number drawn below it is the
        // raw hour.
        ScreenDrawing.Centered(_ui, 96, 64, TextVariables.BellNames[TimeOfDay.Band(date.Hour)], TextColor);
        text.Draw(canvas, 88, 72, date.Hour.ToString(Invariant), TextColor);
        ScreenDrawing.Centered(_ui, 160, 64, TextVariables.MonthNames[(int)date.Month], TextColor);
        text.Draw(canvas, 152, 72, date.Day.ToString(Invariant), TextColor);

        if (state.InCity)
        {
            text.Draw(canvas, 72, 111, state.Here!.Name, TextColor);
        }
        else
        {
            // Outside a city the direction is taken from the nearest city to the party, so the
            // text reads as a direction word, " of ", then the city name.
            var city = LocationRules.NearestCity(state, state.MapPosition.X, state.MapPosition.Y);
            var other = state.Locations[city];
            var direction = PartyStanding.Direction(other.X, other.Y, state.MapPosition.X, state.MapPosition.Y);
            text.Draw(canvas, 70, 111, PartyStanding.Directions[direction] + " of ", TextColor);
            text.Draw(canvas, 72, 120, other.Name, TextColor);
        }

        var purse = state.Party.Purse;
        text.Draw(canvas, 67, 157, $"{purse.Florins} Florins", TextColor);
        text.Draw(canvas, 67, 165, $"{purse.Groschen} Groschen", TextColor);
        text.Draw(canvas, 67, 173, $"{purse.Pfennigs} Pfenniges", TextColor);
        text.Draw(canvas, 67, 181, $"({purse.TotalPfennigs}) Total", TextColor);

        text.Draw(canvas, 132, 157, $"{state.Party.BankNotes.Florins} Florins", TextColor);
        text.Draw(canvas, 132, 173, $"{state.Party.PhilosophersStone} PhStone", TextColor);
        // Local reputation appears only in a city; outside one the column stays empty under its
        // heading.
        if (state.InCity)
        {
            text.Draw(canvas, 132, 111, PartyStanding.StandingWord(state, state.CurrentLocation), TextColor);
            text.Draw(canvas, 142, 119, $"({state.Here!.Reputation})", TextColor);
        }
    }

    // Überschriften, Ruhmestitel und Ruhmwert, jeweils mit Schatten.
    private void DrawTitles(int fame)
    {
        var title = PartyStanding.FameTitle(fame);
        var titleWidth = _ui.Text.Measure(title);

        // The fame title is centered on x 130 by subtracting half its measured width.
        var strings = new (int X, int Y, string Text)[]
        {
            (133, 5, "PARTY INFORMATION"),
            (214, TownBoxY, "MAP INFORMATION"),
            (106, TownBoxY, "PARTY FAME"),
            (130 - titleWidth / 2, 26, title),
            (127, 34, fame.ToString(Invariant)),
            (83, 48, "TIME"), (148, 48, "DATE"),
            (MapTop, 95, "LOCATION"), (75, 141, "WEALTH"), (136, 141, "NOTES"), (136, 95, "LOCAL REP"),
        };
        // Schatten
        foreach (var (textX, textY, value) in strings)
        {
            // All shadows are drawn before any text, so a shadow offset one pixel right and down
            // never covers text drawn in the second pass.
            _ui.Text.Draw(_ui.Canvas, textX + 1, textY + 1, value, ShadowColor);
        }

        // Schrift
        foreach (var (textX, textY, value) in strings)
        {
            _ui.Text.Draw(_ui.Canvas, textX, textY, value, TitleColor);
        }
    }
}
