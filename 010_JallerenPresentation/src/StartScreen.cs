using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Content;
using Jalleren.Content.Formats.Config;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The opening choice screen: the backdrop with three buttons, each answered by redrawing
/// that button in its depressed (button1-3) art and holding 150 milliseconds.
/// </summary>
public sealed class StartScreen
{
    private readonly GameUi _ui;
    public StartScreen(GameUi ui) { _ui = ui; }

    /// <summary>The button art's screen positions.</summary>
    private const int ButtonX = 81;
    private const int FirstButtonY = 50;
    private const int ButtonPitch = 32;
    /// <summary>
    /// This array is indexed by (int)choice, and so is the "button" number in Press. Quickstart,
    /// CreateCharacters and LoadGame must stay 0, 1 and 2 in button order. Quit never reaches
    /// Press.
    /// </summary>
    private static readonly int[] PressedY = [55, 87, 120];

    /// <returns>The chosen screen's action id.</returns>
    public StartChoice Run()
    {
        Draw();
        while (true)
        {
            PlayerAction action = _ui.WaitForAction();
            // A left click is matched by its y alone. x is never tested, so a click anywhere
            // across a button's band counts.
            StartChoice? choice = action.IsLeftClick ? ChoiceAt(action.Y) : ChoiceFor(action.Key);
            if (choice is not { } pressed) continue;
            // Quitting asks for confirmation and presses no button.
            if (pressed == StartChoice.Quit)
            {
                if (!new MessageBox(_ui).Ask("Quit to DOS?")) continue;
                return pressed;
            }
            Press(pressed);
            return pressed;
        }
    }

    /// <summary>The startup draw: the backdrop only.</summary>
    public void Draw() => _ui.Canvas.DrawPicture(_ui.Assets.Picture("startscr"), 0, 0);

    /// <summary>Redraw the chosen button depressed, then hold.</summary>
    private void Press(StartChoice choice)
    {
        Pic depressed = _ui.Assets.Picture("button" + ((int)choice + 1));
        _ui.Canvas.Draw(depressed.Image, ButtonX, PressedY[(int)choice]);
        _ui.Wait(150, skippable: false); // the hold does not listen for clicks
    }

    /// <summary>The y-to-button map for a left click.</summary>
    private static StartChoice? ChoiceAt(int y)
    {
        // Clicks count only for y from 51 to 129, since 50 + 96 - 16 is 130. (y - 50) / 32 maps
        // 51-81 to 0, 82-113 to 1 and 114-129 to 2, so the third band is only 16 rows tall.
        if (y <= FirstButtonY || y >= FirstButtonY + ButtonPitch * 3 - ButtonPitch / 2) return null;
        return ((y - FirstButtonY) / ButtonPitch) switch
        {
            0 => StartChoice.Quickstart,
            1 => StartChoice.CreateCharacters,
            2 => StartChoice.LoadGame,
            _ => null,
        };
    }

    /// <summary>The keyboard map: the quit key, then Q, C and T for the three buttons.</summary>
    private static StartChoice? ChoiceFor(int key)
    {
        // The quit key's code is checked before any letter, so it never reaches the letter map.
        if (key == 4096) return StartChoice.Quit;
        return char.ToLowerInvariant(Keys.CharacterOf(key)) switch
        {
            'q' => StartChoice.Quickstart,
            'c' => StartChoice.CreateCharacters,
            't' => StartChoice.LoadGame,
            _ => null,
        };
    }
}

/// <summary>
/// What the start-up settled: whether the -Q switch turned the animations off, and the
/// sound driver file. The driver is -A's letter followed by "sound.dlc", otherwise the
/// letter saved in config.drk, otherwise nsound.dlc.
/// </summary>
public sealed record StartUpResult(bool NoAnimations, string SoundDriver)
{
    /// <summary>
    /// True when the sound driver's file name begins with 'a' or 'p', in either case: only then
    /// are the opening samples loaded.
    /// </summary>
    public bool LoadsOpeningSamples
        => SoundDriver.Length > 0 && char.ToLowerInvariant(SoundDriver[0]) is 'a' or 'p';
}

/// <summary>
/// The program's prologue: the text console with the banner, the command line and the
/// memory check, then the switch to the graphics console and the check of the game's
/// data files.
/// </summary>
public sealed class StartUp
{
    private readonly GameUi _ui;
    private readonly GameFiles _files;
    private readonly IReadOnlyList<string> _commandLine;
    public StartUp(GameUi ui, GameFiles files, IReadOnlyList<string> commandLine)
    { _ui = ui; _files = files; _commandLine = commandLine; }

    private TextConsole Console => _console ??= new(_text);

