using System;
using Jalleren.Content;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Core.Rules;
using Jalleren.Core.World;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using Jalleren.Simulation.Overland;

namespace Jalleren.Presentation;

/// <summary>The overland map screen: draws the map and the party, reads the keyboard and the mouse,
/// and hands every step to the overland travel rules.</summary>
public sealed class OverlandScreen(GameUi ui, PartyPanel panel, WorldMap map)
{
  public OverlandMemory Memory { get; init; } = new OverlandMemory();

  private readonly GameUi _ui = ui;
  private readonly PartyPanel _panel = panel;
  private readonly WorldMap _map = map;
  private OverlandTiles? _pictures;
  private readonly OverlandPage _page = new();

  /// <summary>SeasonPalette.Apply may change the background colour the map was drawn with, so the map
  /// has to be drawn again.</summary>
  private bool _mapDirty = true;
  private int _viewColumn, _viewTop, _viewRows;

  /// <summary>The map area on the screen.</summary>
  private const int AreaX = 60, AreaY = 16;
  private const int AreaWidth = 260, AreaHeight = 184;

  private const int BufferCrop = 8;

  // The party's position in screen pixels, its facing and its walking frame.
  private int _x, _y;
  private int _direction, _frame;
  private int _background = 0x68;

  /// <summary>The coordinate line shown while shift and the right mouse button are held.</summary>
  private string _coordinates = "";

  /// <summary>The delay after each step (30 ms).</summary>
  private const int StepClock = 30;

  /// <summary>Rest uses the longer clock (75 ms).</summary>
  private const int RestMilliseconds = 75;

  /// <summary>The facing drawn while the party rests.</summary>
  private const int WaitingDirection = 9;

  /// <summary>Set once the quit prompt has freed the map buffers.</summary>
  private bool _buffersFreed;

  /// <summary>Called with true on every pass of the map loop and with false when travel ends.</summary>
  public static Action<bool>? PassHook { get; set; }

  // One view column is sixteen pixels wide, one view row four pixels high.
  private int _originX => _viewColumn * 16;
  /// <summary>
  /// Rows are four pixels high, so with top 100 and 20 rows the origin is pixel 480. PlaceParty and
  /// Scroll keep top + rows fixed when they move the rows in memory, so the party stays put on
  /// screen; only the scroll that pins the view at the map's bottom moves top + rows, and moves the
  /// party on screen with it.
  /// </summary>
  private int _originY => (_viewTop + _viewRows) * 4;

  // ------------------------------------------------------------------
  // The map screen
  // ------------------------------------------------------------------

  /// <summary>Runs the map screen until a step hands back a card number.</summary>
  public int Travel(GameState state, Func<int, bool>? eventStarted = null)
  {
    _ui.Redraw = () => UseMapPalette(state);
    // FreeBuffer runs only on a normal return. The hook and the redraw callback are reset on every
    // exit.
    try { var card = TravelLoop(state, eventStarted); FreeBuffer(state, "Map"); return card; }
    finally
    {
      _ui.Redraw = null;
      PassHook?.Invoke(false);
    }
  }

