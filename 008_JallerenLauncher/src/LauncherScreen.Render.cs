/*
 * Draws one launcher frame. A 1280x720 design is scaled to fit the window and centred with bars,
 * and every design length goes through View. Render keeps a cached background (painting, title,
 * card and both parchments) until the window size changes. It copies that background into the
 * frame, then rebuilds _hotspots and _blocks from nothing while it draws the settings panel, the
 * window buttons, the picture preview and the tooltip on top. Input handling in the other part of
 * the class hit-tests against those lists, so they describe the last frame drawn. The tooltip is
 * drawn last because its placement avoids every hotspot and block registered before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Launcher.Drawing;
using Jalleren.Platform;

namespace Jalleren.Launcher;

internal sealed partial class LauncherScreen
{
    // The card on the left and the settings panel on the right, in design pixels.
    private static Rect CardFrame(View v) => v.Rect(136, 196, 414, 508);
    /// <summary>
    /// DrawBackground reads both frames to paint their parchment into the cached background, and
    /// DrawSettings reads the settings frame again on every frame. The rows line up with the
    /// parchment only because both go through this same rectangle.
    /// </summary>
    private static Rect SettingsFrame(View v) => v.Rect(768, 46, 494, 660);

    /// <summary>
    /// Designed at 1280x720 and letterboxed into the window. The painting and
    /// the card are drawn once per window size; the settings, the window
    /// buttons, the preview and the tooltip every time.
    /// </summary>
    public void Render(Canvas canvas)
    {
        // Taking the smaller ratio keeps the design's shape, and the spare width or height is
        // split evenly into the offsets. For a 1920x1200 window the ratios are 1.5 and about 1.67,
        // so the scale is 1.5, the design covers 1920x1080, OffsetX is 0 and OffsetY is (1200 -
        // 1080) / 2 = 60.
        var scale = Math.Min(canvas.Width / (double)DesignWidth, canvas.Height / (double)DesignHeight);
        var v = new View(scale,
            (int)((canvas.Width - (DesignWidth * scale)) / 2),
            (int)((canvas.Height - (DesignHeight * scale)) / 2));
        // The background is rebuilt only for a new size. DrawBackground also runs DrawCard, the
        // only place that sets the card's link rectangles and NoteDetailsShown, so those keep
        // their values between resizes.
        if (_background == null || _background.Width != canvas.Width || _background.Height != canvas.Height)
        {
            _background = new Canvas(canvas.Width, canvas.Height);
            DrawBackground(_background, v);
        }
        // The copy overwrites every pixel, so the lights, glows and tooltip of the previous frame
        // leave nothing behind.
        _background.Pixels.CopyTo(canvas.Pixels, 0);
        // Both lists are built anew on each frame. The card's links are drawn only with the
        // background, so they are re-added here from their stored rectangles. Order matters: input
        // uses LastOrDefault, so a later entry wins where areas overlap.
        _hotspots = [(_discord, Item.Discord, Part.Row)];
        _blocks = [];
        // The release notes, pack guide and report links are nullable because DrawCard draws them
        // only when the context supplies them.
        if (_notesLink is { } notes)
            _hotspots.Add((notes, Item.Notes, Part.Row));
        if (_guideLink is { } guide)
            _hotspots.Add((guide, Item.PackGuide, Part.Row));
        if (_reportLink is { } report)
            _hotspots.Add((report, Item.Report, Part.Row));
        // The card's links light up like the settings' rows.
        foreach (var (link, item) in new (Rect? Link, Item Item)[]
        {
            (_discord, Item.Discord), (_notesLink, Item.Notes), (_guideLink, Item.PackGuide), (_reportLink, Item.Report)
        })
            if (link is { } area)
                RowLight(canvas, new Rect(area.X - v.Len(3), area.Y - v.Len(1), area.Width + v.Len(6), area.Height + v.Len(2)), item);
        // The tab shown follows the focus.
        if (OnAdvanced(_focus))
            _advanced = true;
        else if (OnGeneral(_focus))
            _advanced = false;
        // DrawSettings must come before the preview and the tooltip. It sets _panel, which bounds
        // the tooltip, and it registers the Play hotspot and the labels that PlaceTooltip steers
        // around. It runs after the tab choice above, which decides the rows it draws.
        DrawSettings(canvas, v);
        // The minimise and close buttons exist only when the surface draws no window frame of its
        // own.
        if (_surface.Frameless)
            DrawWindowButtons(canvas, v);
        // The preview covers part of the card, so it is drawn after the card's link lights.
        DrawPreview(canvas, v);
        // Drawn last so that the box lies over every control.
        DrawTooltip(canvas, v);
    }

    /// <summary>Where the picture preview's window was drawn in the last Render.</summary>
    internal Rect PreviewArea { get; private set; }

    /// <summary>
    /// At scale 1 this is a 360x225 area at (163, 246), inside the card frame, which spans x 136 to
    /// 550. The preview source is asked for exactly this size.
    /// </summary>
    private static Rect PreviewImage(View v) => v.Rect(163, 246, 360, 225);

    /// <summary>
    /// The picture preview over the card, while the Picture row has the focus
    /// or the pointer: the chosen filter's picture with a caption above and a
    /// note below.
    /// </summary>
    private void DrawPreview(Canvas canvas, View v)
    {
        // Reset first so that every early return below leaves PreviewArea empty. It is set to the
        // drawn window only at the end.
        PreviewArea = default;
        var image = PreviewImage(v);
        var previews = _context.Previews;
        // Prepare runs on every frame, before the check for whether the preview is shown. It gets
        // the checked game folder, the image's pixel size and the curvature setting, which counts
        // as off when unset.
        previews?.Prepare(_model.GameFolderChecked, image.Width, image.Height,
            _context.Settings.CrtCurvature ?? false);
        // Shown only on the general tab, and only while the Picture row has the focus or lies
        // under the pointer.
        if (_advanced || (_focus != Item.Picture && _hover != Item.Picture))
            return;
        // A filter that does not parse falls back to the enum's default kind.
        var kind = PictureFilters.Parse(_model.Filter) ?? default;
        var heading = Face(Assets.Italic, 14, v);
        var pad = v.Len(10);
        // The window wraps the image with pad on every side, plus a caption line above and a note
        // line below. With pad 10 and a heading line height H, at scale 1 it starts 10 + H + 4
        // above the image and is 225 + 20 + 2H + 8 tall.
        var window = new Rect(image.X - pad, image.Y - pad - heading.LineHeight - v.Len(4),
            image.Width + (2 * pad), image.Height + (2 * pad) + (2 * heading.LineHeight) + v.Len(8));
        // A black copy of the window, 4 right and 5 down at alpha 80, reads as a drop shadow once
        // the window is filled over it.
        Shade(canvas, new Rect(window.X + v.Len(4), window.Y + v.Len(5), window.Width, window.Height),
            Black, 80);
        canvas.Fill(window, HintFill);
        canvas.Frame(window, Math.Max(1, v.Len(1)), 0x8A7454);
        // The caption is cut at its end to the image's width and sits half a pad below the
        // window's top.
        heading.Draw(canvas, Fit(heading, "Picture: " + PictureFilters.Label(kind),
            image.Width, false).AsSpan(), image.X, window.Y + (pad / 2), Cream);
        // Get can return null, and the placeholder below is drawn in that case.
        var preview = previews?.Get(kind);
        if (preview != null)
        {
            // Fast path: when the preview already has the image's size and the image lies wholly
            // inside the canvas, each line is one array copy. The containment test is what lets
            // these copies skip per-pixel bounds checks. Any other case goes through the per-pixel
            // scaling below.
            if (preview.Width == image.Width && preview.Height == image.Height
                && image.X >= 0 && image.Y >= 0 && image.Right <= canvas.Width && image.Bottom <= canvas.Height)
            {
                // One copy per line.
                for (var j = 0; j < image.Height; j++)
                    Array.Copy(preview.Argb, j * preview.Width, canvas.Pixels,
                        ((image.Y + j) * canvas.Width) + image.X, image.Width);
            }
            else
            {
                // Nearest-neighbour scaling: each target pixel reads source row y * preview.Height
                // / image.Height, and the column the same way. For a 720-wide preview in a
                // 360-wide image, x = 10 reads column 20. The Min calls hold the index at the last
                // row and column.
                canvas.Paint(image, (x, y) => preview.Argb[(Math.Min(preview.Height - 1, y * preview.Height / image.Height) * preview.Width)
                    + Math.Min(preview.Width - 1, x * preview.Width / image.Width)]);
            }
        }
        else
        {
            // Without a picture the image area gets a dark fill and a centred line. The text says
            // one thing when there is no preview source at all and another while the preview is
            // still being prepared.
            canvas.Fill(image, 0x3A2E22);
            var waiting = previews == null ? "No preview here." : "Preparing the preview…";
            heading.Draw(canvas, waiting.AsSpan(), image.X + ((image.Width - heading.Measure(waiting.AsSpan())) / 2),
                image.Y + ((image.Height - heading.LineHeight) / 2), PaleBlue);
        }
        canvas.Frame(image, Math.Max(1, v.Len(1)), 0x8A7454);
        // A preview whose FromGame is false is a test pattern. A null preview fails the property
        // pattern and gets the second text.
        var note = preview is { FromGame: false }
            ? "A test pattern (no game folder); the game window shows the game itself."
            : "A picture of your game, about as the game window will show it.";
        heading.Draw(canvas, Fit(heading, note, image.Width, false).AsSpan(),
            image.X, image.Bottom + v.Len(6), PaleBlue);
        // Set only after a full draw, so callers can treat a default area as "no preview shown".
        PreviewArea = window;
    }

    /// <summary>The painting, the title, the card and the settings panel's parchment.</summary>
    private void DrawBackground(Canvas canvas, View v)
    {
        // The layers go from back to front: the base colour, the painting with its vignette, the
        // title, then for each panel its shadow, parchment and contents. The seeds 11 and 23 give
        // the two drawn parchments different grain.
        canvas.Clear(0x1C1712);
        DrawPainting(canvas, v);
        DrawTitle(canvas, v);
        var card = CardFrame(v);
        PanelShadow(canvas, card, v, "card-left");
        Parchment(canvas, card, v, "card-left", 11);
        DrawCard(canvas, v, card);
        var settings = SettingsFrame(v);
        PanelShadow(canvas, settings, v, "card-settings");
        Parchment(canvas, settings, v, "card-settings", 23);
        // The drawn corner pieces are added only when the settings panel has no artwork of its
        // own.
        if (Assets.Art("card-settings") == null)
            Corners(canvas, settings, v);
    }

    /// <summary>
    /// The painting, zoomed to cover the window with its focus point held at
    /// one place of the design, sharpened when zoomed in; else a gradient.
    /// Then a vignette and a darkening behind the title.
    /// </summary>
    private static void DrawPainting(Canvas canvas, View v)
    {
        // Without the painting, a vertical gradient starts with the lighter colour at the top. It
        // reaches the darker colour at 1 / 1.3 of the height (about 77%) and stays there below.
        var painting = Assets.Art("background");
        if (painting == null)
            canvas.Paint(new Rect(0, 0, canvas.Width, canvas.Height), (_, y) => Colours.Mix(0x6E6258, 0x1E1A15,
                (int)(255 * Math.Clamp(y / (double)canvas.Height * 1.3, 0, 1))));
        else
        {
            // atX and atY are where the painting's focus point must land, in window pixels. focusX
            // and focusY are the same point in the painting's own pixels.
            var atX = v.OffsetX + (FocusAtX * v.Scale);
            var atY = v.OffsetY + (FocusAtY * v.Scale);
            var focusX = FocusX * painting.Width;
            var focusY = FocusY * painting.Height;
            // The zoom is the largest of a floor and four needs: with the focus point pinned, the
            // painting must reach the canvas's left, right, top and bottom edges. For a
            // 2000-pixel-wide painting on a 1280-wide canvas at scale 1, focusX is 610 and atX is
            // 620. The left edge needs 620 / 610 ≈ 1.016, the right edge needs 660 / 1390 ≈ 0.47,
            // and the floor is 1280 × 1.12 / 2000 ≈ 0.72.
            var zoom = Math.Max(DesignWidth * PaintingScale / painting.Width * v.Scale,
                Math.Max(Math.Max(atX / focusX, (canvas.Width - atX) / (painting.Width - focusX)),
                    Math.Max(atY / focusY, (canvas.Height - atY) / (painting.Height - focusY))));
            // The source window starts atX / zoom painting pixels left of the focus point and
            // spans canvas.Width / zoom, so after resampling the focus point lands on atX.
            var resized = ImageOps.Resized(painting, focusX - (atX / zoom), focusY - (atY / zoom),
                canvas.Width / zoom, canvas.Height / zoom, canvas.Width, canvas.Height);
            canvas.Image(resized, new Rect(0, 0, canvas.Width, canvas.Height), 1);
            // Sharpening starts above 5% enlargement, at 1.6 per unit of zoom over 1, capped at
            // 0.8. A zoom of 1.25 gives 0.4, and a zoom of 2 reaches the cap.
            if (zoom > 1.05)
                Sharpen(canvas, Math.Min(0.8, (zoom - 1) * 1.6));
        }
        // This pass darkens the painting and the gradient alike. It loops over the whole canvas, a
        // cost paid only when the background is rebuilt.
        double width = canvas.Width;
        double height = canvas.Height;
        var titleX = v.OffsetX + (350 * v.Scale);
        var titleY = v.OffsetY + (110 * v.Scale);
        var titleRadius = 330 * v.Scale;
        for (var y = 0; y < canvas.Height; y++)
            for (var x = 0; x < canvas.Width; x++)
            {
                var dx = (x - (width / 2)) / (width / 2);
                var dy = (y - (height / 2)) / (height / 2);
                // dx and dy run from -1 to 1 across the canvas. The vignette is zero inside radius
                // √0.35 ≈ 0.59 of the half size and grows to 1 at dx² + dy² = 1.75, short of the
                // corners' 2.
                var vignette = Math.Clamp(((dx * dx) + (dy * dy) - 0.35) / 1.4, 0, 1);
                var tx = (x - titleX) / titleRadius;
                // The dark patch behind the title is an ellipse centred at design point (350,
                // 110). Its half width is 330 design pixels, its half height is 0.45 of that, and
                // it is strongest at its centre.
                var ty = (y - titleY) / (titleRadius * 0.45);
                var behindTitle = Math.Clamp(1 - ((tx * tx) + (ty * ty)), 0, 1);
                // The two effects add up to at most 55 + 40 = 95 of 255 toward black.
                canvas.Blend(x, y, Black, (int)((55 * vignette) + (40 * behindTitle)));
            }
    }

    /// <summary>An unsharp mask over the canvas.</summary>
    private static void Sharpen(Canvas canvas, double amount)
    {
        // Push moves a channel away from the mean of its 3x3 neighbourhood (centre included) by
        // amount times the difference, then clamps it to 0..255. With amount 0.5, a value of 100
        // and a neighbourhood sum of 810 (mean 90), the result is 100 + 0.5 × 10 = 105.
        int Push(int value, int sum) => Math.Clamp((int)Math.Round(value + (amount * (value - (sum / 9.0)))), 0, 255);
        // Neighbours are read from this copy, so pixels already sharpened in this pass never feed
        // into later ones.
        var source = (uint[])canvas.Pixels.Clone();
        var width = canvas.Width;
        var height = canvas.Height;
        // The outer one-pixel border is skipped because its 3x3 neighbourhood would fall outside
        // the canvas. Those pixels keep their values.
        for (var y = 1; y < height - 1; y++)
            for (var x = 1; x < width - 1; x++)
            {
                var red = 0;
                var green = 0;
                var blue = 0;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var p = source[((y + dy) * width) + x + dx];
                        red += (int)(p >> 16) & 0xff;
                        green += (int)(p >> 8) & 0xff;
                        blue += (int)p & 0xff;
                    }
                var c = source[(y * width) + x];
                // The result is written fully opaque, whatever the source pixel's top byte held.
                canvas.Pixels[(y * width) + x] = 0xff000000
                    | ((uint)Push((int)(c >> 16) & 0xff, red) << 16)
                    | ((uint)Push((int)(c >> 8) & 0xff, green) << 8)
                    | (uint)Push((int)c & 0xff, blue);
            }
    }

    /// <summary>
    /// The title and subtitle are centred on design x 343. The subtitle starts only 0.8 of the
    /// title's line height lower, so the two lines sit closer than a full line apart. The divider
    /// below uses the on-dark variant.
    /// </summary>
    private void DrawTitle(Canvas canvas, View v)
    {
        var title = Face(Assets.Display, 80, v);
        var subtitle = Face(Assets.Strong, 40, v);
        var centre = v.OffsetX + v.Len(343);
        var top = v.OffsetY + v.Len(18);
        var weight = Math.Max(1, v.Len(2.5));
        title.Draw(canvas, "Jalleren".AsSpan(), centre - (title.Measure("Jalleren".AsSpan()) / 2), top, Cream, weight);
        top += (int)(title.LineHeight * 0.8);
        subtitle.Draw(canvas, "Restoration Project".AsSpan(), centre - (subtitle.Measure("Restoration Project".AsSpan()) / 2),
            top, Cream, weight);
        top += subtitle.LineHeight + v.Len(10);
        Fleuron(canvas, v, centre, top, v.Len(190), Cream, true);
    }

    /// <summary>
    /// The card: what's new (the first release notes, with their details
    /// when all of them fit), the project, its links and the credit line.
    /// </summary>
    private void DrawCard(Canvas canvas, View v, Rect card)
    {
        // The card is laid out from both ends. The credit is wrapped first so its height can be
        // reserved at the bottom, and the notes then get whatever room the fixed sections below
        // them leave.
        var left = card.X + v.Len(28);
        var right = card.Right - v.Len(26);
        var width = right - left;
        var top = card.Y + v.Len(26);
        var text = Face(Assets.Text, 15, v);
        var footer = Face(Assets.Text, 11.5, v);
        var line = (int)Math.Round(text.LineHeight * 1.05);
        var credit = footer.Wrap("Jalleren © 1992 MicroProse Software, Inc. Jalleren and MicroProse are the property of "
            + "their respective owners. This is an unofficial fan project, not affiliated with or "
            + "endorsed by them.", width);
        // bottom is where the credit's first line starts. The closing divider sits 12 above it.
        var bottom = card.Bottom - v.Len(22) - (credit.Count * footer.LineHeight);
        // Capitalised returns the lower of the drop cap's bottom and the caption's bottom, so the
        // notes start below both.
        top = Capitalised(canvas, v, left, top, "What’s new in " + _context.Version,
            _notes.Count > 0 ? "From the release notes." : "The release notes are not included with this copy.");
        top += v.Len(8);
        if (_notes.Count == 0)
        {
            foreach (var wrapped in text.Wrap("The release notes of this version are on the project's page.", width))
            {
                text.Draw(canvas, wrapped.AsSpan(), left, top, Ink);
                top += line;
            }
        }
        var intro = "MicroProse’s 1992 Jalleren, rebuilt from the original program for today’s computers. "
            + "It plays from your own copy of the game: none of it is included.";
        // Counts the link lines drawn further down: the Discord link always, the guide and report
        // lines only when the context has them. These are the same tests as below.
        var links = 1 + (_context.PackGuide == null ? 0 : 1) + (_context.ReportProblem == null ? 0 : 1);
        // The height the second Capitalised block will take: its heading and caption lines, never
        // less than the 46-pixel drop cap.
        var about = Math.Max(v.Len(46), Face(Assets.Strong, 25, v).LineHeight - v.Len(3)
            + Face(Assets.Italic, 14, v).LineHeight);
        // The room the notes leave for what follows them.
        var after = (_context.ReleaseNotesLink == null ? 0 : line) + v.Len(4) + v.Len(20) + about + v.Len(8)
            + (text.Wrap(intro, width).Count * line) + v.Len(6) + (links * line) + v.Len(28);
        // after adds up, in order, every step taken after the notes: the notes link line if any, 4
        // + 20 for the divider, the about block, 8, the intro's wrapped lines, 6, one line per
        // link, and a 28 margin. A change to the drawing below needs the same change here, or the
        // notes reach into the sections under them.
        var limit = bottom - after;
        var detail = Face(Assets.Italic, 12.5, v);
        // At most four notes. Each takes the detail at the same index, or an empty detail when the
        // detailed list is shorter.
        var items = _notes.Take(4).Select((n, i) => (Title: n,
            Detail: i < _noteDetails.Count ? _noteDetails[i].Detail : "")).ToList();
        // A note's height is its title wrapped to the indented width and capped at two lines, plus
        // one detail line when details are on and the detail is non-empty, plus 2 of spacing.
        int Height((string Title, string Detail) n, bool withDetail) =>
            (Math.Min(2, text.Wrap(n.Title, width - v.Len(16)).Count) * line)
                + ((withDetail && n.Detail.Length > 0) ? detail.LineHeight : 0) + v.Len(2);
        // Details are all or nothing: they are shown only if every note, with its detail, fits
        // above the limit. With 20-pixel lines, 16-pixel detail lines and 200 pixels of room, four
        // one-line notes need 4 × 38 = 152 and get details. Four two-line notes would need 232, so
        // they go without details and take 42 each.
        var allDetails = top + items.Sum(n => Height(n, true)) <= limit;
        // Cleared and refilled only here, so the list follows the card, which is redrawn only for
        // a new window size.
        NoteDetailsShown.Clear();
        foreach (var note in items)
        {
            var lines = text.Wrap(note.Title, width - v.Len(16)).Take(2).ToList();
            // With details off, drawing stops at the first note that would pass the limit. With
            // details on, every note fits by the test above, so none is skipped.
            if (top + Height(note, allDetails) > limit && !allDetails)
                break;
            text.Draw(canvas, "•".AsSpan(), left + v.Len(2), top, InkSoft);
            foreach (var wrapped in lines)
            {
                text.Draw(canvas, wrapped.AsSpan(), left + v.Len(16), top, Ink);
                top += line;
            }
            if (allDetails && note.Detail.Length > 0)
            {
                // A detail too wide for its line is cut at a clause or with an ellipsis. The drawn
                // text and its rectangle are recorded in NoteDetailsShown.
                var shown = ClauseThatFits(detail, note.Detail, width - v.Len(16));
                detail.Draw(canvas, shown.AsSpan(), left + v.Len(16), top - v.Len(2), InkSoft);
                NoteDetailsShown.Add((new Rect(left + v.Len(16), top - v.Len(2),
                    detail.Measure(shown.AsSpan()), detail.LineHeight), shown));
                top += detail.LineHeight;
            }
            top += v.Len(2);
        }
        // The link's text depends on whether any notes were shown above it.
        if (_context.ReleaseNotesLink != null)
        {
            _notesLink = LinkLine(canvas, v, text, left, top, width,
                "", "",
                _notes.Count == 0 ? "Read the release notes" : "All the release notes");
            top += line;
        }
        top += v.Len(4);
        // The divider is centred on the column, with a half width of half the column less 10.
        Fleuron(canvas, v, (left + right) / 2, top + v.Len(8), (width / 2) - v.Len(10), InkSoft, false);
        top += v.Len(20);
        top = Capitalised(canvas, v, left, top, "About this project",
            "A free, open-source fan restoration.");
        top += v.Len(8);
        foreach (var wrapped in text.Wrap(intro, width))
        {
            text.Draw(canvas, wrapped.AsSpan(), left, top, Ink);
            top += line;
        }
        top += v.Len(6);
        // The Discord link is always drawn and its rectangle always kept. LinkLine swaps in the
        // shorter lead when the long one does not fit.
        _discord = LinkLine(canvas, v, text, left, top, width,
            "Questions, bugs, ideas: ", "Questions: ", "join us on Discord");
        if (_context.PackGuide != null)
        {
            top += line;
            _guideLink = LinkLine(canvas, v, text, left, top, width,
                "Your own pictures, music and sounds: ", "Your own art: ", "how to make a pack");
        }
        if (_context.ReportProblem != null)
        {
            top += line;
            _reportLink = LinkLine(canvas, v, text, left, top, width,
                "Something broken? ", "", "make a problem report");
        }
        // The closing divider and the credit are drawn from the reserved bottom downward, whatever
        // height the sections above took.
        Fleuron(canvas, v, (left + right) / 2, bottom - v.Len(12), (width / 2) - v.Len(10), InkSoft, false);
        foreach (var wrapped in credit)
        {
            footer.Draw(canvas, wrapped.AsSpan(), left, bottom, InkSoft);
            bottom += footer.LineHeight;
        }
    }

    /// <summary>A link line on the card: an icon, the lead (the short one if the long one does not fit), the link in red, underlined; returns where the link is.</summary>
    private Rect LinkLine(Canvas canvas, View v, TextFace text, int x, int y, int width,
        string lead, string shortLead, string link)
    {
        // The drawn icon (11) is smaller than the artwork icon (16); the artwork size is used only
        // when the artwork exists.
        var glyph = Assets.Art("icon-link") == null ? v.Len(11) : v.Len(16);
        // The long lead is kept only if the icon, the gap, the lead and the link all fit the
        // width. The short lead is used without a check of its own.
        if (glyph + v.Len(9) + text.Measure(lead.AsSpan()) + text.Measure(link.AsSpan()) > width)
            lead = shortLead;
        // Centres the icon on the text line.
        var glyphTop = y + ((text.LineHeight - glyph) / 2);
        Icon(canvas, v, "icon-link", new Rect(x, glyphTop, glyph, glyph), LinkRed);
        // The x returned by the lead's Draw is where the link text begins.
        var after = text.Draw(canvas, lead.AsSpan(), x + glyph + v.Len(9), y, Ink);
        text.Draw(canvas, link.AsSpan(), after, y, LinkRed);
        // The underline sits 2 design pixels below the ascent and is 1 thick, each at least one
        // window pixel.
        var underline = y + text.Ascent + Math.Max(1, v.Len(2));
        canvas.Fill(new Rect(after, underline, text.Measure(link.AsSpan()), Math.Max(1, v.Len(1))),
            LinkRed);
        // Returns the link text's rectangle, down to the underline's bottom edge. The icon and the
        // lead lie outside it, so only the red words answer the pointer.
        return new Rect(after, y, text.Measure(link.AsSpan()), underline + Math.Max(1, v.Len(1)) - y);
    }

    /// <summary>A drop capital, then the rest of its heading and a caption beside it; returns the bottom edge.</summary>
    private int Capitalised(Canvas canvas, View v, int x, int y, string heading, string caption)
    {
        // The drop cap's square is 46 design pixels. Its artwork, when present, replaces the drawn
        // red plate and frames.
        var marker = new Rect(x, y, v.Len(46), v.Len(46));
        if (Assets.Art("dropcap") is { } plate)
            ImageOps.Draw(canvas, plate, marker);
        else
        {
            canvas.Fill(marker, DropCapRed);
            canvas.Frame(marker, Math.Max(1, v.Len(2)), DropCapDark);
            canvas.Frame(marker.Inset(Math.Max(2, v.Len(4))), Math.Max(1, v.Len(1)), Gold);
        }
        var letter = Face(Assets.Strong, 38, v);
        // The heading's first character goes into the square and the rest beside it. A heading
        // must have at least one character, or AsSpan(0, 1) throws.
        StrongText(canvas, v, letter, heading.AsSpan(0, 1),
            marker.X + ((marker.Width - letter.Measure(heading.AsSpan(0, 1))) / 2),
            marker.Y + ((marker.Height - letter.LineHeight) / 2) + v.Len(1), Cream);
        var word = Face(Assets.Strong, 25, v);
        var remainder = Face(Assets.Italic, 14, v);
        StrongText(canvas, v, word, heading.AsSpan(1), marker.Right + v.Len(10), y - v.Len(1), Ink);
        remainder.Draw(canvas, caption.AsSpan(), marker.Right + v.Len(10),
            y + word.LineHeight - v.Len(3), InkSoft);
        // Returns the lower of the square's bottom and the caption's bottom.
        return Math.Max(marker.Bottom, y + word.LineHeight - v.Len(3) + remainder.LineHeight);
    }

    /// <summary>
    /// The settings panel is drawn anew on every frame. It sets _panel (the frame inset by 12),
    /// empties the status caches that StatusLine refills, and draws the rows of the tab shown. It
    /// ends with the Play and Save plates and the notice above them.
    /// </summary>
    private void DrawSettings(Canvas canvas, View v)
    {
        var frame = SettingsFrame(v);
        _panel = frame.Inset(v.Len(12));
        _statusCut.Clear();
        _statusShown.Clear();
        var x0 = frame.X + v.Len(34);
        var right = frame.Right - v.Len(34);
        var plateWidth = v.Len(PlateWidth);
        // The row columns at scale 1: frame x 768 and right edge 1262 give x0 = 802 and right =
        // 1228. That makes Label 832, Select 934, Plate 1228 - 88 = 1140, SelectEnd 1124,
        // SelectNarrow 1040 and Right 1228.
        var layout = new RowLayout(
            Label: x0 + v.Len(30),
            Plate: right - plateWidth,
            Select: x0 + v.Len(132),
            SelectEnd: right - plateWidth - v.Len(16),
            SelectNarrow: right - plateWidth - v.Len(16) - v.Len(84),
            Right: right);
        var title = Face(Assets.Display, 44, v);
        var heading = Face(Assets.Strong, 20.5, v);
        var text = Face(Assets.Text, 16, v);
        var line = Face(Assets.Italic, 13, v);
        var small = Face(Assets.Text, 13, v);
        var rowHeight = v.Len(RowHeight);
        var plateHeight = v.Len(PlateHeight);
        // Layout carries the columns and faces into the row helpers, which take it by ref.
        var l = new Layout(v, canvas, x0, heading, layout, line, rowHeight, plateHeight, plateWidth, small, text);

        var top = frame.Y + v.Len(16);
        title.Draw(canvas, "Settings".AsSpan(), x0, top, Ink);
        // The title is registered as a block so that tooltips are placed away from it.
        Leaf(new Rect(x0, top + (title.LineHeight / 5), title.Measure("Settings".AsSpan()), (title.LineHeight * 3) / 5), "title");
        var after = x0 + title.Measure("Settings".AsSpan()) + v.Len(16);
        Fleuron(canvas, v, (after + right) / 2, top + (title.LineHeight / 2), (right - after) / 2, InkSoft, false);
        top += title.LineHeight - v.Len(4);

        // The settings tabs: the general settings, and the advanced ones
        // (Roland ROMs, the packs' MIDI SoundFont, the start-up, the mouse
        // wheel, the card menus' keys).
        top = Tabs(canvas, v, heading, x0, right, top);

        // Only the chosen tab's rows are drawn, so only they get hotspots. Area throws for an item
        // of the other tab until that tab is drawn.
        if (!_advanced)
        {
        top = Section(ref l, "Game installation", "icon-game", top);
        var folderRow = top;
        // While the field is being edited, the typed text is shown with a trailing underscore as a
        // caret.
        var shown = _editing ? _editText + "_" : _model.GameFolder ?? "";
        top = Entry(ref l, folderRow, null, shown, Item.GameFolder, Item.Change, Part.Row);
        // Three states: no folder given (a hint), a folder given but not confirmed by the check
        // (red), or a checked folder, with its source when one is known (green).
        var status = _model.GameFolderChecked == null
            ? (_model.GameFolder == null
                ? ("Type its folder, drop it on this window or press Change…", PaleBlue)
                : ("No Jalleren there (DARKLAND.EXE).", PaleRed))
            : ("Found" + (_model.GameFolderSource is { } source ? " (" + source + ")." : "."), Green);
        top = StatusLine(ref l, top, Item.GameFolder, status);

        top = Section(ref l, "Display", "icon-display", top);
        top = Toggle(ref l, top, "Window size", LauncherModel.SizeLabel(_model.Windows[_model.WindowIndex]),
            Item.Window);
        // Fullscreen and the picture share the row under the window size.
        var sizeEnd = layout.Select + v.Len(92);
        // Fullscreen's returned bottom is discarded because it shares the row with Picture, whose
        // call advances top. With Select at 934 at scale 1, sizeEnd is 1026, so Fullscreen's value
        // ends there and the Picture label starts at 1056.
        var fullscreenAt = top;
        Toggle(ref l, fullscreenAt, "Fullscreen", _model.Fullscreen ? "Yes" : "No", Item.Fullscreen,
            at: layout with { SelectEnd = sizeEnd, Right = sizeEnd + v.Len(8) });
        var picture = sizeEnd + v.Len(30);
        var pictureRow = top;
        // Picture's value starts 14 after its label's measured width and runs to the row's right
        // end.
        top = Toggle(ref l, pictureRow, "Picture", _model.FilterLabel, Item.Picture,
            at: layout with
            {
                Label = picture,
                Select = picture + text.Measure("Picture".AsSpan()) + v.Len(14),
                SelectEnd = layout.Right
            });
        var packRow = top;
        // A plate on the row's own item gets Part.Browse, which keeps it apart from the row's
        // body.
        top = Toggle(ref l, packRow, "HD pack", PackShown(PackKind.Pictures), Item.HdPack,
            "Browse…");
        top = StatusLine(ref l, top, Item.HdPack, PackLine(PackKind.Pictures));

        top = Section(ref l, "Sound & Music", "icon-sound", top);
        // The sound card, its test and the ROM status, then the audio pack.
        var test = _context.SoundTest;
        // No plate is drawn when there is no sound test. While a test plays, the plate offers
        // Stop.
        var testLabel = test == null ? null : test.Playing ? "Stop" : "Test sound";
        var cardRow = top;
        // This plate belongs to Item.Test, so it is registered as that item's Row part.
        top = Toggle(ref l, cardRow, "Sound card", _model.SoundCardLabel, Item.Sound,
            testLabel, Item.Test);
        top = StatusLine(ref l, top, Item.Sound, RomsStatus(_model.Roms));
        var audioRow = top;
        top = Toggle(ref l, audioRow, "Audio pack", PackShown(PackKind.Sounds), Item.AudioPack,
            "Browse…");
        top = StatusLine(ref l, top, Item.AudioPack, PackLine(PackKind.Sounds));
        }
        else
        {
        // The advanced tab has the ROM folder, the SoundFont and four switches. The switches use
        // narrow rows.
        top = Section(ref l, "Roland MT-32 / CM-32L", "icon-sound", top);
        top = Entry(ref l, top, "ROM folder", _model.Roms.Folder, Item.Roms, Item.Roms, Part.Browse);
        top = StatusLine(ref l, top, Item.Roms, RomsStatus(_model.Roms));

        // The SoundFont the packs' .mid music plays with.
        top = Section(ref l, "General MIDI (for audio packs)", "icon-sound", top);
        var fontRow = top;
        top = Toggle(ref l, fontRow, "SoundFont", SoundFontShown(), Item.SoundFont, "Browse…");
        top = StatusLine(ref l, top, Item.SoundFont, SoundFontLine());

        top = Section(ref l, "Start-up", "icon-startup", top);
        var banner = top;
        top = Toggle(ref l, banner, "Original start-up screen",
            _model.Banner ? "Yes" : "No", Item.Banner, narrow: true);
        var intro = top;
        top = Toggle(ref l, intro, "Opening animation",
            _model.Intro ? "Yes" : "No", Item.Intro, narrow: true);
        var wheel = top;
        top = Toggle(ref l, wheel, "Mouse wheel in menus",
            _model.MouseWheel ? "Yes" : "No", Item.MouseWheel, narrow: true);
        var menus = top;
        top = Toggle(ref l, menus, "Card menu keys anywhere",
            _model.CardMenuKeys ? "Yes" : "No", Item.CardMenuKeys, narrow: true);
        }

        // The Play plate is anchored to the panel's bottom right: 212x56, ending 26 above the
        // frame's bottom. At scale 1 its top is 706 - 82 = 624.
        var play = new Rect(right - v.Len(212), frame.Bottom - v.Len(26) - v.Len(56), v.Len(212), v.Len(56));
        BigPlate(canvas, v, play, "Play", true, Item.Play);
        // Save is 40 tall and starts 8 lower than Play's 56, so the two plates share a centre
        // line.
        BigPlate(canvas, v, new Rect(x0, play.Y + v.Len(8), v.Len(160), v.Len(40)), "Save and quit", false, Item.Save);
        // The notice above the plates, word-wrapped to the panel's width, at
        // most two lines.
        var noticeBottom = play.Y - v.Len(14);
        // The notice gets at most 50 pixels above the plates but never starts less than 10 below
        // the last row. When the rows reach lower, its room shrinks, down to zero.
        var noticeTop = Math.Max(top + v.Len(10), noticeBottom - v.Len(50));
        DrawNotice(canvas, v, Face(Assets.Italic, 14, v),
            new Rect(x0, noticeTop, right - x0, Math.Max(0, noticeBottom - noticeTop)));
    }

    /// <summary>
    /// Draws the two tab labels from x0 rightward, 30 apart. The unchosen tab lights under the
    /// pointer or the focus, and the chosen one gets a red underline instead. Each tab's hotspot is
    /// 8 wider than its label on both sides. A faint rule spans the panel under the strip, and the
    /// strip's bottom is returned.
    /// </summary>
    private int Tabs(Canvas canvas, View v, TextFace face, int x0, int x1, int y)
    {
        var height = v.Len(34);
        var left = x0;
        foreach (var (label, item, chosen) in new[]
        {
            ("General", Item.TabGeneral, !_advanced),
            ("Advanced", Item.TabAdvanced, _advanced)
        })
        {
            var width = face.Measure(label.AsSpan());
            var textTop = y + ((height - face.LineHeight) / 2);
            if (!chosen)
                RowLight(canvas, new Rect(left - v.Len(6), y + v.Len(2), width + v.Len(12), height - v.Len(6)), item);
            StrongText(canvas, v, face, label.AsSpan(), left, textTop, chosen ? Ink : InkSoft);
            if (chosen)
                canvas.Fill(new Rect(left - v.Len(2), y + height - v.Len(4), width + v.Len(4),
                    Math.Max(2, v.Len(3))), DropCapRed);
            Hot(new Rect(left - v.Len(8), y, width + v.Len(16), height), item);
            Leaf(new Rect(left - v.Len(2), y + v.Len(2), width + v.Len(4), height - v.Len(2)), "tab " + label);
            left += width + v.Len(30);
        }
        Shade(canvas, new Rect(x0, y + height - v.Len(1), x1 - x0, Math.Max(1, v.Len(1))), InkSoft, 120);
        return y + height;
    }

    /// <summary>
    /// The buttons are placed against the canvas's top-right corner rather than the design, so they
    /// keep to the window's edge whatever the letterbox. Their sizes have pixel floors, so they
    /// keep a usable size in a small window.
    /// </summary>
    private void DrawWindowButtons(Canvas canvas, View v)
    {
        // The minimise and close buttons of a frameless window: a small plate
        // with a bar or a cross, moved down a little while pressed.
        var size = Math.Max(20, v.Len(30));
        var height = Math.Max(17, v.Len(26));
        var margin = Math.Max(5, v.Len(8));
        var close = new Rect(canvas.Width - margin - size, margin, size, height);
        // When the surface fills the screen, only the close button is drawn.
        var buttons = _surface.FillsScreen
            ? new[] { (close, Item.Close) }
            : new[]
            {
                (new Rect(close.X - Math.Max(4, v.Len(6)) - size, margin, size, height), Item.Minimise),
                (close, Item.Close)
            };
        foreach (var (button, item) in buttons)
        {
            var hot = _hover == item;
            var down = _pressed == item;
            // The artwork is chosen as pressed first, then hover, then plain, each only when
            // present.
            var artName = down && Assets.Art("plate-small-pressed") != null ? "plate-small-pressed"
                : hot && Assets.Art("plate-small-hover") != null ? "plate-small-hover" : "plate-small";
            if (Assets.Art(artName) is { } art)
                Sliced(canvas, v, art, artName, button);
            else
            {
                canvas.Fill(button, hot ? 0x4A4036u : 0x2C251Eu);
                canvas.Frame(button, Math.Max(1, v.Len(1)), hot ? 0x7A6B58u : 0x16110Cu);
            }
            // The glyph moves one step right and down while pressed.
            var pull = down ? Math.Max(1, v.Len(1)) : 0;
            var cx = button.X + (button.Width / 2) + pull;
            var cy = button.Y + (button.Height / 2) + pull;
            var stroke = Math.Max(1, v.Len(2));
            var arm = Math.Max(3, v.Len(6));
            var ink = item == Item.Close && hot ? PaleRed : Cream;
            // Minimise is a bar half an arm below the centre. Close is a cross built from small
            // squares along both diagonals, with k running from -arm to arm.
            if (item == Item.Minimise)
                // The one bar below the middle.
                canvas.Fill(new Rect(cx - arm, cy + (arm / 2), 2 * arm, stroke), ink);
            else
                for (var k = -arm; k <= arm; k++)
                {
                    canvas.Fill(new Rect(cx + k - (stroke / 2), cy + k - (stroke / 2), stroke, stroke), ink);
                    canvas.Fill(new Rect(cx + k - (stroke / 2), cy - k - (stroke / 2), stroke, stroke), ink);
                }
            // Registered after drawing, so it comes late in the list and wins hit-testing where it
            // overlaps anything registered earlier.
            Hot(button, item);
        }
    }

    /// <summary>A text field: its frame red while being typed into, its text cut at the start if too long.</summary>
    private void Field(Canvas canvas, View v, Rect field, string shown, bool focused,
        bool fixedBy, TextFace text)
    {
        canvas.Fill(field, FieldFill);
        var editing = focused && _editing;
        // The frame thickens and turns red only while this field is the one being typed into.
        canvas.Frame(field, Math.Max(1, v.Len(editing ? 2 : 1)), editing ? DropCapRed : InkSoft);
        var pad = v.Len(8);
        // The text is cut from its start, so the end of a long path stays visible, as in
        // "…/Games/Jalleren".
        var shown2 = Fit(text, shown, field.Width - v.Len(16), true);
        // The text is dimmed when the setting is fixed outside the launcher.
        text.Draw(canvas, shown2.AsSpan(), field.X + pad, field.Y + ((field.Height - text.LineHeight) / 2),
            fixedBy ? InkSoft : Ink);
    }

    /// <summary>A small plate button: its artwork (hover and pressed variants) or a drawn plate, lit when hot, sunk when pressed.</summary>
    private void Plate(Canvas canvas, View v, Rect area, string label, TextFace text, Item item, Part part)
    {
        // A plate lights when the pointer is on its exact part, or when its item has the focus and
        // the plate is the item's Row part. A Browse plate on a focused row does not light.
        var hot = (_hover == item && _hoverPart == part) || (_focus == item && part == Part.Row);
        var pressed = _pressed == item && _pressedPart == part;
        var plateArt = pressed && Assets.Art("plate-small-pressed") != null ? "plate-small-pressed"
            : ((hot && Assets.Art("plate-small-hover") != null) ? "plate-small-hover" : "plate-small");
        var art = Assets.Art(plateArt);
        if (art != null)
            Sliced(canvas, v, art, plateArt, area);
        else
        {
            // A top-to-bottom gradient. The height test avoids dividing by zero for a one-pixel
            // plate.
            canvas.Paint(area, (_, y) => Colours.Mix(0x4A4036, 0x2C251E,
                area.Height <= 1 ? 0 : 255 * y / (area.Height - 1)));
            canvas.Fill(new Rect(area.X, area.Y, area.Width, Math.Max(1, v.Len(1))), 0x7A6B58);
            canvas.Frame(area, Math.Max(1, v.Len(1)), 0x16110C);
        }
        // The drawn light and darkening stand in only for missing hover and pressed artwork.
        if (hot && Assets.Art("plate-small-hover") == null)
            Shade(canvas, area, LampLight, 40);
        if (pressed && Assets.Art("plate-small-pressed") == null)
            Shade(canvas, area, Black, 70);
        var shown = Fit(text, label, area.Width - v.Len(6), false);
        // The label moves one step right and down while pressed.
        var inset = pressed ? Math.Max(1, v.Len(1)) : 0;
        text.Draw(canvas, shown.AsSpan(),
            area.X + ((area.Width - text.Measure(shown.AsSpan())) / 2) + inset,
            area.Y + ((area.Height - text.LineHeight) / 2) + inset, Cream);
        Hot(area, item, part);
        Leaf(area, "button " + label);
    }

    /// <summary>The big plate: red with a gold border and diamonds either side
    /// of its label (Play), or stone with a dark label (Save and quit).</summary>
    private void BigPlate(Canvas canvas, View v, Rect area, string label, bool red, Item item)
    {
        var art = Assets.Art(red ? "plate-red" : "plate-stone");
        if (art != null)
            Sliced(canvas, v, art, red ? "plate-red" : "plate-stone", area);
        else
        {
            var (top, bottom, border) = red ? (0xA2281Au, 0x5E0E08u, 0x2E0603u)
                : (0xDAD3C5u, 0x9E9687u, 0x3E372Eu);
            canvas.Paint(area, (_, y) => Colours.Mix(top, bottom,
                area.Height <= 1 ? 0 : 255 * y / (area.Height - 1)));
            canvas.Frame(area, Math.Max(1, v.Len(2)), border);
            canvas.Frame(area.Inset(Math.Max(2, v.Len(4))), Math.Max(1, v.Len(1)),
                red ? Gold : 0xF4EFE4u);
        }
        // The glow is at full strength under the pointer and at half strength with only the focus.
        if (_hover == item || _focus == item)
            Glow(canvas, v, area, _hover == item ? 1.0 : 0.5);
        // A press darkens the plate the moment the button goes down.
        var pressed = _pressed == item;
        if (pressed)
            Shade(canvas, area.Inset(Math.Max(1, v.Len(2))), Black, 60);
        var face = red ? Face(Assets.Strong, 23, v) : Face(Assets.Strong, 19, v);
        // The Play label is dimmed while the game cannot be played.
        var colour = red ? (_model.CanPlay ? Cream : 0xC9B9A0u) : Ink;
        var labelLeft = area.X + ((area.Width - face.Measure(label.AsSpan())) / 2) + (pressed ? Math.Max(1, v.Len(1)) : 0);
        var labelTop = area.Y + ((area.Height - face.LineHeight) / 2) + (pressed ? Math.Max(1, v.Len(1)) : 0);
        if (red)
        {
            face.Draw(canvas, label.AsSpan(), labelLeft, labelTop, colour,
                weight: Math.Max(1, v.Len(1.5)));
            var diamond = v.Len(5);
            Diamond(canvas, labelLeft - v.Len(22), area.Y + (area.Height / 2), diamond, Gold);
            Diamond(canvas, labelLeft + face.Measure(label.AsSpan()) + v.Len(22),
                area.Y + (area.Height / 2), diamond, Gold);
        }
        else
            StrongText(canvas, v, face, label.AsSpan(), labelLeft, labelTop, colour);
        Hot(area, item);
        Leaf(area, "button " + label);
    }

    /// <summary>The notice: its wrapped lines in a dark box at the bottom of the room, at most two lines (the last cut with "…").</summary>
    private void DrawNotice(Canvas canvas, View v, TextFace face, Rect room)
    {
        // Nothing is drawn when there are no texts, or when the room cannot hold one line with its
        // padding.
        var parts = NoticeParts().ToList();
        var pad = v.Len(6);
        if (parts.Count == 0 || room.Height < face.LineHeight + (2 * pad))
            return;
        var glyph = v.Len(16);
        var left = room.X + pad + glyph + v.Len(10);
        var lineWidth = room.Right - pad - left;
        var rows = parts.SelectMany(p => WrapAll(face, p.Text, lineWidth)
            .Select(l => (Text: l, p.Colour))).ToList();
        // One or two lines fit: with a room of 50, pad 6 and an 18-pixel line, (50 - 12) / 18 = 2.
        var maxRows = Math.Max(1, Math.Min(2, (room.Height - (2 * pad)) / face.LineHeight));
        if (rows.Count > maxRows)
        {
            // When there are more lines, the last kept one gets " …" and is cut to fit, and the
            // rest are dropped. The full text stays in the notice's tooltip.
            var (text, colour) = rows[maxRows - 1];
            rows = [.. rows.Take(maxRows - 1), (Fit(face, text + " …", lineWidth, false), colour)];
        }
        var height = (rows.Count * face.LineHeight) + (2 * pad);
        // The box is as tall as its lines and sits at the bottom of the room.
        var area = new Rect(room.X, room.Bottom - height, room.Width, height);
        Shade(canvas, area, HintFill, 215);
        canvas.Frame(area, Math.Max(1, v.Len(1)), 0x8A7454);
        Leaf(area, "notice");
        Hot(area, Item.Notice); // its tooltip is the notice's own full text
        Icon(canvas, v, "icon-problem", new Rect(area.X + pad, area.Y + pad + ((face.LineHeight - glyph) / 2),
            glyph, glyph), Cream);
        var top = area.Y + pad;
        foreach (var (text, colour) in rows)
        {
            face.Draw(canvas, text.AsSpan(), left, top, colour);
            top += face.LineHeight;
        }
    }

    /// <summary>The tooltip of the control it is about: at most eight wrapped lines in a dark box, placed by <see cref="PlaceTooltip"/>.</summary>
    private void DrawTooltip(Canvas canvas, View v)
    {
        // Reset so that a default area means no tooltip was drawn.
        TooltipArea = default;
        if (_tip == Item.None)
            return;
        var parts = TooltipParts(_tip).ToList();
        if (parts.Count == 0)
            return;
        // The control under the pointer: several controls can share an item.
        var anchor = _hotspots.FirstOrDefault(h => h.Item == _tip && h.Part == _tipPart);
        // A default tuple has Item.None, so an item with no hotspot in this frame, such as a row
        // of the hidden tab, draws nothing.
        if (anchor.Item == Item.None)
            anchor = _hotspots.FirstOrDefault(h => h.Item == _tip);
        if (anchor.Item == Item.None)
            return;
        var area = anchor.Area;
        var face = Face(Assets.Italic, 14, v);
        var pad = v.Len(7);
        // The box is the panel's width less 20, but never wider than the window less a margin on
        // each side.
        var width = Math.Min(canvas.Width - (2 * v.Len(4)), _panel.Width - v.Len(20));
        // At most eight lines are kept, and the rest are dropped.
        var lines = parts.SelectMany(p => WrapAll(face, p.Text, width - (2 * pad))
            .Select(l => (Text: l, p.Colour))).Take(8).ToList();
        var height = (lines.Count * face.LineHeight) + (2 * pad);
        var margin = v.Len(4);
        // Inside the panel the box keeps to the panel, elsewhere to the window.
        var inPanel = _panel.Contains(area.X, area.Y);
        // The horizontal bounds are the panel's edges when the anchor's top-left corner lies in
        // the panel, otherwise the window less 4 on each side.
        var nearer = inPanel ? _panel.X : v.Len(4);
        var farther = inPanel ? _panel.Right : canvas.Width - v.Len(4);
        // The box starts at the anchor's left and is pushed left to fit. The inner Max keeps the
        // clamp's range valid when the box is wider than the bounds.
        var x = Math.Clamp(area.X, nearer, Math.Max(nearer, farther - width));
        var shown = new Rect(x, PlaceTooltip(canvas, v, area, inPanel, x, width, height, margin), width, height);
        Shade(canvas, new Rect(shown.X + v.Len(3), shown.Y + v.Len(4), shown.Width, shown.Height), Black, 70);
        Shade(canvas, shown, HintFill, 238);
        canvas.Frame(shown, Math.Max(1, v.Len(1)), 0x8A7454);
        var top = shown.Y + pad;
        foreach (var (text, colour) in lines)
        {
            face.Draw(canvas, text.AsSpan(), shown.X + pad, top, colour);
            top += face.LineHeight;
        }
        TooltipArea = shown;
    }

    /// <summary>
    /// Where a tooltip box's top goes: below the anchor, above it, or (in the
    /// panel) above the Play plate; the first of these that fits the window
    /// and covers nothing, else the one that covers the fewest controls and
    /// leaves; if none fits, below the anchor kept inside the window.
    /// </summary>
    private int PlaceTooltip(Canvas canvas, View v, Rect anchor, bool inPanel, int x, int width, int height, int gap)
    {
        // Areas that overlap the anchor are left out, so the control's own row and label never
        // count as covered.
        var margin = v.Len(4);
        var others = _hotspots.Select(h => h.Area).Concat(_blocks.Select(b => b.Area))
            .Where(a => !a.Intersects(anchor))
            .ToList();
        // The candidates in order of preference: below the anchor, above it, and, inside the
        // panel, just above the Play plate.
        var placed = new List<int> { anchor.Bottom + gap, anchor.Y - gap - height };
        if (inPanel)
        {
            // When Play has no hotspot, the default area has zero height and that candidate is
            // skipped.
            var play = _hotspots.FirstOrDefault(h => h.Item == Item.Play).Area;
            if (play.Height > 0)
                placed.Add(play.Y - gap - height);
        }
        // A candidate must keep the whole box at least 4 inside the window vertically.
        var fitting = placed.Where(t => t >= margin && t + height <= canvas.Height - margin).ToList();
        if (fitting.Count == 0)
        {
            // When no candidate fits, the box goes below the anchor and is pushed up to stay
            // inside. If it is taller than the window, it starts at the margin.
            return Math.Clamp(anchor.Bottom + gap, margin, Math.Max(margin, canvas.Height - margin - height));
        }
        int Covered(int t)
        {
            var box = new Rect(x, t, width, height);
            return others.Count(o => o.Intersects(box));
        }
        // The first fitting candidate that covers nothing wins. Otherwise the one covering the
        // fewest areas wins, and MinBy keeps the earlier candidate on a tie.
        return fitting.FirstOrDefault(t => Covered(t) == 0, fitting.MinBy(Covered));
    }

    /// <summary>Design pixels to the window's.</summary>
    private readonly record struct View(double Scale, int OffsetX, int OffsetY)
    {
        /// <summary>
        /// Lengths are rounded to whole pixels, with Math.Round's default of rounding halves to
        /// even. At scale 1.5, Len(46) is 69 and Len(3) is 4, because 4.5 rounds to 4.
        /// </summary>
        public int Len(double length) => (int)Math.Round(length * Scale);
        public Rect Rect(double x, double y, double width, double height) =>
            new(OffsetX + Len(x), OffsetY + Len(y), Len(width), Len(height));
    }

    /// <summary>The columns of a settings row.</summary>
    private readonly record struct RowLayout(int Label, int Plate, int Select, int SelectEnd, int SelectNarrow, int Right);

    /// <summary>What the settings panel's rows are drawn with.</summary>
    private readonly record struct Layout(View V, Canvas Canvas, int X0, TextFace Heading, RowLayout Rows,
        TextFace Line, int RowHeight, int PlateHeight, int PlateWidth, TextFace Small, TextFace Text);
}