    private const int BannerSeconds = 3;

    /// <summary>The conventional memory the check measures against.</summary>
    private const long ConventionalMemoryFree = 648_192;

    /// <summary>
    /// Runs the text-console start: the banner and the configuration, the memory check,
    /// then the switch to the graphics console. Returns null when the program must exit.
    /// </summary>
    public StartUpResult? Run()
    {
        // banner.dat has to be decoded before StartupConfig, because its Entry calls read _banner.
        // Each failing step has already printed and held before null is returned.
        if (!LoadOverlay("misc.exe")) return null;
        if (!LoadFile("banner.dat", out byte[] banner)) return null;
        _banner = new BannerDecoder().Decode(banner);
        var parsed = StartupConfig();
        if (parsed is not { } configuration) return null;
        if (!MemoryCheck(configuration.Report, configuration.Driver)) return null;
        if (!GameStart(configuration.Driver)) return null;
        return new(configuration.Horizontal, configuration.Driver);
    }

    // -- the start console ---------------------------------------------------------
    private (bool Horizontal, bool Report, string Driver)? StartupConfig()
    {
        Console.SetMode();
        // 255 followed by 127 only switches the attribute and prints nothing, so the banner
        // entries below are written in attribute 127.
        Console.Write(0, 0, [255, 127]);
        for (int i = 1; i <= 10; i++) Console.Write(i, 0, Entry(i));
        return Configuration(hold: true);
    }

    /// <summary>The saved configuration and the command line, without the console hold.</summary>
    public StartUpResult? ReadConfiguration()
    {
        if (Configuration(hold: false) is not var (horizontal, _, driver)) return null;
        return new(horizontal, driver);
    }

    private (bool Horizontal, bool Report, string Driver)? Configuration(bool hold)
    {
        (bool Horizontal, bool Report, string Driver)? Fail()
        {
            if (hold) HoldText();
            return null;
        }

        // config.drk is read only if it exists; otherwise the default is nsound.dlc.
        string driver = "nsound.dlc";
        if (_files.Exists("config.drk"))
        {
            // head stays zero past the end of a file shorter than 8 bytes. The driver letter comes
            // from the little-endian word in bytes 0 and 1.
            byte[] head = new byte[8];
            byte[] file = _files.Read("config.drk");
            file.AsSpan(0, Math.Min(8, file.Length)).CopyTo(head);
            driver = Jalleren.Content.Formats.Config.StartupConfigDecoder.DriverLetter(
                head[0] | head[1] << 8) + "sound.dlc";
        }
        // Arguments are compared upper-cased.
        string[] arguments = _commandLine.Select(UpperCase).ToArray();
        Console.SetCursor(22, 0);
        bool error = false;
        // Entries stay null for arguments without a leading '-' or '/'. The second loop is only
        // reached because any such argument returns at the error check first.
        string[] options = new string[arguments.Length];
        for (int i = 0; i < arguments.Length; i++)
            if (arguments[i].StartsWith('-') || arguments[i].StartsWith('/'))
                options[i] = arguments[i][1..];
            else
            {
                Console.DosPrint(Ascii("Unknown argument: " + arguments[i] + "\r\n$"));
                error = true;
            }
        if (error) return Fail();
        bool horizontal = false;
        bool report = false;
        for (int i = 0; i < arguments.Length; i++)
        {
            // A bare "-" or "/" leaves an empty option, which falls to the default case and is
            // reported as unknown.
            char switchLetter = options[i].Length > 0 ? options[i][0] : '\0';
            switch (switchLetter)
            {
                case 'A':
                {
                    // Only the letter right after A counts: "-APX" looks for "Psound.dlc", and a
                    // bare "-A" looks for "sound.dlc".
                    string candidate = (options[i].Length > 1 ? options[i][1].ToString() : "") + "sound.dlc";
                    if (!_files.Exists(candidate))
                    {
                        Console.DosPrint(Ascii("Sound driver not found: " + arguments[i] + "\r\n$"));
                        error = true;
                        // A missing driver is reported and the earlier choice is kept. Every bad
                        // switch is listed before failing, and among several -A switches the last
                        // one found wins.
                        continue;
                    }
                    driver = candidate;
                    continue;
                }
                case 'O': report = true; continue;
                case 'Q': horizontal = true; continue;
                default:
                    Console.DosPrint(Ascii("Unknown argument: " + arguments[i] + "\r\n$"));
                    error = true;
                    continue;
            }
        }
        if (error) return Fail();
        return (horizontal, report, driver);
    }