  private int TravelLoop(GameState state, Func<int, bool>? eventStarted)
  {
    // The overland music, one of two tunes.
    _ui.SaveMusic();
    _ui.PlayMusic(state.Random.Below(2) != 0 ? 20 : 19);
    state.MapLeaveMode = 3;
    PlaceParty(state);
    // PlaceParty must run first because it sets _viewTop.
    _map.Rows.Open(_viewTop);
    // Draw relies on the pictures being loaded before the loop starts.
    LoadPictures();
    _ui.PointerHotSpot = (5, 0);
    _ui.PointerShape = null;
    UseMapPalette(state);
    var travel = new OverlandTravel(state, _map, eventStarted)
    {
      HourPassed = () => { TimePassage.Advance(state, 1); _page.DrawClock(Clock(state)); var previous = _background; ApplySeason(state); _mapDirty |= _background != previous; },
      PlayCue = tune => _ui.PlayMusic(tune),
      MapMessage = ShowMapMessage,
      View = () => (_viewColumn, _viewRows),
      // The cell under the party marker, in the part of the map the screen is showing.
      CellUnderMarker = (x, y) => { var m = CellBuffer.MarkerCell(x - _originX, y - _originY, _viewTop, _viewRows); return _map.Buffer[m.Row, m.Column]; },
    };
    travel.Begin();
    (int X, int Y)? target = null;
    while (true)
    {
      Draw(state);
      // The keyboard and the held direction keys are read together.
      var polled = _ui.PollWithSheetKeys();
      int key = polled?.Key ?? 0;
      // A break key counts as key input even though key stays 0.
      bool byKey = key != 0 || _ui.TakeBreakKeyRead();
      var held = _ui.Directions;
      if (byKey || held.X != 0 || held.Y != 0 || held.Enter)
      {
        if (!byKey)
        { key = _ui.ReadKey(); byKey = true; }
        // A typed key wins. Otherwise the held direction becomes its key code, and enter is used
        // only when no direction is held.
        if (!_ui.TryReadKey(out var typed)) key = HeldKey(held.X, held.Y, held.Enter) ?? key;
        else key = typed;
        held.ClearForTheMap();
      }

      var mouse = _ui.Mouse;
      PassHook?.Invoke(true);
      if (mouse.Left)
      {
        // The target is kept in view pixels, the same frame TowardTarget compares against. A click
        // left of the map picks a panel seat 40 pixels high, so Y 85 is seat 2.
        if (mouse.X > AreaX) target = (mouse.X - AreaX - 5, mouse.Y - AreaY - 5);
        else if (polled is { IsLeftClick: true })
        { target = null; OpenSheet(state, mouse.Y / 40); }
      }

      (_coordinates, (int x, int y)) = (_ui.Mouse.Right && _ui.ShiftHeld ? CoordinateText() : "", WorldMap.CellAt(_x, _y)); state.MapPosition = new MapPosition(x, y);
      (int dx, int dy) = byKey ? DirectionOf(key) : TowardTarget(target);
      bool keyTaken = false;
      if (byKey)
      {
        target = null;
        keyTaken = true;
        if (IsRestKey(key)) { if (Rest(state, travel) is { } card) return card; }
        else if (IsCampKey(key)) { if (CampOnTheMap(state, travel) is { } camped) return camped; }
        else if (key == 0x1000) MapQuit(state);     // alt+Q
      }

      if (dx == 0 && dy == 0)
      {
        // Without a direction, a key other than keypad 5 repeats the last step in place.
        if (keyTaken && key != 0x4C35 && Memory.StepDirection != 0)
        {
          _direction = Memory.StepDirection;
          var replay = travel.Step(_x, _y);
          Trace?.Invoke($"step in place d={Memory.StepDirection} -> {replay.Outcome}");
          if (replay.Outcome != StepOutcome.Walked)
          {
            Memory.StepDirection = 0;
            target = null;
            // A card ends the travel only when it is positive.
            if (replay.Outcome is StepOutcome.Arrived or StepOutcome.Encounter && replay.Card > 0) return replay.Card;
          }
          else if (key != 0) _frame = (_frame + 1) % 8;
          _ui.DelayClock(StepClock);
        }
        else
        {
          // Standing still, or keypad 5, forgets the last direction.
          if (!keyTaken || key == 0x4C35) Memory.StepDirection = 0;
          _direction = Memory.StepDirection;
          if (key != 0 || !keyTaken) _frame = (_frame + 1) % 8;
          _ui.DelayClock(StepClock);
        }
      }
      else
      {
        var step = MoveOnce(state, travel, dx, dy);
        if (step.Outcome == StepOutcome.Blocked)
        {
          // The step was blocked; the mouse target is dropped.
          target = null;
        }
        else if (step.Outcome is StepOutcome.Arrived or StepOutcome.Encounter && step.Card > 0) return step.Card;
        _ui.DelayClock(StepClock);
      }
    }
  }

  /// <summary>Frees the map buffers and asks whether to quit; a yes ends the game.</summary>
  private void MapQuit(GameState state)
  {
    // _buffersFreed stays set even after a no. The next sheet, camp or exit from the map then ends
    // the program unless FixMapQuitFreedBuffers is set.
    FreeBuffer(state, "M");
    _buffersFreed = true;
    if (new MessageBox(_ui).Ask("Quit to DOS?")) throw new QuitGameException();
  }

  /// <summary>Freeing buffers that the quit prompt has already freed ends the program, unless the
  /// behaviour fix is on.</summary>
  private void FreeBuffer(GameState state, string name)
  {
    if (_buffersFreed && !state.Behaviour.FixMapQuitFreedBuffers) throw new ProgramExitException(name + " - Buffer dealloc error", 0);
  }

  /// <summary>The callback invoked when the player opens a character's sheet from the party panel.</summary>
  public Action<int>? CharacterSheet { get; init; }
  public Action<int>? Camp { get; init; }

