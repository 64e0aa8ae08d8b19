/*
 * Holds the launcher's state and turns input into changes. Handle takes each LauncherInput and
 * tracks hover, press, focus, the tooltip and typing in the game-folder field. It passes actions
 * to Activate, which changes the LauncherModel, opens dialogs or links, or returns Play or Quit.
 * Hit-testing uses _hotspots as the last Render left them, so input acts on the frame on screen. A
 * setting fixed outside the launcher is refused with a message, and any message set here becomes
 * the notice on the next frame. The rest is the palette, the layout sizes and the drawing helpers
 * the rendering part uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalleren.Launcher.Drawing;
using Jalleren.Platform;
using Jalleren.Rendering;

namespace Jalleren.Launcher;

/// <summary>
/// The launcher, look and behaviour: a card with the release notes and links
/// on the left, the settings panel on the right, drawn at a 1280x720 design
/// size and scaled to the window.
/// </summary>
internal sealed partial class LauncherScreen
{
    /// <summary>Where "Discord" goes.</summary>
    public const string DiscordLink = "https://discord.gg/example-invite";

    /// <summary>
    /// Every layout coordinate is written in this design size, and Render scales it to the window.
    /// </summary>
    private const int DesignWidth = 1280;
    private const int DesignHeight = 720;

    // The palette. Colours are in the canvas's 0x00RRGGBB.
    private const uint Black = 0x000000;
    private const uint Ink = 0x2B1D12;          // on parchment
    private const uint InkSoft = 0x5C4631;      // on parchment: a caption, a tab not picked
    private const uint InkRed = 0x8E1B12;       // on parchment: a problem
    private const uint InkGreen = 0x356A26;     // on parchment: found
    private const uint LinkRed = 0x8C1A10;      // on parchment: a link
    private const uint Cream = 0xF1E6CF;        // on the stone
    private const uint Gold = 0xD2A94E;         // the frames, the play button's diamonds
    private const uint ParchmentLight = 0xE2D2B0;
    private const uint ParchmentDark = 0xC4AA80;
    private const uint ParchmentBurn = 0x6E5132; // the card's edges, singed
    private const uint FieldFill = 0xEFE4CB;    // a field on the parchment
    private const uint DropCapRed = 0x7E1A12;
    private const uint DropCapDark = 0x4A0E08;
    private const uint HintFill = 0x231B14;     // a hint box, near black
    private const uint PaleRed = 0xFF9E8C;      // readable on black, for "no"
    private const uint PaleBlue = 0xE8DCC4;
    private const uint Green = 0xA6DB8E;        // "found"
    private const double FocusX = 0.305;        // the fraction of the painting to hold in place
    private const double FocusY = 0.34;
    private const double FocusAtX = 620;        // where that point of the painting goes (design pixels)
    private const double FocusAtY = 318;
    private const double PaintingScale = 1.12;  // the painting's least zoom
    /// <summary>
    /// The row, status, gap, heading and plate sizes are in design pixels and go through View.Len.
    /// </summary>
    private const double RowHeight = 32;
    private const double StatusHeight = 18;
    private const double SectionGap = 15;
    private const double HeadingHeight = 28;
    private const double PlateWidth = 88;
    private const double PlateHeight = 24;
    private const uint LampLight = 0xFFF4DA;    // the light over what a key would act on ("focus")
    private const uint GlowLight = 0xFFD98A;    // the light around a hovered plate

    internal const string FreeSoundFont = "FluidR3_GM.sf2";
    private const string SoundFontFolder = "SOUNDFONT";

    /// <summary>
    /// Item.None must stay first. Its value 0 is what default hotspot tuples and unset Item values
    /// hold, and the code reads it as "nothing there".
    /// </summary>
    public enum Item
    {
        None,
        GameFolder,
        Change,
        Window,
        Fullscreen,
        Picture,
        HdPack,
        Sound,
        Roms,
        Test,
        Banner,
        Intro,
        MouseWheel,
        CardMenuKeys,
        Save,
        Play,
        Discord,
        Notes,
        AudioPack,
        PackGuide,
        SoundFont,
        Report,
        TabGeneral,
        TabAdvanced,
        Minimise,
        Close,
        Notice
    }

    /// <summary>Which part of a row a rectangle is for.</summary>
    public enum Part { Row, Previous, Next, Browse, Status }

    /// <summary>
    /// The model holds every setting changed here; the screen keeps no copy of its own.
    /// </summary>
    private readonly LauncherModel _model;
    private readonly LauncherContext _context;
    private readonly ILauncherSurface _surface;
    /// <summary>
    /// The notes are read once, at construction.
    /// </summary>
    private readonly IReadOnlyList<string> _notes;
    private readonly IReadOnlyList<(string Title, string Detail)> _noteDetails;

    /// <summary>Where each release-note detail line was drawn, and its text, when the card was last drawn.</summary>
    internal List<(Rect Area, string Text)> NoteDetailsShown { get; } = new();

    /// <summary>
    /// One TextFace per font and size, with the size kept in tenths of a pixel, so 19.96 and 20.04
    /// share the key 200.
    /// </summary>
    private readonly Dictionary<(TrueTypeFont Font, int Tenths), TextFace> _faces = new();

    /// <summary>What the pointer can act on, in the order it was drawn.</summary>
    private List<(Rect Area, Item Item, Part Part)> _hotspots = new();

    /// <summary>The labelled leaves drawn (labels, captions, notices), which a hint box keeps clear of.</summary>
    private List<(Rect Area, string What)> _blocks = new();

    /// <summary>The settings panel's area.</summary>
    private Rect _panel;
    /// <summary>
    /// The hovered item and part come from the last PointerMoved. They decide the row lighting and
    /// which tooltip waits.
    /// </summary>
    private Item _hover = Item.None;
    private Part _hoverPart = Part.Row;

    /// <summary>The plate under the pointer whose button is not let go yet.</summary>
    private Item _pressed = Item.None;
    /// <summary>
    /// Paired with _pressed: a release acts only over the same item and part.
    /// </summary>
    private Part _pressedPart = Part.Row;
    /// <summary>
    /// The keyboard focus. It also decides which tab Render shows.
    /// </summary>
    private Item _focus;
    /// <summary>
    /// True while the game-folder field takes typed text.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// While the text is fresh, the next typed text, paste or Backspace replaces the whole field
    /// instead of extending it.
    /// </summary>
    private bool _editFresh;
    private string _editText = "";
    /// <summary>
    /// When null, the notice falls back to the sound test's status or the launch reason.
    /// </summary>
    private string? _message;
    private uint _messageColour = PaleRed;
    /// <summary>
    /// Set when a sound test starts, so that the notice shows the test's status. The next action
    /// clears it.
    /// </summary>
    private bool _showSound;

    /// <summary>The rows whose status's end was cut off this Render.</summary>
    private readonly HashSet<Item> _statusCut = new();

    /// <summary>Each status row's text and colour as the last Render showed them, for the tooltip when they were cut off.</summary>
    private readonly Dictionary<Item, (string Text, uint Colour)> _statusShown = new();

    /// <summary>
    /// The item whose tooltip is drawn. None hides the tooltip.
    /// </summary>
    private Item _tip = Item.None;

    /// <summary>Which control <see cref="_tip"/> is showing about: two controls can share an item.</summary>
    private Part _tipPart = Part.Row;

    /// <summary>What the tooltip will show once time has passed with the pointer resting.</summary>
    private Item _tipPending = Item.None;
    private Part _tipPendingPart = Part.Row;

    /// <summary>How long the pointer rests on a control before its tooltip appears.</summary>
    public static readonly TimeSpan TooltipDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// True when the tooltip came from a focus move. The next pointer move then hides it, even over
    /// the same control.
    /// </summary>
    private bool _tipByKeyboard;

    /// <summary>The settings tab shown, advanced when on.</summary>
    private bool _advanced;

    /// <summary>The release notes link's place as the card last showed it.</summary>
    private Rect? _notesLink;

    /// <summary>The painting and the card, drawn once per window size.</summary>
    private Canvas? _background;

    /// <summary>
    /// The Discord link's rectangle, empty until the card is first drawn. Unlike the other links it
    /// is always set.
    /// </summary>
    private Rect _discord;

    private Rect? _guideLink;

    private Rect? _reportLink;

    /// <summary>
    /// Silhouettes of the panel artwork, by art name, shared by every instance. Reads and writes
    /// hold its lock.
    /// </summary>
    private static readonly Dictionary<string, RgbaImage> Silhouettes = new();

    public LauncherScreen(LauncherModel model, LauncherContext context, ILauncherSurface surface)
    {
        _model = model;
        _context = context;
        _surface = surface;
        _notes = ReleaseNotes.Items(context.ReleaseNotes);
        _noteDetails = ReleaseNotes.Detailed(context.ReleaseNotes);
        // The focus starts on Play when the game can already be played, otherwise on the folder
        // field.
        _focus = model.CanPlay ? Item.Play : Item.GameFolder;
    }

    public Item Focus => _focus;

    public bool TooltipPending => _tipPending != Item.None;

    public Item Tooltip => _tip;

    /// <summary>Where the tooltip box was drawn in the last Render.</summary>
    internal Rect TooltipArea { get; private set; }

    /// <summary>
    /// Clears the shown and the pending tooltip together, and forgets that the keyboard opened it.
    /// </summary>
    private void HideTooltip()
    {
        _tip = Item.None;
        _tipPending = Item.None;
        _tipByKeyboard = false;
    }

    /// <summary>
    /// Throws when the item and part have no hotspot in the last frame, for example a row of the
    /// tab not shown.
    /// </summary>
    public Rect Area(Item item, Part part = Part.Row) =>
        _hotspots.First(h => h.Item == item && h.Part == part).Area;

    internal Rect SettingsPanel => _panel;

    internal IReadOnlyList<(Rect Area, string What)> Blocks => _blocks;

    public bool Editing => _editing;

    public bool AdvancedShown => _advanced;

    /// <summary>
    /// These items live on the advanced tab, and focusing one switches the tab at the next Render.
    /// Items in neither list, such as Play or the links, leave the tab as it is.
    /// </summary>
    private static bool OnAdvanced(Item item) =>
        item is Item.Roms or Item.Banner or Item.Intro or Item.MouseWheel or Item.CardMenuKeys or Item.SoundFont;

    private static bool OnGeneral(Item item) =>
        item is Item.GameFolder or Item.Change or Item.Window or Item.Fullscreen or Item.Picture or Item.HdPack
            or Item.Sound or Item.Test or Item.AudioPack;

    /// <summary>
    /// A pending edit is applied before the tab changes, then the focus moves to the new tab's
    /// first row.
    /// </summary>
    private void ShowTab(bool advanced)
    {
        if (_editing)
            StopEditing(true);
        _advanced = advanced;
        _focus = advanced ? Item.Roms : Item.GameFolder;
    }

    /// <summary>The order the keys move the focus in, skipping what is not shown.</summary>
    private IEnumerable<Item> Order => new[]
    {
        Item.GameFolder, Item.Change, Item.Window, Item.Fullscreen, Item.Picture, Item.HdPack, Item.Sound,
        Item.Test, Item.AudioPack, Item.Roms, Item.SoundFont, Item.Banner, Item.Intro, Item.MouseWheel,
        Item.CardMenuKeys, Item.Save, Item.Play, Item.Discord, Item.PackGuide, Item.Report, Item.Notes
    }.Where(i => (i != Item.Test || _context.SoundTest != null)
        && (i != Item.Notes || _context.ReleaseNotesLink != null)
        && (i != Item.PackGuide || _context.PackGuide != null)
        && (i != Item.Report || _context.ReportProblem != null));

    /// <summary>
    /// Takes one input at a time. It returns a choice only to quit or to play; otherwise it returns
    /// null, with state changed for the next Render.
    /// </summary>
    public LauncherChoice? Handle(LauncherInput input)
    {
        switch (input)
        {
            case CloseRequested:
                return LauncherChoice.Quit;
            // The pending tooltip, None included, becomes the shown one and is no longer pending.
            case TimePassed:
                _tip = _tipPending;
                _tipPart = _tipPendingPart;
                _tipPending = Item.None;
                return null;
            // A release acts only when the press started on a plate and the pointer is still over
            // that same item and part. Any other release just ends the press.
            case PointerReleased released:
            {
                HideTooltip();
                var item = _pressed;
                var part = _pressedPart;
                _pressed = Item.None;
                // LastOrDefault picks the latest-registered hotspot under the point, which is the
                // one drawn on top.
                var under = _hotspots.LastOrDefault(h => h.Area.Contains(released.X, released.Y));
                if (item == Item.None || under.Item != item || under.Part != part)
                    return null;
                return Activate(item, 1, false);
            }
            // Moving onto another control, or moving at all while a keyboard tooltip shows, hides
            // the tooltip and queues the new control's. Moving within the same control leaves the
            // pending tooltip as it is.
            case PointerMoved moved:
            {
                var under = _hotspots.LastOrDefault(h => h.Area.Contains(moved.X, moved.Y));
                if (under.Item != _hover || under.Part != _hoverPart || _tipByKeyboard)
                {
                    HideTooltip();
                    _tipPending = under.Item;
                    _tipPendingPart = under.Part;
                }
                _hover = under.Item;
                _hoverPart = under.Part;
                return null;
            }
            case PathDropped dropped:
                Dropped(dropped.Path);
                return null;
            case PointerPressed press:
            {
                HideTooltip();
                var under = _hotspots.LastOrDefault(h => h.Area.Contains(press.X, press.Y));
                // A press on empty space or on the notice only hides the tooltip.
                if (under.Item is Item.None or Item.Notice)
                    return null;
                // The window buttons act on release, and they neither take the focus nor end
                // editing.
                if (under.Item is Item.Minimise or Item.Close)
                {
                    _pressed = under.Item;
                    _pressedPart = under.Part;
                    return null;
                }
                // Clicking anywhere but the folder field applies the typed folder first.
                if (_editing && under.Item != Item.GameFolder)
                    StopEditing(true);
                _focus = under.Item;
                // Plates wait for the release; the focus has already moved to them.
                if (IsPlate(under.Item, under.Part))
                {
                    _pressed = under.Item;
                    _pressedPart = under.Part;
                    return null;
                }
                // Arrows step the value, a Browse part opens its dialog, and a status line only
                // selects. A click on a row body steps forward, except on the pack, ROM and
                // SoundFont rows, where it only selects. Clicking the Window row, for example,
                // calls Activate(Window, 1, false) and so CycleWindow(1).
                return under.Part switch
                {
                    Part.Previous => Activate(under.Item, -1, true),
                    Part.Next => Activate(under.Item, 1, true),
                    Part.Browse => Activate(under.Item, 1, false),
                    Part.Status => Selected(),
                    _ => SelectedByClick(under.Item) ? Selected() : Activate(under.Item, 1, false)
                };
            }
            // While editing, typed text extends the field, or replaces it when the text is fresh.
            case TextTyped typed when _editing:
                _editText = (_editFresh ? "" : _editText) + typed.Text;
                _editFresh = false;
                return null;
            // Typing with the folder row focused starts editing, with the typed text as the whole
            // field.
            case TextTyped typed when _focus == Item.GameFolder && !IsFixed(Item.GameFolder, out _):
                StartEditing(_model.GameFolder ?? "");
                _editText = typed.Text;
                _editFresh = false;
                return null;
            case KeyPressed key when _editing:
                EditKey(key);
                return null;
            // A key that moves the focus shows the new focus's tooltip at once, marked as opened
            // by the keyboard.
            case KeyPressed key:
            {
                var before = _focus;
                var choice = Key(key);
                if (_focus != before)
                {
                    HideTooltip();
                    _tip = _focus;
                    _tipPart = Part.Row;
                    _tipByKeyboard = true;
                }
                return choice;
            }
            default:
                return null;
        }
    }

    /// <summary>Whether a control acts when the button is let go rather than when it goes down.</summary>
    private static bool IsPlate(Item item, Part part) =>
        part == Part.Browse
        || item is Item.Change or Item.Test or Item.Save or Item.Play or Item.Minimise or Item.Close;

    /// <summary>The rectangles of the controls as last drawn.</summary>
    internal IReadOnlyList<(int X, int Y, int Width, int Height)> ControlAreas =>
        [.. _hotspots.Select(h => (h.Area.X, h.Area.Y, h.Area.Width, h.Area.Height))];

    /// <summary>
    /// On these rows a body click only selects. Their values step through the arrows, and their
    /// dialogs open through Browse… or Enter.
    /// </summary>
    private static bool SelectedByClick(Item item) =>
        item is Item.HdPack or Item.Roms or Item.AudioPack or Item.SoundFont;

    /// <summary>
    /// Selecting clears the notice's message and the sound status.
    /// </summary>
    private LauncherChoice? Selected()
    {
        _message = null;
        _showSound = false;
        return null;
    }

    private LauncherChoice? Key(KeyPressed key)
    {
        switch (key.Key)
        {
            case LauncherKey.Up:
                MoveFocus(-1);
                return null;
            case LauncherKey.Down:
                MoveFocus(1);
                return null;
            // Ctrl+Tab switches tabs, while Tab and Shift+Tab move the focus.
            case LauncherKey.Tab:
                if (key.Control)
                {
                    ShowTab(!_advanced);
                    return null;
                }
                MoveFocus(key.Shift ? -1 : 1);
                return null;
            case LauncherKey.Left:
            case LauncherKey.Right:
            {
                var step = key.Key == LauncherKey.Left ? -1 : 1;
                // On value rows, Left and Right step the value with cycling on. Elsewhere they
                // move the focus, as Up and Down do.
                if (_focus is Item.GameFolder or Item.Window or Item.Fullscreen or Item.Picture or Item.HdPack
                    or Item.Sound or Item.Banner or Item.Intro or Item.MouseWheel or Item.CardMenuKeys
                    or Item.AudioPack or Item.SoundFont)
                    return Activate(_focus, step, true);
                MoveFocus(step);
                return null;
            }
            case LauncherKey.Enter:
                return Activate(_focus, 1, false);
            case LauncherKey.Escape:
                return LauncherChoice.Quit;
            // Paste on the folder row or its plate starts editing with the cleaned clipboard. The
            // text is not marked fresh, so further typing extends it.
            case LauncherKey.Paste when _focus is Item.GameFolder or Item.Change:
                if (IsFixed(Item.GameFolder, out var by))
                {
                    _message = "The game folder is set by " + by + ": change it there.";
                    return null;
                }
                _focus = Item.GameFolder;
                StartEditing(CleanPath(_surface.Clipboard()));
                _editFresh = false;
                return null;
        }
        return null;
    }

    private LauncherChoice? Activate(Item item, int step, bool cycle)
    {
        // Every action starts by clearing the message and the sound status, so the notice shows
        // only this action's outcome.
        _message = null;
        _messageColour = PaleRed;
        _showSound = false;
        switch (item)
        {
            case Item.TabGeneral:
            case Item.TabAdvanced:
                ShowTab(item == Item.TabAdvanced);
                return null;
            case Item.Close:
                return LauncherChoice.Quit;
            case Item.Minimise:
                _surface.Minimise();
                return null;
        }
        // Fixed settings are refused before anything changes. The tabs and window buttons are
        // handled above because they have no settings key.
        if (IsFixed(item, out var by))
        {
            _message = "Set by " + by + ": change it there.";
            _messageColour = PaleBlue;
            return null;
        }
        switch (item)
        {
            // Arrows step through the folders found, while Enter or a click starts editing the
            // current folder.
            case Item.GameFolder:
                if (cycle)
                    _model.CycleFoundFolder(step);
                else
                    StartEditing(_model.GameFolder ?? "");
                break;
            // Pick returns true with a null folder on cancel, which changes nothing. It returns
            // false when there is no dialog or the dialog failed, and typing in the field is
            // offered instead, keeping any message Pick left.
            case Item.Change:
                if (Pick("Choose your Jalleren folder (the one with DARKLAND.EXE, or the GOG or Steam install folder)",
                        _model.GameFolder, out var folder))
                {
                    if (folder != null)
                    {
                        SetGameFolder(folder);
                        if (!_model.CanPlay)
                            _message = folder + " holds no Jalleren (DARKLAND.EXE).";
                    }
                }
                else
                {
                    _focus = Item.GameFolder;
                    StartEditing(_model.GameFolder ?? "");
                    _message ??= "Type or paste (Ctrl+V) the folder, or drop it on this window.";
                    _messageColour = PaleBlue;
                }
                break;
            case Item.Window:
                _model.CycleWindow(step);
                break;
            case Item.Fullscreen:
                _model.Fullscreen = !_model.Fullscreen;
                break;
            case Item.Picture:
                _model.StepFilter(step);
                break;
            case Item.HdPack:
            case Item.AudioPack:
                ChoosePack(item == Item.HdPack ? PackKind.Pictures : PackKind.Sounds, step, cycle);
                break;
            case Item.SoundFont:
                if (cycle)
                {
                    if (IsFixed(Item.SoundFont, out var fontBy))
                        _message = "The SoundFont is set by " + fontBy + ".";
                    else
                    {
                        _model.SoundFont = null;
                        SoundFontMessage();
                    }
                }
                else
                    PickSoundFont();
                break;
            case Item.Report:
                if (_context.ReportProblem is { } report)
                    _message = report();
                break;
            case Item.PackGuide:
                if (_context.PackGuide is { } guide)
                    _context.OpenLink(guide);
                break;
            case Item.Sound:
                _model.CycleSoundCard(step);
                break;
            // As for the game folder: without a working dialog, the drop hint is appended to any
            // message Pick left.
            case Item.Roms:
                if (Pick("Choose the folder with your MT-32 or CM-32L ROM files", _model.Mt32Roms, out var roms))
                {
                    if (roms != null)
                        SetRoms(roms);
                }
                else
                    _message = (_message == null ? "" : _message + " ")
                        + "Drop the folder with your MT-32 or CM-32L ROM files on this window.";
                break;
            // The test needs a checked game folder. Pressing it again while the test plays stops
            // it.
            case Item.Test:
                if (_model.GameFolderChecked == null)
                    _message = "Choose the game folder first: the sound drivers are in it.";
                else if (_context.SoundTest is { Playing: true } test)
                    test.Stop();
                else
                {
                    _context.SoundTest?.Play(new SoundTestRequest(_model.SoundCard, _model.GameFolderChecked,
                        _model.Mt32Roms));
                    _showSound = true;
                }
                break;
            case Item.Banner:
                _model.Banner = !_model.Banner;
                break;
            case Item.Intro:
                _model.Intro = !_model.Intro;
                break;
            case Item.MouseWheel:
                _model.MouseWheel = !_model.MouseWheel;
                break;
            case Item.CardMenuKeys:
                _model.CardMenuKeys = !_model.CardMenuKeys;
                break;
            case Item.Save:
                return LauncherChoice.Quit;
            // Play is returned only when the model allows it. Otherwise the focus goes to the
            // folder row with a hint.
            case Item.Play:
                if (_model.CanPlay)
                    return LauncherChoice.Play;
                _focus = Item.GameFolder;
                _message = "Choose your Jalleren folder first.";
                break;
            case Item.Discord:
                _context.OpenLink(DiscordLink);
                break;
            case Item.Notes:
                if (_context.ReleaseNotesLink is { } notes)
                    _context.OpenLink(notes);
                break;
        }
        return null;
    }

    /// <summary>Where a folder or file dialog opens: the current path if it exists, else the program's folder.</summary>
    internal static string DialogStart(string? current, string programFolder)
    {
        // A path that is empty after cleaning, or names nothing on disk, opens at programFolder.
        // An existing file or folder opens at its full path.
        var path = CleanPath(current);
        if (path.Length <= 0 || (!Directory.Exists(path) && !File.Exists(path)))
            return programFolder;
        return Path.GetFullPath(path);
    }

    /// <summary>False when there is no folder dialog (or it failed); true with the folder chosen, or null if cancelled.</summary>
    private bool Pick(string title, string? current, out string? folder)
    {
        // folder stays null on every return except the one with a picked path.
        folder = null;
        var pick = _surface.PickFolder;
        // Without a dialog on this surface the result is false, so callers fall back to typing or
        // dropping.
        if (pick == null)
            return false;
        try
        {
            // A NotSupportedException becomes a red message and a false result.
            var picked = pick(title, DialogStart(current, AppContext.BaseDirectory));
            folder = picked != null ? CleanPath(picked) : null;
            return true;
        }
        catch (NotSupportedException e)
        {
            _message = e.Message;
            _messageColour = PaleRed;
            return false;
        }
    }

    /// <summary>A typed, pasted or dropped path made usable: its first line, no quotes, a file:// URI as a path, ~ as the home folder.</summary>
    internal static string CleanPath(string? text)
    {
        // Only the first non-blank line is kept, trimmed: "\n  /a/b \n/c" gives "/a/b".
        var path = (text ?? "").Split(['\n', '\r']).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        // Surrounding double or single quotes are removed, then spaces are trimmed again.
        path = path.Trim('"', '\'').Trim();
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsFile)
            path = uri.LocalPath;
        // For example, "~/Games/Jalleren" becomes the home folder joined with "Games/Jalleren".
        // "~user" is left alone, and nothing changes when the home folder is unknown.
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (home.Length > 0)
                path = path.Length == 1 ? home : Path.Combine(home, path.Substring(2));
        }
        return path;
    }

    /// <summary>
    /// A dropped path is tried, in order, as a game folder, a ROM folder, a .sf2 file and a pack
    /// folder, and the first match wins. A game folder that also holds ROMs therefore sets only the
    /// game folder.
    /// </summary>
    private void Dropped(string path)
    {
        path = CleanPath(path);
        // An open edit is closed without applying its text.
        if (_editing)
            StopEditing(false);
        if (_context.CheckGameFolder(path) != null)
        {
            SetGameFolder(path);
            return;
        }
        if (_context.DescribeRoms(path).Found)
        {
            SetRoms(path);
            return;
        }
        if (File.Exists(path) && path.EndsWith(".sf2", StringComparison.OrdinalIgnoreCase))
        {
            SetSoundFont(path);
            return;
        }
        if (Directory.Exists(path) && (_model.Holds(path, PackKind.Pictures) || _model.Holds(path, PackKind.Sounds)))
        {
            // A folder holding both kinds sets both packs. Pictures goes last, so the focus ends
            // on the HD pack row.
            foreach (var kind in new[] { PackKind.Sounds, PackKind.Pictures }.Where(k => _model.Holds(path, k)))
                SetPack(kind, path);
            return;
        }
        _message = path + " holds neither Jalleren (DARKLAND.EXE), Roland ROMs nor a pack (PNG pictures, OGG, WAV or MIDI sounds), and is not a SoundFont (.sf2).";
    }

    /// <summary>
    /// Every kind except Pictures maps to the audio row.
    /// </summary>
    private static Item PackItem(PackKind kind) => kind != PackKind.Pictures ? Item.AudioPack : Item.HdPack;

    private void ChoosePack(PackKind kind, int step, bool cycle)
    {
        var what = kind == PackKind.Pictures
            ? "a picture (HD) pack: PNG files named after the game's pictures"
            : "a sound pack: OGG or WAV files named after the game's music and effects";
        // A dialog cannot be opened here, so only a hint is set. Cycling needs no dialog.
        if (!cycle && _surface.PickFolder == null)
        {
            _message = "No folder dialog here: drop the pack's folder on this window, or ←/→ for the packs found.";
            _messageColour = PaleBlue;
            return;
        }
        // The dialog path: a cancel changes nothing, and a folder without the kind's files is
        // refused with a message.
        if (!cycle && Pick("Choose the folder of " + what, _model.PackOf(kind), out var folder))
        {
            if (folder != null)
            {
                if (_model.Holds(folder, kind))
                {
                    SetPack(kind, folder);
                    return;
                }
                _message = folder + " holds no " + (kind == PackKind.Pictures ? "PNG pictures" : "OGG or WAV sounds") + ".";
            }
            return;
        }
        // Reached when cycling, and also when the dialog failed and Pick returned false.
        _model.CyclePack(kind, step);
        PackMessage(kind);
    }

    /// <summary>
    /// Refused when the pack's setting is fixed. Otherwise the pack is stored and the focus moves
    /// to its row.
    /// </summary>
    private void SetPack(PackKind kind, string folder)
    {
        if (IsFixed(PackItem(kind), out var by))
        {
            _message = $"The {(kind == PackKind.Pictures ? "HD" : "audio")} pack is set by {by}.";
            return;
        }
        _model.SetPack(kind, folder);
        _focus = PackItem(kind);
        PackMessage(kind);
    }

    private void PackMessage(PackKind kind)
    {
        _message = null;
    }

    /// <summary>
    /// Audio gives "1 sound." or, with an audio.json in the folder, "3 sounds, audio.json read.";
    /// pictures give "12 pictures.".
    /// </summary>
    private string PackSummary(PackKind kind, PackStatus status)
    {
        if (kind != PackKind.Pictures)
        {
            var folder = _model.PackOf(kind);
            return $"{status.Sounds} sound{(status.Sounds == 1 ? "" : "s")}"
                + (folder != null && File.Exists(Path.Combine(folder, "audio.json")) ? ", audio.json read" : "")
                + ".";
        }
        return $"{status.Pictures} picture{(status.Pictures == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// After a new folder, the focus goes to Play when the game is playable and otherwise stays on
    /// the folder row.
    /// </summary>
    private void SetGameFolder(string folder)
    {
        if (IsFixed(Item.GameFolder, out var by))
        {
            _message = "The game folder is set by " + by + ".";
            return;
        }
        _model.SetGameFolder(folder, null);
        _focus = _model.CanPlay ? Item.Play : Item.GameFolder;
    }

    /// <summary>
    /// Without a file dialog only a hint is shown. A cancelled dialog changes nothing.
    /// </summary>
    private void PickSoundFont()
    {
        var pick = _surface.PickFile;
        if (pick == null)
        {
            _message = "Drop a SoundFont (.sf2 file) on this window, or put it in the SOUNDFONT folder next to the program.";
            return;
        }
        try
        {
            var file = pick("Choose a General MIDI SoundFont (.sf2 file)",
                DialogStart(_model.SoundFont, AppContext.BaseDirectory));
            if (file != null)
                SetSoundFont(CleanPath(file));
        }
        catch (NotSupportedException e)
        {
            _message = e.Message;
            _messageColour = PaleRed;
        }
    }

    /// <summary>
    /// A fixed setting is checked first. The file must then end in .sf2, in any case, and exist.
    /// </summary>
    private void SetSoundFont(string file)
    {
        if (IsFixed(Item.SoundFont, out var by))
        {
            _message = "The SoundFont is set by " + by + ".";
            return;
        }
        if (!file.EndsWith(".sf2", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
        {
            _message = file + " is not a SoundFont (.sf2 file).";
            return;
        }
        _model.SoundFont = file;
        _focus = Item.SoundFont;
        SoundFontMessage();
    }

    private void SoundFontMessage()
    {
        _message = null;
    }

    /// <summary>
    /// Shows the chosen file's name, with " (!)" when the file is missing. Without a chosen file it
    /// shows the found one with " (default)", or "none found".
    /// </summary>
    private string SoundFontShown()
    {
        var chosen = _model.SoundFont;
        if (chosen != null)
            return Path.GetFileName(chosen) + (File.Exists(chosen) ? "" : " (!)");
        var found = _model.SoundFontFound;
        if (found == null)
            return "none found";
        return Path.GetFileName(found) + " (default)";
    }

    /// <summary>
    /// The folder is stored only when the ROM check finds ROMs in it.
    /// </summary>
    private void SetRoms(string folder)
    {
        if (IsFixed(Item.Roms, out var by))
        {
            _message = "The ROM folder is set by " + by + ".";
            return;
        }
        if (!_context.DescribeRoms(folder).Found)
        {
            _message = "No MT-32 or CM-32L ROM files in " + folder + ".";
            return;
        }
        _model.Mt32Roms = folder;
        _focus = Item.Roms;
    }

    /// <summary>
    /// Editing never starts on a fixed folder. The text starts fresh, so the first keystroke
    /// replaces it, and the surface is told to deliver text input.
    /// </summary>
    private void StartEditing(string text)
    {
        if (IsFixed(Item.GameFolder, out _))
            return;
        _editing = true;
        _editText = text;
        _editFresh = true;
        _surface.TextInput(true);
    }

    /// <summary>
    /// Text input is turned off either way. Applying cleans the text and sets it only when it is
    /// non-empty and differs from the current folder.
    /// </summary>
    private void StopEditing(bool apply)
    {
        _editing = false;
        _surface.TextInput(false);
        if (apply)
        {
            var folder = CleanPath(_editText);
            if (folder.Length > 0 && folder != _model.GameFolder)
            {
                SetGameFolder(folder);
                if (!_model.CanPlay)
                    _message = folder + " holds no Jalleren (DARKLAND.EXE).";
            }
        }
    }

    /// <summary>
    /// Enter and Tab apply the text, and Escape discards it. Backspace on fresh text clears it all,
    /// otherwise it removes one character. Any key ends freshness.
    /// </summary>
    private void EditKey(KeyPressed key)
    {
        switch (key.Key)
        {
            case LauncherKey.Enter:
            case LauncherKey.Tab:
                StopEditing(true);
                break;
            case LauncherKey.Escape:
                StopEditing(false);
                break;
            case LauncherKey.Backspace:
                if (_editText.Length > 0)
                    _editText = _editFresh ? "" : _editText[..^1];
                break;
            case LauncherKey.Paste:
                _editText = (_editFresh ? "" : _editText) + CleanPath(_surface.Clipboard());
                break;
        }
        _editFresh = false;
    }

    /// <summary>
    /// The focus steps through the visible Order and wraps around, so Up from the first item lands
    /// on the last. When the focus is not in the list (a tab, for instance), the index is -1, so
    /// Down gives the first item.
    /// </summary>
    private void MoveFocus(int step)
    {
        var order = Order.ToList();
        var index = order.IndexOf(_focus);
        _focus = order[(index + step + order.Count) % order.Count];
    }

    /// <summary>Whether a setting is fixed by something outside the launcher, and by what.</summary>
    private bool IsFixed(Item item, out string by)
    {
        by = "";
        // Each setting maps to its settings key, and Change shares the folder's key. Items without
        // a key are never fixed.
        var key = item switch
        {
            Item.GameFolder or Item.Change => "gameFolder",
            Item.Window => "display.resolution",
            Item.Fullscreen => "display.fullscreen",
            Item.Picture => "display.filter",
            Item.HdPack => "display.hdPack",
            Item.AudioPack => "sound.audioPack",
            Item.SoundFont => "sound.soundFont",
            Item.Sound => "sound.card",
            Item.Roms => "sound.mt32Roms",
            Item.Banner => "startup.banner",
            Item.Intro => "startup.intro",
            Item.MouseWheel => "input.mouseWheel",
            Item.CardMenuKeys => "input.cardMenuKeys",
            _ => null
        };
        return key != null && _model.IsFixed(key, out by);
    }

    /// <summary>A heading: an icon and its name.</summary>
    private int Section(ref Layout l, string name, string icon, int top)
    {
        // Adds the section gap above, centres the icon and the name in a 28-pixel heading, and
        // registers the name as a block. Returns the heading's bottom.
        top += l.V.Len(SectionGap);
        var box = l.V.Len(HeadingHeight);
        var iconSize = l.V.Len(22);
        Icon(l.Canvas, l.V, icon,
            new Rect(l.X0, top + ((box - iconSize) / 2), iconSize, iconSize), InkSoft);
        var textTop = top + ((box - l.Heading.LineHeight) / 2);
        StrongText(l.Canvas, l.V, l.Heading, name.AsSpan(), l.X0 + l.V.Len(30), textTop, Ink);
        Leaf(new Rect(l.X0, textTop, l.V.Len(30) + l.Heading.Measure(name.AsSpan())
                + (Assets.HasStrong ? 0 : l.V.Len(1)), l.Heading.LineHeight - l.V.Len(3)),
            "heading " + name);
        return top + box;
    }

    /// <summary>A status line (an icon and the text); returns its bottom edge.</summary>
    private int StatusLine(ref Layout l, int top, Item item, (string Text, uint Colour) status)
    {
        var rowHeight = l.V.Len(StatusHeight);
        var icon = l.V.Len(12);
        var iconArea = new Rect(l.Rows.Label, top + ((rowHeight - icon) / 2), icon, icon);
        // The icon follows the colour: the problem icon for red, the found icon for green, none
        // otherwise.
        if (status.Colour == PaleRed)
            Icon(l.Canvas, l.V, "icon-problem", iconArea, InkRed);
        else if (status.Colour == Green)
            Icon(l.Canvas, l.V, "icon-found", iconArea, InkGreen);
        var textLeft = l.Rows.Label + icon + l.V.Len(6);
        // The text is cut to end at the row's right column.
        var shown = Fit(l.Line, status.Text, l.Rows.Right - textLeft, false);
        var textTop = top + ((rowHeight - l.Line.LineHeight) / 2);
        l.Line.Draw(l.Canvas, shown.AsSpan(), textLeft, textTop, OnParchment(status.Colour));
        // The text's area, from the label column to the end of the drawn text, becomes both a
        // block and the row's Status hotspot.
        var textArea = new Rect(l.Rows.Label, Math.Max(top, textTop),
            textLeft + l.Line.Measure(shown.AsSpan()) - l.Rows.Label, Math.Min(rowHeight, l.Line.LineHeight));
        Leaf(textArea, "status " + status.Text);
        Hot(textArea, item, Part.Status);
        // The status is remembered for the tooltip. It is marked as cut when Fit shortened it, so
        // the tooltip can show the whole text.
        _statusShown[item] = status;
        if (shown != status.Text)
            _statusCut.Add(item);
        return top + rowHeight;
    }

    /// <summary>A setting row: its label, then "‹ value ›", with a plate at the end of the row if one is given. Narrow rows give the value the width from the narrow column to the row's end. Where the value is fixed outside the launcher, there are no arrows and the value is dimmed.</summary>
    private int Toggle(ref Layout l, int top, string label, string value, Item item, string? plate = null,
        Item? plateItem = null, bool narrow = false, RowLayout? at = null)
    {
        // The row uses the columns given in at, or else the narrow ones (value from SelectNarrow
        // to the row's end), or else the panel's.
        var place = at ?? (narrow ? l.Rows with { Select = l.Rows.SelectNarrow, SelectEnd = l.Rows.Right } : l.Rows);
        if (plate != null)
        {
            var p = plateItem ?? item;
            // The plate always sits in the panel's plate column, whatever columns the row uses. A
            // plate for another item, such as Test, is that item's Row part.
            Plate(l.Canvas, l.V, new Rect(l.Rows.Plate, top + ((l.RowHeight - l.PlateHeight) / 2), l.PlateWidth, l.PlateHeight),
                plate, l.Small, p, p == item ? Part.Browse : Part.Row);
        }
        // The lit row runs from 8 before the label to the row's end, or to 6 past the value when a
        // plate follows.
        var row = new Rect(place.Label - l.V.Len(8), top, (plate == null ? place.Right
            : place.SelectEnd + l.V.Len(6)) - place.Label + l.V.Len(8), l.RowHeight);
        RowLight(l.Canvas, row, item);
        Hot(row, item, Part.Row);
        var textTop = top + ((l.RowHeight - l.Text.LineHeight) / 2);
        var shown = Fit(l.Text, label, place.Select - place.Label - l.V.Len(10), false);
        l.Text.Draw(l.Canvas, shown.AsSpan(), place.Label, textTop, Ink);
        Leaf(new Rect(place.Label, textTop, l.Text.Measure(shown.AsSpan()), l.Text.LineHeight),
            "label " + label);
        var fixedBy = IsFixed(item, out _);
        var previous = fixedBy ? "" : "‹";
        var next = fixedBy ? "" : "›";
        var gap = l.V.Len(8);
        // The value's room lies between the columns, less both arrows and a gap of 8 on each side.
        // The value is centred in that room.
        var available = place.SelectEnd - place.Select
            - l.Text.Measure(previous.AsSpan()) - l.Text.Measure(next.AsSpan()) - (2 * gap);
        var fitted = Fit(l.Text, value, Math.Max(0, available), false);
        var valueLeft = place.Select + l.Text.Measure(previous.AsSpan()) + gap;
        l.Text.Draw(l.Canvas, previous.AsSpan(), place.Select, textTop, InkSoft);
        l.Text.Draw(l.Canvas, fitted.AsSpan(), valueLeft + ((available - l.Text.Measure(fitted.AsSpan())) / 2),
            textTop, fixedBy ? InkSoft : Ink);
        l.Text.Draw(l.Canvas, next.AsSpan(), place.SelectEnd - l.Text.Measure(next.AsSpan()), textTop, InkSoft);
        Leaf(new Rect(place.Select, textTop, place.SelectEnd - place.Select, l.Text.LineHeight),
            "value " + label);
        // The arrow hotspots are added after the row's, so LastOrDefault picks them over the row
        // body. A fixed row has only the body.
        if (!fixedBy)
        {
            Hot(new Rect(place.Select - l.V.Len(6), row.Y, valueLeft - place.Select + l.V.Len(6), row.Height), item, Part.Previous);
            Hot(new Rect(place.SelectEnd - l.Text.Measure(next.AsSpan()) - gap, row.Y,
                l.Text.Measure(next.AsSpan()) + gap + l.V.Len(6), row.Height),
                item, Part.Next);
        }
        return top + l.RowHeight;
    }

    /// <summary>A setting whose value is a text field, the Change… plate at the end of the row.</summary>
    private int Entry(ref Layout l, int top, string? label, string shown, Item item, Item plateItem,
        Part platePart)
    {
        // Without a label, the field starts at the label column and uses the larger text face.
        var left = label == null ? l.Rows.Label : l.Rows.Select;
        RowLight(l.Canvas, new Rect(l.Rows.Label - l.V.Len(8), top,
            l.Rows.SelectEnd - l.Rows.Label + l.V.Len(14), l.RowHeight), item);
        if (label != null)
        {
            var textTop = top + ((l.RowHeight - l.Text.LineHeight) / 2);
            var text = Fit(l.Text, label, l.Rows.Select - l.Rows.Label - l.V.Len(10), false);
            l.Text.Draw(l.Canvas, text.AsSpan(), l.Rows.Label, textTop, Ink);
            Leaf(new Rect(l.Rows.Label, textTop, l.Text.Measure(text.AsSpan()), l.Text.LineHeight),
                "label " + label);
        }
        // The field is 27 design pixels tall, or 4 less than the row when that is smaller.
        var fieldHeight = Math.Min(l.RowHeight - l.V.Len(4), l.V.Len(27));
        var field = new Rect(left, top + ((l.RowHeight - fieldHeight) / 2), l.Rows.SelectEnd - left,
            fieldHeight);
        Field(l.Canvas, l.V, field, shown, _focus == item, IsFixed(item, out _),
            label == null ? l.Text : l.Small);
        Hot(field, item, Part.Row);
        Leaf(field, "field " + (label ?? "game folder"));
        Plate(l.Canvas, l.V, new Rect(l.Rows.Plate, top + ((l.RowHeight - l.PlateHeight) / 2), l.PlateWidth, l.PlateHeight),
            "Change…", l.Small, plateItem, platePart);
        return top + l.RowHeight;
    }

    /// <summary>
    /// The notice's texts: the sound test's status while it was just started,
    /// else the last message, else why the launcher was shown.
    /// </summary>
    private IEnumerable<(string Text, uint Colour)> NoticeParts()
    {
        // Right after a sound test starts, the notice shows the test's status if it has one, green
        // while playing. Otherwise it shows the message, or else the launch reason.
        if (_showSound)
        {
            if (_context.SoundTest is { Status: { } status } test)
            {
                yield return (status, test.Playing ? Green : PaleRed);
                yield break;
            }
        }
        if (_message != null)
            yield return (_message, _messageColour);
        else
        {
            var said = _context.Reason switch
            {
                LauncherReason.GameStartFailed => _context.Problem ?? "The game could not start.",
                LauncherReason.GameNotFound => !_model.CanPlay ? "Jalleren was not found: choose its folder to play." : null,
                LauncherReason.FirstRun => "Welcome! Check the settings, then press Play.",
                _ => null
            };
            // The reason's text is green only for the enum's default reason and red for the
            // others.
            if (said != null)
                yield return (said, _context.Reason == default ? Green : PaleRed);
        }
    }

    /// <summary>The texts a control's tooltip shows: for the notice, its own full text; else the folder, a pack's problem or a cut-off status, then the help.</summary>
    internal IEnumerable<(string Text, uint Colour)> TooltipParts(Item item)
    {
        // The notice's tooltip repeats its texts in full, since the notice box may have cut them.
        if (item == Item.Notice)
        {
            foreach (var part in NoticeParts())
                yield return part;
            yield break;
        }
        // The Change plate shares the folder row's texts.
        var row = item == Item.Change ? Item.GameFolder : item;
        // The folder's full path leads the tooltip, except while it is being typed.
        if (!_editing)
        {
            var folder = row switch
            {
                Item.GameFolder => _model.GameFolder,
                Item.Roms => _model.Roms.Folder,
                _ => null
            };
            if (!string.IsNullOrEmpty(folder))
                yield return (folder, Cream);
        }
        var problem = row is Item.HdPack or Item.AudioPack
            ? PackProblem(row == Item.HdPack ? PackKind.Pictures : PackKind.Sounds)
            : null;
        // A pack problem comes first. Otherwise the status is repeated when it is red or was cut,
        // with pale blue turned to cream for the dark box.
        if (problem != null)
            yield return ("Problem: " + problem, PaleRed);
        else if (_statusShown.TryGetValue(row, out var summary)
            && (summary.Colour == PaleRed || _statusCut.Contains(row)))
            yield return (summary.Text, summary.Colour == PaleBlue ? Cream : summary.Colour);
        // The help text, when there is one, always ends the tooltip.
        var detail = Help(item);
        if (!string.IsNullOrEmpty(detail))
            yield return (detail, PaleBlue);
    }

    /// <summary>Lights a row: more under the pointer, less with the focus.</summary>
    private void RowLight(Canvas canvas, Rect row, Item item)
    {
        // Strength 110 under the pointer, 60 with only the focus.
        var strength = _hover == item ? 110 : _focus == item ? 60 : 0;
        if (strength > 0)
            Shade(canvas, row, LampLight, strength);
    }

    /// <summary>A soft halo around a plate, and a light over its face.</summary>
    private static void Glow(Canvas canvas, View v, Rect area, double strength)
    {
        // Every pixel within glow of the plate's outside gets light that falls off with the square
        // of its distance. Pixels inside the plate or off the canvas are skipped.
        var glow = Math.Max(4, v.Len(13));
        for (var y = area.Y - glow; y < area.Bottom + glow; y++)
            for (var x = area.X - glow; x < area.Right + glow; x++)
            {
                if (x < 0 || y < 0 || x >= canvas.Width || y >= canvas.Height)
                    continue;
                // gapX and gapY are how far the pixel lies outside the plate, horizontally and
                // vertically; both are zero inside.
                var gapX = Math.Max(Math.Max(area.X - x, x - (area.Right - 1)), 0);
                var gapY = Math.Max(Math.Max(area.Y - y, y - (area.Bottom - 1)), 0);
                if (gapX == 0 && gapY == 0)
                    continue;
                var distance = Math.Sqrt((gapX * gapX) + (gapY * gapY)) / glow;
                if (distance >= 1)
                    continue;
                var fall = 1 - distance;
                // A quarter of the way out at full strength: 235 × 0.75² ≈ 132.
                canvas.Blend(x, y, GlowLight, (int)(235 * strength * fall * fall));
            }
        // The plate's face gets a light wash, inset so that its border stays unlit.
        Shade(canvas, area.Inset(Math.Max(2, v.Len(4))), LampLight, (int)(75 * strength));
    }

    /// <summary>
    /// A status colour made readable on the parchment: green and red go to
    /// their darker inks, everything else to the soft ink.
    /// </summary>
    private static uint OnParchment(uint colour) => colour == Green ? InkGreen
        : colour == PaleRed ? InkRed : InkSoft;

    /// <summary>
    /// A panel's parchment: its artwork if there is one, else drawn noise
    /// with uneven, singed edges.
    /// </summary>
    private static void Parchment(Canvas canvas, Rect area, View v, string art, int seed)
    {
        var image = Assets.Art(art);
        if (image != null)
        {
            Sliced(canvas, v, image, art, area);
            return;
        }
        // Noise coordinates are in design pixels, so the grain looks the same at every scale. The
        // floor on the scale keeps the division away from zero.
        var pixel = Math.Max(0.01, v.Scale);
        for (var y = Math.Max(0, area.Y); y < Math.Min(canvas.Height, area.Bottom); y++)
            for (var x = Math.Max(0, area.X); x < Math.Min(canvas.Width, area.Right); x++)
            {
                var mx = (x - area.X) / pixel;
                var my = (y - area.Y) / pixel;
                var width = area.Width / pixel;
                var height = area.Height / pixel;
                var edge = Math.Min(Math.Min(mx, width - mx), Math.Min(my, height - my));
                // Near the left or right edge the edge noise runs along y, elsewhere along x. Each
                // edge gets its own noise row (17, 34, 51 or 68), so the four edges differ.
                var stretched = mx < 8 || (width - mx) < 8 ? my : mx;
                var unevenness = 1.5 + (3.5 * Noise(stretched / 9, (mx < 8 ? 1 : (width - mx) < 8 ? 2 : my < 8 ? 3 : 4) * 17, seed));
                // Pixels closer to the edge than a noise-chosen 1.5 to 5 design pixels are left
                // unpainted, which gives a ragged outline.
                if (edge < unevenness)
                    continue;
                // Three noise layers, at 45, 11 and 3 design pixels and weighted 0.55, 0.30 and
                // 0.15, mix the light and dark parchment colours.
                var daylight = (0.55 * Noise(mx / 45, my / 45, seed))
                    + (0.30 * Noise(mx / 11, my / 11, seed + 1))
                    + (0.15 * Noise(mx / 3, my / 3, seed + 2));
                var tone = Colours.Mix(ParchmentLight, ParchmentDark,
                    (int)(255 * Math.Clamp((daylight * 1.1) - 0.15, 0, 1)));
                // The singe fades over 26 design pixels inward from the ragged edge, squared, and
                // reaches at most 170 of 255 toward the burn colour.
                var burn = Math.Clamp(1 - ((edge - unevenness) / 26), 0, 1);
                tone = Colours.Mix(tone, ParchmentBurn, (int)(170 * burn * burn));
                canvas.Blend(x, y, tone, 0xff);
            }
    }

    /// <summary>
    /// A panel's cast shadow: the artwork's own silhouette, blurred and
    /// moved down and to the right; or a soft shadow of the rectangle when
    /// there is no artwork.
    /// </summary>
    private static void PanelShadow(Canvas canvas, Rect area, View v, string art)
    {
        var image = Assets.Art(art);
        if (image == null)
        {
            CardShadow(canvas, area, v);
            return;
        }
        RgbaImage silhouette;
        // The cache is static, so its lock guards it. Each artwork's silhouette is built once per
        // name: white, with the art's own alpha.
        lock (Silhouettes)
        {
            if (!Silhouettes.TryGetValue(art, out silhouette!))
            {
                var rgba = new uint[image.Width * image.Height];
                for (var y = 0; y < image.Height; y++)
                    for (var x = 0; x < image.Width; x++)
                        rgba[(y * image.Width) + x] = (image.At(x, y) & 0xff00_0000) | 0x00ffffff;
                Silhouettes[art] = silhouette = new RgbaImage(image.Width, image.Height, rgba);
            }
        }
        // The blur canvas gets a margin of three radii so that the blur can spread past the
        // panel's edges.
        var radius = Math.Max(1, v.Len(9));
        var margin = 3 * radius;
        var blurred = new Canvas(area.Width + (2 * margin), area.Height + (2 * margin));
        blurred.Clear(0);
        Sliced(blurred, v, silhouette, art, new Rect(margin, margin, area.Width, area.Height));
        var w = blurred.Width;
        var h = blurred.Height;
        var alpha = new int[w * h];
        // The low byte of each drawn pixel serves as the shadow's strength.
        for (var i = 0; i < alpha.Length; i++)
            alpha[i] = (int)blurred.Pixels[i] & 0xff;
        var rough = new int[w * h];
        // Two passes of horizontal-then-vertical box blur, swapping between the two arrays, give a
        // softer edge than one pass. The result ends up back in alpha.
        for (var pass = 0; pass < 2; pass++)
        {
            BoxBlur(alpha, rough, w, h, radius, true);
            BoxBlur(rough, alpha, w, h, radius, false);
        }
        var fallX = v.Len(4);
        var fallY = v.Len(7);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (alpha[(y * w) + x] <= 0)
                    continue;
                // The shadow falls 4 right and 7 down, at most 150 of 255 toward black.
                canvas.Blend(area.X - margin + x + fallX, area.Y - margin + y + fallY, Black,
                    (alpha[(y * w) + x] * 150) / 255);
            }
    }

    /// <summary>
    /// A sliding-window box blur along rows or columns. The sum over 2r + 1 samples is updated by
    /// adding the entering sample and removing the leaving one, and past the ends the edge sample
    /// repeats. With radius 1 and the row 0, 255, 0, the first value is (0 + 0 + 255) / 3 = 85, and
    /// the middle is 85 too.
    /// </summary>
    private static void BoxBlur(int[] from, int[] to, int w, int h, int radius, bool horizontal)
    {
        var lines = horizontal ? h : w;
        var span = horizontal ? w : h;
        var window = (2 * radius) + 1;
        var line = 0;
        int At(int n) => horizontal ? from[(line * w) + Math.Clamp(n, 0, w - 1)] : from[(Math.Clamp(n, 0, h - 1) * w) + line];
        for (; line < lines; line++)
        {
            var sum = 0;
            for (var k = -radius; k <= radius; k++)
                sum += At(k);
            for (var i = 0; i < span; i++)
            {
                // Integer division rounds the average down.
                to[horizontal ? (line * w) + i : (i * w) + line] = sum / window;
                sum += At(i + radius + 1) - At(i - radius);
            }
        }
    }

    /// <summary>
    /// A soft shadow of a rectangle, moved down and to the right.
    /// </summary>
    private static void CardShadow(Canvas canvas, Rect area, View v)
    {
        // A shadow of the rectangle moved down and right by fall. It starts at alpha 150 at the
        // shifted edge and fades with the square of the distance to nothing over m.
        var m = Math.Max(2, v.Len(14));
        var fall = v.Len(6);
        for (var y = area.Y - m + fall; y < area.Bottom + m + fall; y++)
            for (var x = area.X - m + fall; x < area.Right + m + fall; x++)
            {
                var gapX = Math.Max(Math.Max(area.X + fall - x, x - (area.Right + fall - 1)), 0);
                var gapY = Math.Max(Math.Max(area.Y + fall - y, y - (area.Bottom + fall - 1)), 0);
                var distance = Math.Sqrt((gapX * gapX) + (gapY * gapY)) / m;
                if (distance >= 1)
                    continue;
                canvas.Blend(x, y, Black, (int)(150 * (1 - distance) * (1 - distance)));
            }
    }

    /// <summary>The panel's corner pieces: the artwork mirrored to each corner, or drawn brackets.</summary>
    private static void Corners(Canvas canvas, Rect area, View v)
    {
        // With artwork, each corner piece is 60 design pixels and sits 9 outside the panel's edge
        // (a negative reach). The drawn brackets sit 2 inside.
        var frame = Assets.Art("corner") == null ? v.Len(34) : v.Len(60);
        var reach = Assets.Art("corner") == null ? v.Len(2) : -v.Len(9);
        var art = Assets.Art("corner");
        if (art != null)
        {
            // One artwork serves all four corners, mirrored horizontally for the right ones and
            // vertically for the bottom ones.
            foreach (var (right, bottom) in new[] { (false, false), (true, false), (false, true), (true, true) })
            {
                var x = right ? area.Right - reach - frame : area.X + reach;
                var y = bottom ? area.Bottom - reach - frame : area.Y + reach;
                ImageOps.Draw(canvas, ImageOps.Mirrored(art, right, bottom), new Rect(x, y, frame, frame));
            }
            return;
        }
        // Each drawn corner is two arms, 30 long and 5 thick, meeting at the corner, with a gold
        // keystone where they join.
        var size = Math.Max(2, v.Len(5));
        var long_ = v.Len(30);
        foreach (var (right, bottom) in new[] { (false, false), (true, false), (false, true), (true, true) })
        {
            var x = right ? area.Right - reach - size : area.X + reach;
            var y = bottom ? area.Bottom - reach - size : area.Y + reach;
            var horizontal = new Rect(right ? x + size - long_ : x, y, long_, size);
            var vertical = new Rect(x, bottom ? y + size - long_ : y, size, long_);
            foreach (var arm in new[] { horizontal, vertical })
            {
                canvas.Fill(arm, 0x2A231C);
                canvas.Frame(arm, Math.Max(1, v.Len(1)), 0x0F0C09);
            }
            var keystone = Math.Max(2, v.Len(4));
            canvas.Fill(new Rect(x + ((size - keystone) / 2), y + ((size - keystone) / 2), keystone, keystone), Gold);
        }
    }

    /// <summary>An icon: its artwork if there is one, else drawn with shapes.</summary>
    private static void Icon(Canvas canvas, View v, string name, Rect area, uint ink)
    {
        var art = Assets.Art(name);
        if (art != null)
        {
            ImageOps.Draw(canvas, art, area);
            return;
        }
        var cx = area.X + (area.Width / 2);
        var cy = area.Y + (area.Height / 2);
        // Drawn icons are built from the area's centre and half width. Strokes are a ninth of the
        // width, at least 1.
        var r = area.Width / 2;
        var stroke = Math.Max(1, area.Width / 9);
        // Each known name has its own shape, and any other name gets four diamonds around a dot.
        switch (name)
        {
            case "icon-sound":
            {
                var head = Math.Max(2, r * 2 / 5);
                Disc(canvas, cx - (r / 3), cy + (r / 2), head, ink);
                canvas.Fill(new Rect(cx - (r / 3) + head - stroke, cy - r, stroke, r * 3 / 2), ink);
                canvas.Fill(new Rect(cx - (r / 3) + head - stroke, cy - r, r * 2 / 3, stroke * 2), ink);
                break;
            }
            case "icon-link":
                canvas.Frame(new Rect(area.X, area.Y + (area.Height / 3), area.Width * 2 / 3, area.Height * 2 / 3), stroke, ink);
                for (var i = 0; i < area.Width * 2 / 3; i++)
                    canvas.Fill(new Rect(area.X + (area.Width / 3) + i, area.Bottom - (area.Height / 3) - i - stroke,
                        stroke + 1, stroke), ink);
                canvas.Fill(new Rect(area.Right - (area.Width / 2), area.Y, area.Width / 2, stroke), ink);
                canvas.Fill(new Rect(area.Right - stroke, area.Y, stroke, area.Height / 2), ink);
                break;
            case "icon-problem":
                Ring(canvas, cx, cy, r, stroke, ink);
                canvas.Fill(new Rect(cx - (stroke / 2), cy - (r / 2) + stroke, Math.Max(1, stroke), Math.Max(1, stroke)), ink);
                canvas.Fill(new Rect(cx - (stroke / 2), cy - (r / 2) + (3 * stroke), Math.Max(1, stroke),
                    Math.Max(1, r - (2 * stroke))), ink);
                break;
            case "icon-found":
                for (var i = 0; i <= r / 2; i++)
                    canvas.Fill(new Rect(cx - r + i, cy + i - stroke, stroke + 1, stroke + 1), ink);
                for (var i = 0; i <= r * 3 / 2; i++)
                    canvas.Fill(new Rect(cx - (r / 2) + i, cy + (r / 2) - i - stroke, stroke + 1, stroke + 1), ink);
                break;
            default:
                Diamond(canvas, cx, cy - (r / 2), r / 2, ink);
                Diamond(canvas, cx, cy + (r / 2), r / 2, ink);
                Diamond(canvas, cx - (r / 2), cy, r / 2, ink);
                Diamond(canvas, cx + (r / 2), cy, r / 2, ink);
                Disc(canvas, cx, cy, Math.Max(1, r / 4), ink);
                break;
        }
    }

    /// <summary>A divider: the fleuron artwork between its two rules, or drawn lines, diamonds and dots.</summary>
    private static void Fleuron(Canvas canvas, View v, int cx, int cy, int halfWidth, uint ink, bool onDark)
    {
        var stroke = Math.Max(1, v.Len(1));
        var gap = v.Len(26);
        // The artwork path needs the fleuron and both rules. With only the fleuron, it falls
        // through to the drawn lines with the fleuron laid over them.
        if (Assets.Art("fleuron") is { } fleuron && Assets.Art("rule-left") is { } ruleLeft
            && Assets.Art("rule-right") is { } ruleRight)
        {
            var height = v.Len(onDark ? 26 : 20);
            var width = (int)Math.Round((double)height * fleuron.Width / fleuron.Height);
            ImageOps.Draw(canvas, fleuron, new Rect(cx - (width / 2), cy - (height / 2), width, height));
            var thickness = Math.Max(2, v.Len(onDark ? 7 : 5));
            var inner = (width / 2) + v.Len(4);
            // The rules are drawn only when the half width leaves room past the fleuron. Their
            // caps are three times the rule height, at most half the art's width.
            if (halfWidth > inner + thickness)
            {
                var cap = ruleLeft.Height * 3;
                ImageOps.ThreeSlice(canvas, ruleLeft, new Rect(cx - halfWidth, cy - (thickness / 2), halfWidth - inner, thickness),
                    0, Math.Min(cap, ruleLeft.Width / 2));
                ImageOps.ThreeSlice(canvas, ruleRight, new Rect(cx + inner, cy - (thickness / 2), halfWidth - inner, thickness),
                    Math.Min(cap, ruleRight.Width / 2), 0);
            }
            return;
        }
        // The drawn rules stop 26 short of the centre and each end in a small diamond.
        if (halfWidth > gap)
        {
            canvas.Fill(new Rect(cx - halfWidth, cy, halfWidth - gap, stroke), ink);
            canvas.Fill(new Rect(cx + gap, cy, halfWidth - gap, stroke), ink);
            Diamond(canvas, cx - halfWidth, cy, v.Len(2.5), ink);
            Diamond(canvas, cx + halfWidth, cy, v.Len(2.5), ink);
        }
        if (Assets.Art("fleuron") is { } plain)
        {
            var width = v.Len(44);
            var height = (int)Math.Round((double)width * plain.Height / plain.Width);
            ImageOps.Draw(canvas, plain, new Rect(cx - (width / 2), cy - (height / 2), width, height));
            return;
        }
        Diamond(canvas, cx, cy, v.Len(6), ink);
        Disc(canvas, cx - v.Len(14), cy, Math.Max(1, v.Len(2)), ink);
        Disc(canvas, cx + v.Len(14), cy, Math.Max(1, v.Len(2)), ink);
        if (onDark)
            Diamond(canvas, cx, cy, v.Len(2.5), 0x3A2E22);
    }

    /// <summary>An artwork stretched to an area by its slices, if it has any, else whole.</summary>
    private static void Sliced(Canvas canvas, View v, RgbaImage art, string name, Rect area)
    {
        // A slice with no top and no bottom stretches only horizontally. Any other slice is drawn
        // nine-slice, with borders at half the view's scale.
        if (Assets.Slice(name) is { } slice)
        {
            var (left, top, right, bottom) = slice;
            if (top == 0 && bottom == 0)
            {
                ImageOps.ThreeSlice(canvas, art, area, left, right);
                return;
            }
            ImageOps.NineSlice(canvas, art, area, slice, v.Scale / 2);
            return;
        }
        ImageOps.Draw(canvas, art, area);
    }

    /// <summary>A small diamond.</summary>
    private static void Diamond(Canvas canvas, int cx, int cy, int r, uint colour)
    {
        // The rows shrink by one pixel on each side per step from the centre, so radius 2 gives
        // rows 1, 3, 5, 3 and 1 wide.
        for (var dy = -r; dy <= r; dy++)
        {
            var half = r - Math.Abs(dy);
            canvas.Fill(new Rect(cx - half, cy + dy, (2 * half) + 1, 1), colour);
        }
    }

    private static void Disc(Canvas canvas, int cx, int cy, int r, uint colour)
    {
        for (var dy = -r; dy <= r; dy++)
        {
            // Each row's half width is √(r² − dy²), rounded, so radius 2 gives rows 1, 5, 5, 5 and
            // 1 wide.
            var half = (int)Math.Round(Math.Sqrt((r * r) - (dy * dy)));
            canvas.Fill(new Rect(cx - half, cy + dy, (2 * half) + 1, 1), colour);
        }
    }

    private static void Ring(Canvas canvas, int cx, int cy, int r, int stroke, uint colour)
    {
        for (var y = cy - r; y <= cy + r; y++)
            for (var x = cx - r; x <= cx + r; x++)
            {
                var distance = Math.Sqrt(((x - cx) * (x - cx)) + ((y - cy) * (y - cy)));
                // Pixels whose distance from the centre lies within stroke + 0.5 inside the radius
                // are painted.
                if (distance <= r && distance > r - stroke - 0.5)
                    canvas.Blend(x, y, colour, 255);
            }
    }

    /// <summary>A colour laid over an area at an opacity.</summary>
    private static void Shade(Canvas canvas, Rect area, uint colour, int alpha)
    {
        // No clipping happens here; every pixel of the area is passed to Blend.
        for (var y = area.Y; y < area.Bottom; y++)
            for (var x = area.X; x < area.Right; x++)
                canvas.Blend(x, y, colour, alpha);
    }

    /// <summary>Text in the strong face, thickened by a second pass where there is no strong face.</summary>
    private static void StrongText(Canvas canvas, View v, TextFace face, ReadOnlySpan<char> text, int x, int y, uint colour)
    {
        // Without a strong face the text is drawn twice, the first copy shifted right by at least
        // one pixel, which thickens the strokes.
        if (!Assets.HasStrong)
            face.Draw(canvas, text, x + Math.Max(1, v.Len(0.6)), y, colour);
        face.Draw(canvas, text, x, y, colour);
    }

    private static double Noise(double x, double y, int seed)
    {
        // Value noise: hashed values at the four surrounding integer points are blended with
        // smoothstep weights. The result is continuous and stays within the hashed values' 0..1
        // range.
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var fx = x - x0;
        var fy = y - y0;
        // The weight 3f² − 2f³ flattens the blend at the grid points, so the grid does not show.
        fx = fx * fx * (3 - (2 * fx));
        fy = fy * fy * (3 - (2 * fy));
        var a = Hash(x0, y0, seed);
        var b = Hash(x0 + 1, y0, seed);
        var c = Hash(x0, y0 + 1, seed);
        var d = Hash(x0 + 1, y0 + 1, seed);
        return a + ((b - a) * fx) + ((c - a) * fy) + ((a - b - c + d) * fx * fy);
    }

    private static double Hash(int x, int y, int seed)
    {
        // Mixes the coordinates and the seed with wrapping arithmetic, then keeps 24 bits and maps
        // them to 0..1.
        var h = unchecked((x * 374761393) + (y * 668265263) + (seed * int.MaxValue));
        h = unchecked((h ^ (h >>> 13)) * 1274126177);
        return ((h ^ (h >>> 16)) & 0xffffff) / 16777215.0;
    }

    /// <summary>Wrapped lines, a word too long for the width broken too (after a path separator where one is near the end).</summary>
    internal static List<string> WrapAll(TextFace face, string text, int width)
    {
        // Lines still too wide after word wrapping are split by characters.
        var lines = new List<string>();
        foreach (var wrapped in face.Wrap(text, width))
        {
            var rest = wrapped;
            while (face.Measure(rest.AsSpan()) > width && rest.Length > 1)
            {
                // Takes the longest prefix that fits, at least one character long, so progress is
                // made even when a single character is wider than the width.
                var cut = 1;
                while (cut < rest.Length && face.Measure(rest.AsSpan(0, cut + 1)) <= width)
                    cut++;
                // A slash or backslash past the middle of that prefix moves the break to just
                // after it. If the prefix is "C:\Games\Jalle" (cut 14), the backslash at index 8
                // lies past 7, so the lines become "C:\Games\" and then the rest.
                var separator = rest.AsSpan(0, cut).LastIndexOfAny('\\', '/');
                if (separator > cut / 2)
                    cut = separator + 1;
                lines.Add(rest.Substring(0, cut));
                rest = rest.Substring(cut);
            }
            lines.Add(rest);
        }
        return lines;
    }

    private string PackShown(PackKind kind)
    {
        var folder = _model.PackOf(kind);
        // " (!)" is added when the chosen pack has a problem or holds none of its kind's files.
        if (folder == null || (_model.Pack(folder).Problem == null && _model.Holds(folder, kind)))
            return LauncherModel.PackLabel(folder);
        return LauncherModel.PackLabel(folder) + " (!)";
    }

    /// <summary>
    /// Returns null when no pack is chosen or when nothing is wrong with it.
    /// </summary>
    private string? PackProblem(PackKind kind)
    {
        var folder = _model.PackOf(kind);
        if (folder == null)
            return null;
        var problem = _model.Pack(folder).Problem;
        if (problem != null)
            return ShortProblem(folder, problem);
        if (!_model.Holds(folder, kind))
            return kind != PackKind.Pictures
                ? "no OGG, WAV or MIDI sounds in this folder."
                : "no PNG pictures in this folder.";
        return null;
    }

    /// <summary>A pack's problem without its "… pack: " prefix, the pack's own folder left out of the paths in it.</summary>
    internal static string ShortProblem(string folder, string problem)
    {
        // Removes one leading "Audio pack: " or "HD pack: ", then the pack's own folder from the
        // paths. For the folder "/packs/Sharp", "HD pack: /packs/Sharp/title.png is empty" becomes
        // "title.png is empty", and a bare "/packs/Sharp" becomes "Sharp".
        foreach (var prefix in new[] { "Audio pack: ", "HD pack: " })
            if (problem.StartsWith(prefix, StringComparison.Ordinal))
                problem = problem.Substring(prefix.Length);
        var trimmed = Path.TrimEndingDirectorySeparator(folder);
        // Both separator spellings of the folder are tried, compared without regard to case, and
        // duplicate spellings are skipped.
        foreach (var spelling in new[] { trimmed, trimmed.Replace('\\', '/'), trimmed.Replace('/', '\\') }.Distinct())
            problem = problem
                .Replace(spelling + Path.DirectorySeparatorChar, "", StringComparison.OrdinalIgnoreCase)
                .Replace(spelling + Path.AltDirectorySeparatorChar, "", StringComparison.OrdinalIgnoreCase)
                .Replace(spelling + "\\", "", StringComparison.OrdinalIgnoreCase)
                .Replace(spelling, Path.GetFileName(trimmed), StringComparison.OrdinalIgnoreCase);
        return problem;
    }

    private (string Text, uint Colour) PackLine(PackKind kind)
    {
        var folder = _model.PackOf(kind);
        // With no pack chosen, a pale note says the game's own files are used.
        if (folder == null)
            return (kind == PackKind.Pictures ? "None: the game's own pictures." : "None: the game's own music and sounds.", PaleBlue);
        var problem = PackProblem(kind);
        if (problem == null)
            return (PackSummary(kind, _model.Pack(folder)), Green);
        return (problem, PaleRed);
    }

    /// <summary>The text cut at the last ", " that fits (if that keeps at least half the width), else cut with "…".</summary>
    private static string ClauseThatFits(TextFace face, string text, int width)
    {
        // A text that already fits is returned whole.
        if (face.Measure(text.AsSpan()) <= width)
            return text;
        // Walks the ", " positions from the last to the first and takes the longest clause that
        // fits.
        for (var comma = text.LastIndexOf(", ", StringComparison.Ordinal); comma > 0;
             comma = text.LastIndexOf(", ", comma - 1, StringComparison.Ordinal))
        {
            var clause = text.Substring(0, comma);
            if (face.Measure(clause.AsSpan()) <= width)
            {
                // A clause under half the width loses too much, so the whole text is cut with an
                // ellipsis instead. For a width of 300, a clause 140 wide is rejected and one 200
                // wide is kept.
                if (face.Measure(clause.AsSpan()) * 2 < width)
                    return Fit(face, text, width, false);
                return clause;
            }
        }
        return Fit(face, text, width, false);
    }

    private (string Text, uint Colour) SoundFontLine()
    {
        var chosen = _model.SoundFont;
        // A chosen file that no longer exists is a red problem, even when a default file was
        // found.
        if (chosen != null && !File.Exists(chosen))
            return ("Not found: " + chosen, PaleRed);
        if (_model.SoundFontFound != null)
            return ("Plays the packs' MIDI (.mid) music.", Green);
        return ("None found: put any General MIDI .sf2 in SOUNDFONT.", PaleBlue);
    }

    /// <summary>
    /// For the "mt32" and "cm32l" cards only that card's ROMs matter, and missing ones are a red
    /// problem. For any other card, the ROMs found are reported in pale blue as optional.
    /// </summary>
    private (string Text, uint Colour) RomsStatus(RomStatus roms) => _model.SoundCard switch
    {
        "mt32" => roms.Mt32
            ? ("MT-32 ROMs found.", Green)
            : ("No MT-32 ROMs here: the FM music plays instead.", PaleRed),
        "cm32l" => roms.Cm32l
            ? ("CM-32L ROMs found.", Green)
            : ("No CM-32L ROMs here: the FM music plays instead.", PaleRed),
        _ => (roms.Mt32, roms.Cm32l) switch
        {
            (true, true) => ("MT-32 and CM-32L ROMs found (for a Roland sound card).", PaleBlue),
            (true, false) => ("MT-32 ROMs found (for a Roland sound card).", PaleBlue),
            (false, true) => ("CM-32L ROMs found (for a Roland sound card).", PaleBlue),
            _ => ("No ROMs here: needed only for a Roland sound card.", PaleBlue)
        }
    };

    /// <summary>
    /// The order of Hot calls is the stacking order that hit-testing uses: a later area wins where
    /// areas overlap.
    /// </summary>
    private void Hot(Rect area, Item item, Part part = Part.Row)
    {
        _hotspots.Add((area, item, part));
    }

    /// <summary>
    /// Blocks are the areas tooltips try not to cover.
    /// </summary>
    private void Leaf(Rect area, string what)
    {
        _blocks.Add((area, what));
    }

    /// <summary>A control's help text, prefixed by what fixes it if something does.</summary>
    private string Help(Item item)
    {
        // The pack help mentions the folder dialog only when the surface has one.
        var another = _surface.PickFolder != null ? "Enter or Browse…: another folder" : "or drop a folder on this window";
        var help = item switch
        {
            Item.GameFolder => _editing
                ? "Type or paste (Ctrl+V) the folder, then Enter (Esc cancels). ~ is your home folder."
                : "The folder with DARKLAND.EXE (the GOG or Steam install folder is fine): type, paste (Ctrl+V) or drop it."
                    + (_model.Found.Count > 1 ? " ←/→: the other folders found." : ""),
            Item.Change => _surface.PickFolder != null
                ? "Choose the folder of your copy of Jalleren."
                : "Type or paste (Ctrl+V) the folder of your copy of Jalleren.",
            Item.Window => "The window's size; the game keeps its shape.",
            Item.Fullscreen => "Fill the whole screen; the game keeps its shape.",
            Item.Picture => "How the 320x200 picture is drawn on a large window; the game plays the same. ←/→ or Enter: the next one (Ctrl+F11 in the game).\n"
                + PictureFilters.Description(PictureFilters.Parse(_model.Filter) ?? default)
                + "\nThe preview at the left approximates the game window.",
            Item.HdPack => "Replacement pictures (PNG). ←/→: None or a pack of the packs folder; " + another + ".",
            Item.AudioPack => "Replacement music and sounds (OGG, WAV, MIDI). ←/→: None or a pack of the packs folder; " + another + ".",
            Item.SoundFont => _model.SoundFontFound == null && (_model.SoundFont == null || !File.Exists(_model.SoundFont))
                ? "Without one a pack's .mid music is skipped. Any General MIDI .sf2 works: put it in SOUNDFONT next to the program, drop it here, or Browse…. Free: FluidR3_GM.sf2 by Sam Example (MIT, 140 MB; on Linux fluid-soundfont-gm)."
                : "The SoundFont (.sf2) for the packs' .mid music. Enter or Browse…: another file; ←/→: the default (the SOUNDFONT folder next to the program).",
            Item.PackGuide => "Opens the guide: how to make a picture or sound pack, and the names of the game's pictures, music and sounds.",
            Item.Report => "Makes a zip with the logs, settings and saves for a bug report, and opens its folder and the report form. Nothing is sent: you attach the zip yourself.",
            Item.Sound => "The sound card the game plays its music and sounds on.",
            Item.Roms => "Your MT-32 / CM-32L ROM files (side by side or in MT32, CM32L subfolders). "
                + (_surface.PickFolder != null ? "Enter or Change…: another folder; or drop it here." : "Drop the folder on this window."),
            Item.Test => _context.SoundTest is { Playing: true }
                ? "Stops the music."
                : "Plays some of the game's music on the chosen card, with these ROMs.",
            Item.Banner => "The text page the 1992 game showed for a few seconds while it loaded.",
            Item.Intro => "The animated opening before the start screen.",
            Item.MouseWheel => "In the game's menus and lists the wheel moves the selection, as the arrow keys do; never on the map or in a battle.",
            Item.CardMenuKeys => "At a card menu, ↑/↓ and the wheel work wherever the pointer is (the 1992 game needed it over the lines), and 1–9 choose a line.",
            Item.Save => "Writes the changes to the settings file and closes.",
            Item.Play => "Writes the changes to the settings file and starts the game.",
            Item.Discord => "Opens the project's Discord in your browser.",
            Item.Notes => "Opens the release notes of this version in your browser.",
            Item.TabGeneral => "The game folder, the display, the sound card and the packs. Ctrl+Tab: the other tab.",
            Item.TabAdvanced => "The Roland ROMs, the SoundFont for the packs' MIDI music, the start-up, the mouse wheel and the card menu keys. Ctrl+Tab: the other tab.",
            Item.Minimise => "Minimises the window.",
            Item.Close => "Closes the launcher (as Esc): the changes are written to the settings file.",
            _ => ""
        };
        // A fixed setting's help starts with what fixes it.
        if (!IsFixed(item, out var by))
            return help;
        return "Set by " + by + ": change it there. " + help;
    }

    /// <summary>The text, cut with "…" at its end (or its start) until it fits the width.</summary>
    private static string Fit(TextFace face, string text, int width, bool fromEnd)
    {
        // Characters are removed one at a time from the end (or the start) until the text plus "…"
        // fits. If the width holds only "Sett…", "Settings" reaches it after four steps. When
        // nothing fits, "…" alone is returned.
        if (face.Measure(text.AsSpan()) <= width)
            return text;
        for (var cut = 1; cut < text.Length; cut++)
        {
            var shown = fromEnd ? "…" + text.Substring(cut) : text.Substring(0, text.Length - cut) + "…";
            if (face.Measure(shown.AsSpan()) <= width)
                return shown;
        }
        return "…";
    }

    /// <summary>A face at a design size, scaled to the window.</summary>
    private TextFace Face(TrueTypeFont font, double designSize, View v) =>
        FaceAt(font, Math.Max(6, Math.Round(designSize * v.Scale)));

    private TextFace FaceAt(TrueTypeFont font, double pixels)
    {
        var key = (font, (int)Math.Round(pixels * 10));
        if (!_faces.TryGetValue(key, out var face))
        {
            // Every face except the text font's own falls back to the text font at the same size.
            // The text face has no fallback, so the recursion stops after one step.
            var fallback = ReferenceEquals(font, Assets.Text) ? null : FaceAt(Assets.Text, pixels);
            face = _faces[key] = new TextFace(font, (float)pixels, fallback);
        }
        return face;
    }
}