    // -- the memory check: banner.dat through the console --------------------------
    private bool MemoryCheck(bool report, string driver)
    {
        long available = ProgramBlockBytes() + 308_912
            + DriverBytes(driver[0]);
        long reserve = ConventionalMemoryFree;
        Console.SetCursor(14, 0);
        // The figures print when the need exceeds the 648,192 reserve or when -O asked for them.
        // The KB columns divide by 1024, so 648,192 shows as 633.
        if (reserve - available < 0 || report)
        {
            Console.Printf(Format(Entry(15), available, available / 1024));
            Console.Printf(Format(Entry(16), reserve, reserve / 1024));
            Console.Printf(Format(Entry(17), available - reserve, (available - reserve) / 1024));
        }
        if (reserve - available < 0)
        {
            // Without -O, a shortfall holds for a key and ends the program. With -O, it prints
            // entry 18 and carries on.
            if (!report) { HoldText(); return false; }
            Console.Printf(Format(Entry(18)));
        }
        // The hold is a wall-clock three seconds.
        long marker = _ui.Clock.Milliseconds / 1000;
        // Comparing whole seconds against an inclusive limit of 3 makes the hold last more than 3
        // and up to 4 seconds: started at 10.0 s or at 10.9 s, it ends at 14.0 s.
        while (_ui.Clock.Milliseconds / 1000 - marker <= BannerSeconds)
        {
            _ui.PresentText(_text);
            _ui.Clock.Sleep(16);
        }
        return true;
    }

    /// <summary>DARKLAND.EXE's program block in conventional memory, from its executable header.</summary>
    private long ProgramBlockBytes()
    {
        if (!_files.Exists("DARKLAND.EXE")) return 0;
        byte[] header = _files.Read("DARKLAND.EXE")[..32];
        int Word(int at) => header[at] | header[at + 1] << 8;
        int lastPage = Word(2);
        // MZ header words: the page count is at 4, the bytes in the last page at 2 (0 means all
        // 512), and the header paragraphs at 8. 100 pages, 200 last bytes and 32 header paragraphs
        // give 99 * 512 + 200 - 512 = 50,376.
        long executable = (Word(4) - 1) * 512L + (lastPage == 0 ? 512 : lastPage) - Word(8) * 16;
        long memory = 0x100 + executable + Word(10) * 16; // PSP + image + BSS, then the block rounds up to 16
        // + binds before &, so this rounds up. With 10 extra paragraphs, 256 + 50,376 + 160 =
        // 50,792 becomes 50,800.
        return memory + 15 & ~15L;
    }

    private static long DriverBytes(char letter) => char.ToLowerInvariant(letter) switch
    {
        'a' => 11_408,
        'i' => 12_224,
        'n' => 944,
        'p' => 10_508,
        'r' => 7_264,
        _ => 0,
    };

    // -- the switch to the graphics console ----------------------------------------
    private bool GameStart(string driver)
    {
        if (!LoadOverlay("mgraphic.exe", "fonts.fnt")) return false;
        // This is set only after the overlay check, so a missing mgraphic.exe or fonts.fnt still
        // reports on the text console.
        _graphicsMode = true;
        _graphicsRow = _graphicsColumn = 0;
        _ui.Canvas.UsePalette(Palette256.DefaultVga);
        _ui.Canvas.Clear(0); // the graphics console opens black
        bool pointerWasVisible = _ui.PointerVisible;
        _ui.PointerVisible = false;
        try
        {
            _ui.Present();
            return LoadFile("commonsp.img", out _) && LoadOverlay(driver);
        }
        finally { _ui.PointerVisible = pointerWasVisible; }
    }
    private bool _graphicsMode;

    // -- the game's data files -----------------------------------------------------
    /// <summary>
    /// Checks the game's listing, city and location files, then the first pictures it
    /// loads. Returns false when the game must exit.
    /// </summary>
    public bool LoadGameData()
    {
        foreach ((string name, string noun) in new[]
        {
            ("darkland.lst", "list"), ("darkland.cty", "city"),
            ("darkland.loc", "location"), ("darkland.dsc", "city description"),
        })
            if (!_files.Exists(name))
            {
                GraphicsPrint("Could not open " + noun + " file\n");
                HoldGraphics();
                return false;
            }

        // For a missing picture, LoadFile always takes its failure path: it prints the not-found
        // exit on the text console, holds, and returns false.
        foreach (string texture in new[]
        {
            "pics\\Illmcaps.pic",
            "pics\\rpbdrtop.pic", "pics\\rpbdrbtm.pic", "pics\\rpbdrlft.pic",
            "pics\\rpbdrrgt.pic", "pics\\timer01.pic",
            "pics\\timer03.pic", "pics\\timer04.pic", "pics\\timer05.pic",
            "pics\\textback.pic",
        })
            if (!_files.Exists(texture)) return LoadFile(texture, out _);
        return true;
    }
    /// <summary>
    /// When the sound driver needs the opening samples and opendark.dgt is missing, the
    /// graphics console says so and waits for a key. Returns false when the game must exit.
    /// </summary>
    public bool CheckOpeningSamples(StartUpResult started)
    {
        if (!started.LoadsOpeningSamples || _files.Exists("opendark.dgt")) return true;
        // This check runs after the switch, so the message draws on the graphics console.
        _graphicsMode = true;
        GraphicsPrint("snd");
        HoldGraphics();
        return false;
    }