  /// <summary>A click on a party seat frees the buffers, opens that character's sheet and restores
  /// the map palette afterwards.</summary>
  private void OpenSheet(GameState state, int member)
  {
    // An empty or absent seat is ignored and frees nothing.
    if (member >= state.Party.Members.Count || !state.Party.Members[member].IsPresent) return;
    FreeBuffer(state, "S");
    CharacterSheet?.Invoke(member);
    UseMapPalette(state);
  }


  /// <summary>Rests in place, one travel step per pass, until a key or a mouse button is pressed or a
  /// step does not end in a plain walk.</summary>
  private int? Rest(GameState state, OverlandTravel travel)
  {
    _frame = 0;
    state.MapLeaveMode = 1;
    // The leave mode goes back to 3 on every exit.
    try { return RestLoop(state, travel); } finally { state.MapLeaveMode = 3; }
  }

  private int? RestLoop(GameState state, OverlandTravel travel)
  {
    // KeyWaiting does not take the key, so the key that ends the rest is read by the map loop.
    while (!_ui.KeyWaiting)
    {
      // Any mouse button ends the rest.
      if (_ui.Mouse.Buttons != MouseButtons.None) return null;
      _ui.DelayClock(RestMilliseconds);
      var step = travel.Step(_x, _y);
      Trace?.Invoke($"rest step -> {step.Outcome}");
      state.MapLeaveMode = 3;
      // A step that is not a walk ends the rest. Its card is handed back only if it is positive.
      if (step.Outcome != StepOutcome.Walked) return step.Card > 0 ? step.Card : null;
      _direction = WaitingDirection;
      Draw(state);
      _frame = (_frame + 1) % 8;
      // Each pass waits twice, so a rest step takes 150 ms.
      _ui.DelayClock(RestMilliseconds);
    }
    return null;
  }

  /// <summary>Camps on the map: the camp callback gets the watch for the cell under the party, and an
  /// ambush in camp hands back its card.</summary>
  private int? CampOnTheMap(GameState state, OverlandTravel travel)
  {
    FreeBuffer(state, "S");
    var (column, row) = CellBuffer.MarkerCell(_x - _originX, _y - _originY, _viewTop, _viewRows);
    Camp?.Invoke(_map.Buffer.CampWatch(state.Party.Members.Count, column, row));
    UseMapPalette(state);
    return travel.AmbushInCamp() is { } card && card > 0 ? card : null;
  }

  // F7, or the A key; F8, or the C key.
  private static bool IsRestKey(int key) => key == 0x4100 || (Keys.IsLetter(key, 'a') && key >> 8 == 0x1E);
  private static bool IsCampKey(int key) => key == 0x4200 || (Keys.IsLetter(key, 'c') && key >> 8 == 0x2E);

  /// <summary>The coordinate line: the map cell under the party, with every other row shifted by half
  /// a cell.</summary>
  private string CoordinateText()
  {
    // Rows are four pixels. For example, _y 85 gives row 24, an even row, so x uses +9. Odd rows
    // use +17, which is half a cell further.
    int y = (_y + 11) / 4;
    int x = (y - 1) % 2 != 0 ? (_x + 9) / 16 
                           : (_x + 17) / 16;
    return $"character X:{x:00} Y:{y:00}";
  }

  // ------------------------------------------------------------------
  // One step
  // ------------------------------------------------------------------

  /// <summary>Moves the party one pixel in the given direction, kept inside the view, and hands the
  /// step to the travel rules; only a plain walk moves the party and scrolls the view.</summary>
  private StepResult MoveOnce(GameState state, OverlandTravel travel, int dx, int dy)
  {
    int x = _x + dx;
    int y = _y;
    // Keeps the party 11 to 247 pixels from the left of the view (the area is 260 wide). The
    // vertical limit below is 13 to 177.
    if (dx < 0) x = _originX + Math.Max(x - _originX, 11);
    else if (dx > 0) x = _originX + Math.Min(x - _originX, 247);

    if (dy != 0)
    {
      // The toggle comes before the test, and Memory outlives one Travel call. A diagonal
      // therefore climbs half as fast as it goes sideways.
      Memory.VerticalStep = !Memory.VerticalStep;
      // The party moves vertically only on every second step.
      if (!Memory.VerticalStep)
      {
        y += dy;
        y = dy < 0 ? _originY + Math.Max(y - _originY, 13) : _originY + Math.Min(y - _originY, 177);
      }
    }

    _direction = DirectionNumber(dx, dy);
    _frame = (_frame + 1) % 8;

    // The rules see the candidate position. _x and _y are committed only on a walk.
    var result = travel.Step(x, y);
    // A step that is not a plain walk forgets the direction.
    Memory.StepDirection = result.Outcome == StepOutcome.Walked ? _direction : 0;
    Trace?.Invoke($"step d={dx},{dy} view {x - _originX},{y - _originY} col {_viewColumn} top {_viewTop} rows {_viewRows} cell {state.MapPosition.X},{state.MapPosition.Y} -> {result.Outcome}");
    if (result.Outcome == StepOutcome.Walked)
    {
      _x = x;
      _y = y;
      Scroll();
    }
    return result;
  }

  // ------------------------------------------------------------------
  // Placing the party and the view
  // ------------------------------------------------------------------
  private void PlaceParty(GameState state)
  {
    int column = state.MapPosition.X;
    int tolerance;
    int row = state.MapPosition.Y;
    tolerance = column;
    state.CurrentLocation = -1;
    int top = Math.Max(row / 100 - 1, 0) * 100;
    int column0 = row - top - 16;
    int chRow = 64;
    // The top moves in steps of 24 rows until the party's row is at most 99 rows below it. For
    // example, row 250 ends with top 172 and 62 view rows.
    while (column0 > 83)
    {
      top += 24;
      column0 = row - top - 16;
    }
    // Pinned at top Height - 131, the 83 view rows leave exactly 48 rows to the bottom of the map.
    if (_map.Height - top - 48 < column0)
    {
      chRow = (top - _map.Height + column0 + 64) * 4;
      top = _map.Height - 131;
      column0 = 83;
    }
    // Above the 16th row the view stays at row 0, and the party stands 4 pixels higher a row.
    chRow += Math.Min(column0, 0) * 4;
    column0 = Math.Max(column0, 0);
    int chX = 130;
    int west = tolerance - 8;
    if (west > _map.Width - 17)
    {
      // 402 is 130 plus 17 columns of 16 pixels. For example, on a map 100 wide, column 95 gives
      // west 87, a view at column 83, and the party at 194.
      chX = (west - _map.Width) * 16 + 402;
      west = _map.Width - 17;
    }
    else if (west <= 0)
    {
      chX = 130 + west * 16;
      west = 0;
    }
    _viewColumn = west;
    _viewTop = top;
    _viewRows = column0;
    _x = _originX + chX;
    _y = _originY + chRow;
    var (px, py) = WorldMap.CellAt(_x, _y);
    state.MapPosition = new MapPosition(px, py);
    _frame = 0;
    _direction = 0;
  }

  /// <summary>Scrolls the view by eight columns or twenty-three rows when the party nears an edge of
  /// the map area, and loads new map rows when the view leaves the rows in memory.</summary>
  private void Scroll()
  {
    int tolerance = _x - _originX;
    int column = _y - _originY;
    int west = _viewColumn, top = _viewTop, rows = _viewRows;
    int oldRows = rows;

    // Vertical scroll
    if (column < 20 || column > 170)
    {
      // Twenty-three rows are 92 pixels, so the party is moved back 92 pixels to stay on the same
      // map spot.
      _viewRows += column < 20 ? -23 : 23;
      if (_map.Height - _viewTop - 48 <= _viewRows)
      {
        _viewTop = _map.Height - 131;
        if (_viewTop != top) _map.Rows.Load(_viewTop, top);
        _viewRows = _map.Height - _viewTop - 48;
        // Four pixels for each row top + rows moved, so the party stays on the same map spot.
        column += (top + oldRows - _viewTop - _viewRows) * 4;
      }
      else if (_viewRows > 83)
      {
        _viewTop = _viewTop + 196 >= _map.Height ? _map.Height - 131 : _viewTop + 65;
        if (_viewTop != top)
        {
          _map.Rows.Load(_viewTop, top);
          // Moving the rows by the amount the top moved keeps top + rows, and so _originY, where
          // the scroll left it.
          _viewRows += top - _viewTop;
          column += column < 20 ? 92 : -92;
        }
        _viewRows = Math.Min(_viewRows, 83);
      }
      else if (_viewRows <= 1)
      {
        _viewTop = _viewTop <= 65 ? 0 : _viewTop - 65;
        if (_viewTop != top)
        {
          _map.Rows.Load(_viewTop, top);
          _viewRows += top - _viewTop;
          column += column < 20 ? 92 : -92;
        }
        if (_viewRows <= 1) { _viewRows = 1; column += (oldRows - 1) * 4; }
      }
      else column += column < 20 ? 92 : -92;
    }
    // Horizontal scroll
    if (tolerance < 20 || tolerance > 226)
    {
      // Eight columns are 128 pixels, hence the ±128 below.
      _viewColumn += tolerance < 20 ? -8 : 8;
      if (_map.Width - 17 < _viewColumn)
      {
        _viewColumn = _map.Width - 17;
        // At the right edge the view moves by fewer columns. For example, from column 80 on a map
        // 100 wide it moves 3 columns, and the party moves 48 pixels.
        tolerance += (west - _viewColumn) * 16;
      }
      else if (_viewColumn <= 0)
      {
        _viewColumn = 0;
        tolerance += west * 16;
      }
      else
        tolerance += tolerance < 20 ? 128 : -128;
    }
    _x = _originX + tolerance;
    _y = _originY + column;
    _mapDirty |= _viewColumn != west || _viewRows != oldRows || _viewTop != top;
  }