    private bool LoadOverlay(string name, string? second = null)
    {
        if (_files.Exists(name) && (second is null || _files.Exists(second))) return true;
        if (_graphicsMode) { GraphicsPrint("2 - Filename not found"); HoldGraphics(); }
        else { Console.DosPrint(Ascii("2 - Filename not found$")); HoldText(); }
        return false;
    }

    private bool LoadFile(string name, out byte[] bytes)
    {
        if (_files.Exists(name)) { bytes = _files.Read(name); return true; }
        bytes = [];
        Exit(ProgramExitException.FileNotFound(name).Printed);
        return false;
    }

    /// <summary>Back to the text console: prints the exit message and waits for a key.</summary>
    public void Exit(string printed)
    {
        _graphicsMode = false;
        Console.SetMode();
        Console.Printf(printed);
        HoldText();
    }

    /// <summary>Waits on the text console for a key or a mouse button.</summary>
    private void HoldText()
    {
        // Flushing drops keys pressed earlier so they cannot end the hold at once. A mouse button
        // that is still held does end it.
        _ui.FlushKeys();
        while (true)
        {
            _ui.PresentText(_text);
            if (_ui.TryReadKey(out _) || _ui.Mouse.Buttons != 0) return;
            _ui.Clock.Sleep(16);
        }
    }

    /// <summary>Waits on the graphics console for a key or a mouse button, with the
    /// pointer hidden.</summary>
    private void HoldGraphics()
    {
        _ui.FlushKeys();
        bool wasVisible = _ui.PointerVisible;
        _ui.PointerVisible = false;
        try
        {
            while (true)
            {
                _ui.Present();
                if (_ui.TryReadKey(out _) || _ui.Mouse.Buttons != 0) return;
                _ui.Clock.Sleep(16);
            }
        }
        finally { _ui.PointerVisible = wasVisible; }
    }

    /// <summary>The graphics console's glyph printer: 8x8 glyphs bit 7 first, on a 40-column
    /// grid, '\n' to the next row start, '\r' to the current one's, rows clamping at 24.</summary>
    private void GraphicsPrint(string text)
    {
        foreach (char character in text)
        {
            // Rows clamp at 24 instead of scrolling, so text past the last row overwrites row 24.
            if (character == '\n') { _graphicsColumn = 0; _graphicsRow = Math.Min(24, _graphicsRow + 1); continue; }
            if (character == '\r') { _graphicsColumn = 0; continue; }
            for (int dy = 0; dy < 8; dy++)
            {
                // 0x80 >> dx binds before &, so dx 0 tests bit 7. Clear bits paint 0, so each 8x8
                // cell is overwritten whole, and 40 columns by 25 rows cover 320 by 200 pixels.
                byte rowBits = TextFont.SmallRow((byte)character, dy);
                for (int dx = 0; dx < 8; dx++)
                    _ui.Canvas[_graphicsColumn * 8 + dx, _graphicsRow * 8 + dy] =
                        (rowBits & 0x80 >> dx) != 0 ? PrintColor : (byte)0;
            }
            if (++_graphicsColumn == 40) { _graphicsColumn = 0; _graphicsRow = Math.Min(24, _graphicsRow + 1); }
        }
    }
    private int _graphicsRow, _graphicsColumn;

    // The graphics console's ink.
    private const byte PrintColor = 0x07;

    private readonly Jalleren.Platform.TextScreen _text = new Jalleren.Platform.TextScreen();
    private TextConsole? _console;
    private Banner? _banner;

    /// <summary>One entry of the banner file.</summary>
    private byte[] Entry(int index) => [.. _banner!.Entries[index].Bytes];