  private void Draw(GameState state)
  {
    var canvas = _ui.Canvas;
    int bottom = _viewTop + _viewRows;
    if (_mapDirty)
    {
      _mapDirty = false;
      // The header picture is optional.
      _page.DrawMap(_map, _pictures!, _viewColumn, _viewTop, _viewRows, (byte)_background, _ui.Assets.PictureExists("mapheada") ? _ui.Assets.Picture("mapheada").Image : null, Clock(state));
    }
    // The party is drawn every pass, but the map only when it is dirty.
    _page.DrawParty(_pictures!, bottom, _x - _originX, _y - _originY, _direction, _frame, (byte)_background);
    _page.CopyTo(canvas);
    _panel.Draw(canvas, state.Party);
    if (_coordinates.Length > 0) _ui.Text.Draw(canvas, 88, 31, _coordinates, 15, int.MaxValue);
  }

  /// <summary>The clock picture for the current hour, in steps of three hours.</summary>
  private IndexedImage? Clock(GameState state)
  {
    // Hour 14 gives mapbrs12 and hour 5 gives mapbrs03. A missing picture gives no clock.
    string name = $"mapbrs{state.Date.Hour / 3 * 3:00}";
    return _ui.Assets.PictureExists(name) ? _ui.Assets.Picture(name).Image : null;
  }

  /// <summary>Takes the map icons' palette, tints it for the season and has the map drawn again.</summary>
  private void UseMapPalette(GameState state)
  {
    _mapDirty = true;
    _ui.Canvas.UsePalette(_ui.Assets.Picture("mapicons"));
    ApplySeason(state);
  }

  private void ApplySeason(GameState state)
  {
    var applied = SeasonPalette.Apply(new CanvasPaletteBytes(_ui.Canvas), (int)state.Date.Month, (int)state.Date.Day);
    _background = applied.Background;
  }

  /// <summary>Shows a map message in a framed box until a key or a mouse button is pressed, then
  /// restores what the box covered.</summary>
  private void ShowMapMessage(int message)
  {
    var canvas = _ui.Canvas;
    // Saved first so that Restore brings back what the box covers. The border lines are at y 50
    // and 164 and at x 100 and 279, the last row and column of the 180×115 box.
    var message_box = canvas.Save(100, 50, 180, 115);
    canvas.Fill(100, 50, 180, 115, 7);
    canvas.Fill(100, 50, 180, 1, 8);
    canvas.Fill(100, 164, 180, 1, 8);
    canvas.Fill(100, 50, 1, 115, 8);
    canvas.Fill(279, 50, 1, 115, 8);
    var text = MapMessageText(message);
    if (text.Length > 0) new CardTextLayout(_ui.Text).Draw(canvas, text, 105, 55, 170, new() { Color = 0, Leading = 0 });
    PlayerAction action;
    // Only a key or a click closes the box. Mouse movement alone does not.
    do action = _ui.WaitForAction(); while (!action.IsKey && action.Click == MouseButtons.None);
    canvas.Restore(message_box);
  }

  private byte[] MapMessageText(int message)
  {
    if (!_ui.Assets.Files.Exists("DARKLAND.MSG")) return Array.Empty<byte>();
    byte[] file = _ui.Assets.Files.Read("DARKLAND.MSG");
    // Records are 400 bytes from offset 1, so message 2 starts at byte 801. Text stops at a zero
    // byte, 400 bytes or the end of the file.
    int record = 1 + message * 400;
    if (message < 0 || record >= file.Length) return Array.Empty<byte>();
    int length = 0;
    while (length < 400 && record + length < file.Length && file[record + length] != 0) length++;
    return file[record..(record + length)];
  }

  private void LoadPictures()
  {
    _pictures ??= new(_ui.Assets.Picture("mapicons").Image, _ui.Assets.Picture("mapicon2").Image, _ui.Assets.Picture("charicon").Image);
  }

  // ------------------------------------------------------------------
  // Keys
  // ------------------------------------------------------------------

  /// <summary>The key an arrow produces while it is being held.</summary>
  public static int? HeldKey(int x, int y, bool enter) => (x, y, enter) switch
  {
    (< 0, < 0, _) => 0x4700,     // home
    (< 0, > 0, _) => 0x4F00,     // end
    (< 0, 0, _) => 0x4B00,       // left
    (> 0, < 0, _) => 0x4900,     // page up
    (> 0, > 0, _) => 0x5100,     // page down
    (> 0, 0, _) => 0x4D00,       // right
    (0, < 0, _) => 0x4800,       // up
    (0, > 0, _) => 0x5000,       // down
    (_, _, true) => 0x1C0D,      // enter
    _ => null,
  };

  /// <summary>The direction a step's key points in.</summary>
  private static (int X, int Y) DirectionOf(int key) => key switch
  {
    0x4D00 => (1, 0), 0x4B00 => (-1, 0), 0x4800 => (0, -1), 0x5000 => (0, 1),
    0x4900 => (1, -1), 0x4700 => (-1, -1), 0x5100 => (1, 1), 0x4F00 => (-1, 1),
    _ => (0, 0),
  };

  /// <summary>One pixel toward the mouse target on each axis.</summary>
  private (int X, int Y) TowardTarget((int X, int Y)? target)
  {
    if (target is not { } to) return (0, 0);
    // Math.Sign moves one pixel on each axis. The path runs diagonally until one axis matches,
    // then straight.
    return (Math.Sign(to.X - (_x - _originX)), Math.Sign(to.Y - (_y - _originY)));
  }

  /// <summary>Facing numbers clockwise from north: 1 north, 3 east, 5 south, 7 west, the even numbers
  /// the diagonals between them.</summary>
  private static int DirectionNumber(int dx, int dy) => (dx, dy) switch
  {
    (0, -1) => 1,
    (1, -1) => 2,
    (1, 0) => 3,
    (1, 1) => 4,
    (0, 1) => 5,
    (-1, 1) => 6,
    (-1, 0) => 7,
    (-1, -1) => 8,
    _ => 0,
  };

  /// <summary>Writes every step to the console when JALLEREN_TRACE_MAP is set.</summary>
  public static Action<string>? Trace { get; set; } = Environment.GetEnvironmentVariable("JALLEREN_TRACE_MAP") is not null ? Console.WriteLine : null;

  /// <summary>Lets the seasonal palette write straight into the screen's palette.</summary>
  public sealed class CanvasPaletteBytes(Canvas canvas) : SeasonPalette.IPaletteBytes
  {
    public const int ColoursAt = 6;

    /// <summary>One palette entry packs the three six-bit colour bytes of a colour, one byte each.</summary>
    public int this[int offset]
    {
      // The entry index is (offset - 6) / 3, and the chosen byte is shifted down and cut to six
      // bits. For example, offset 10 reads the middle byte of entry 1.
      get => (int)(canvas.Screen.Palette[(offset - ColoursAt) / 3] >> ShiftOf(offset) & 0xff) >> 2;
      set
      {
        int entry = (offset - ColoursAt) / 3;
        int shift = ShiftOf(offset);
        // The six-bit value is widened to eight bits and stored in its own byte of the entry.
        uint byVga = (uint)((value << 2 | value >> 4) & 0xff) << shift;
        // Only the byte at the shift is replaced and the other two are kept. For example, 63 is
        // stored as 0xFF and 32 as 0x82.
        canvas.Screen.Palette[entry] = canvas.Screen.Palette[entry] & ~(0xffu << shift) | byVga;
      }
    }

    /// <summary>
    /// Offsets 6, 7 and 8 fill entry 0 at shifts 16, 8 and 0, and offset 9 starts entry 1.
    /// </summary>
    private static int ShiftOf(int offset) => ((offset - ColoursAt) % 3) switch { 0 => 16, 1 => 8, _ => 0 };
  }
}