    /// <summary>A mini printf that knows %ld and %d.</summary>
    private static string Format(byte[] format, params long[] values)
    {
        var text = new System.Text.StringBuilder();
        int next = 0;
        for (int i = 0; i < format.Length; i++)
        {
            // %ld appends the whole long, while %d truncates to short, so 70,000 would print as
            // 4,464. Values are taken in placeholder order.
            if (format[i] == '%' && i + 1 < format.Length && format[i + 1] == 'l' && i + 2 < format.Length && format[i + 2] == 'd')
            { text.Append(values[next++]); i += 2; }
            else if (format[i] == '%' && i + 1 < format.Length && format[i + 1] == 'd') { text.Append((short)values[next++]); i++; }
            else text.Append((char)format[i]);
        }
        return text.ToString();
    }

    /// <summary>Upper-cases the ASCII letters of an argument.</summary>
    private static string UpperCase(string argument) =>
        new(argument.Select(c => c is >= 'a' and <= 'z' ? (char)(c - 32) : c).ToArray());

    private static byte[] Ascii(string text) => [.. text.Select(c => c < 256 ? (byte)c : (byte)'?')];

    public Jalleren.Platform.TextScreen TextScreen => _text;
}

// -- stream-redraw text console ----------------------------------------------
public sealed class TextConsole
{
    /// <summary>The text screen the console writes into.</summary>
    public Jalleren.Platform.TextScreen Screen { get; }
    /// <summary>
    /// The attribute starts at 0x0F and carries over between Write calls until a 255 switch changes
    /// it.
    /// </summary>
    private byte _attribute = 0x0F;
    public TextConsole(Jalleren.Platform.TextScreen screen) => Screen = screen;

    /// <summary>The console screen opens blank.</summary>
    public void SetMode() => Screen.Clear();

    /// <summary>Moves the cell cursor.</summary>
    public void SetCursor(int row, int column)
    {
        Screen.CursorRow = row;
        Screen.CursorColumn = column;
    }

    /// <summary>
    /// Writes a zero-terminated buffer at (row, column); [255,255] keeps the cursor where
    /// the last write left it. Each character cell is cleared to a space in the current
    /// attribute first, then the character is teletyped; 255 followed by an attribute byte
    /// switches the color mid-string.
    /// </summary>
    public void Write(int row, int column, ReadOnlySpan<byte> text)
    {
        if (row != 255 || column != 255) SetCursor(row, column);
        for (int i = 0; i < text.Length && text[i] != 0; i++)
        {
            if (text[i] == 255)
            {
                // A trailing 255 with no attribute byte, or one followed by 0, ends the write with
                // the attribute unchanged.
                if (++i >= text.Length || text[i] == 0) return;
                _attribute = text[i];
            }
            else
            {
                // Teletype stores only the character, so this Put is what gives the cell the
                // current attribute.
                Screen.Put(Screen.CursorRow, Screen.CursorColumn, 0x20, _attribute);
                Teletype(text[i]);
            }
        }
    }

    /// <summary>dos_print: bytes until '$'.</summary>
    public void DosPrint(ReadOnlySpan<byte> text)
    {
        foreach (byte c in text)
        {
            if (c == '$') return;
            Teletype(c);
        }
    }

    /// <summary>Prints a string; '\n' becomes a carriage return, then a line feed.</summary>
    public void Printf(string text)
    {
        foreach (char c in text)
        {
            if (c == '\n') Teletype((byte)'\r');
            Teletype(c < 256 ? (byte)c : (byte)'?');
        }
    }

    /// <summary>Teletype output: BEL is swallowed, BS only moves the cursor, LF advances
    /// the row clamping at 24, CR snaps to column 0.</summary>
    public void Teletype(byte c)
    {
        switch (c)
        {
            case 7: return;
            case 8: Screen.CursorColumn = Math.Max(0, Screen.CursorColumn - 1); return;
            case 13: Screen.CursorColumn = 0; return;
            case 10: LineFeed(); return;
        }
        Screen.Characters[Screen.CursorRow * 80 + Screen.CursorColumn] = c;
        if (++Screen.CursorColumn == 80) { Screen.CursorColumn = 0; LineFeed(); }
    }
    private void LineFeed()
    {
        if (Screen.CursorRow < 24) { Screen.CursorRow++; return; }
        // Scroll the whole 25-row page up one row and clear the last row with the
        // attribute under the cursor.
        byte attribute = Screen.Attributes[Screen.CursorRow * 80 + Screen.CursorColumn];
        // Rows 1 to 24 move onto rows 0 to 23. Row 24 is then blanked in the attribute read from
        // the cursor cell before the move.
        Array.Copy(Screen.Characters, 80, Screen.Characters, 0, 24 * 80);
        Array.Copy(Screen.Attributes, 80, Screen.Attributes, 0, 24 * 80);
        for (int column = 0; column < 80; column++) Screen.Put(24, column, 0x20, attribute);
    }
}
