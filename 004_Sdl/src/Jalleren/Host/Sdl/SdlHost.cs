using System.Diagnostics;
using System.Runtime.InteropServices;
using Jalleren.DevConsole;
using Jalleren.Platform;
using Jalleren.Rendering;

namespace Jalleren.Host.Sdl;

/// <summary>
/// One SDL window that is all three platform interfaces: the 320×200 picture is uploaded
/// as an ARGB texture, the keyboard is narrated as the XT translator did, and the
/// mouse is tracked from the pump.
/// </summary>
internal sealed class SdlHost : IHost, IVideo, IInput, IDisposable
{
    public IAudio Audio { get; set; } = new SilentAudio();
    public IClock Clock { get; } = new SystemClock();
    public TextFont TextFont { get; set; } = TextFont.FromEnvironment(null);

    /// <summary>The text screen's raster in pixels.</summary>
    private const int TextWidth = 720, TextHeight = 400;

    private nint _window;
    private nint _renderer;
    private nint _texture;
    private nint _textTexture;
    private readonly int[] _argb = new int[Screen.Width * Screen.Height];
    private readonly int[] _textArgb = new int[TextWidth * TextHeight];
    private SdlNative.SdlRect _viewport;
    private SdlNative.SdlRect _textViewport;
    private PictureSampling _sampling;
    private bool _shift;

    /// <summary>
    /// Where the pointer starts on the 320×200 picture — its centre.
    /// </summary>
    internal const int StartX = 160, StartY = 100;
    private MouseState _mouse = new(StartX, StartY, 0);
    private readonly PcKeyboard _keyboard = new();
    private readonly Stopwatch _keyClock = Stopwatch.StartNew();
    private IGameTimer? _timer;
    private IPictureFilterRenderer _filter = null!;
    private bool _framePresented;
    private bool _showingText;
    private HdFrame? _hdFrame;
    private readonly Dictionary<RgbaImage, (nint Texture, int Version)> _hdTextures = new();

    private readonly string _title;
    private bool _gpu;

    public SdlHost(string title, int width = 720, int height = 400, bool fullscreen = false,
        bool frameless = false, bool gpu = false)
    {
        if (!SdlNative.SDL_Init(SdlNative.SDL_INIT_VIDEO | SdlNative.SDL_INIT_EVENTS))
            throw new SdlHostException("SDL_Init failed: " + SdlNative.GetErrorText());
        SdlNative.SDL_SetHint("SDL_KEYCODE_OPTIONS", "none");
        _title = title;
        Open(width, height, fullscreen, frameless, gpu, false);
    }

    /// <summary>Open the window at its stored, logical size, centred on the given display.</summary>
    private void Open(int width, int height, bool fullscreen, bool frameless, bool gpu, bool hidden,
        uint display = 0)
    {
        _gpu = gpu;
        // A fullscreen window is not scaled. Display 0 means none was given, so the primary
        // display's scale is used.
        float scale = fullscreen ? 1f : WindowScale(display != 0 ? display : SdlNative.SDL_GetPrimaryDisplay()); // a fullscreen window keeps its own size
        _window = SdlNative.CreateCentredWindow(_title, Scaled(width, scale), Scaled(height, scale),
            SdlNative.SDL_WINDOW_RESIZABLE
            | SdlNative.SDL_WINDOW_HIGH_PIXEL_DENSITY
            | (fullscreen ? SdlNative.SDL_WINDOW_FULLSCREEN : 0)
            | (frameless ? SdlNative.SDL_WINDOW_BORDERLESS : 0)
            | (hidden ? SdlNative.SDL_WINDOW_HIDDEN : 0), display);
        if (_window == nint.Zero)
            throw new SdlHostException("SDL_CreateWindow failed: " + SdlNative.GetErrorText());

        // Fallback order: the GPU renderer when asked for, then SDL's default, then software; only
        // when all three fail does Open throw.
        _renderer = gpu ? GpuRenderer(_window) : nint.Zero;
        if (_renderer == nint.Zero) _renderer = SdlNative.SDL_CreateRenderer(_window, null);
        if (_renderer == nint.Zero) _renderer = SdlNative.SDL_CreateRenderer(_window, "software");
        if (_renderer == nint.Zero) throw new SdlHostException("SDL_CreateRenderer failed: " + SdlNative.GetErrorText());
        _sampling = IsSoftware(_renderer)
            ? PictureSampling.SdlSoftware // SDL's software renderer has no texture filtering at all
            : PictureSampling.Centre;
        // VSync is switched on only for hardware renderers.
        if (_sampling != PictureSampling.SdlSoftware) SdlNative.SDL_SetRenderVSync(_renderer, 1);
        _texture = SdlNative.SDL_CreateTexture(_renderer, SdlNative.SDL_PIXELFORMAT_ARGB8888,
            SdlNative.SDL_TEXTUREACCESS_STREAMING, Screen.Width, Screen.Height);
        SdlNative.SDL_SetTextureScaleMode(_texture, SdlNative.SDL_SCALEMODE_NEAREST);
        SdlNative.SDL_SetTextureBlendMode(_texture, SdlNative.SDL_BLENDMODE_NONE);
        // The system pointer stays hidden until ShowPointer turns it on.
        SdlNative.SDL_HideCursor();

        // The shader filter when the renderer can run it, SDL's own drawing otherwise.
        _filter = SdlShaderPictureFilter.Create(_renderer, System.Console.Error.WriteLine)
                  ?? new SdlPictureFilter(_renderer);
        if (gpu) System.Console.Error.WriteLine($"Picture filters: {_filter.Kind} on SDL's {RendererName} renderer"
                                        + (GpuDriver is { } driver ? $" ({driver})" : ""));
        UpdateViewport();
    }

    /// <summary>
    /// Swap the window and its renderer without losing the picture filter's settings. The new
    /// window is opened hidden on the old one's display and cleared; only then is the old one
    /// hidden, the new one shown and raised, and the old one destroyed.
    /// </summary>
    internal void Reopen(int width, int height, bool fullscreen, bool frameless, bool gpu)
    {
        var oldWindow = _window;
        uint display = SdlNative.SDL_GetDisplayForWindow(oldWindow); // before the old window or renderer goes
        // Read before ReleaseRendering disposes the filter renderer that holds them.
        PictureFilter filter = _filter.Filter;
        bool curvature = _filter.Curvature;
        Clear();                                                     // the OLD picture, while it is still up
        Console?.ReleaseFont();                                      // its device is about to go
        Corner?.ReleaseFont();
        ReleaseRendering();                                          // the filter renderer, the textures, the device's state
        SdlNative.SDL_DestroyRenderer(_renderer);                    // its textures go with it
        Open(width, height, fullscreen, frameless, gpu, hidden: true, display: display);
        // The new filter renderer starts with its defaults until these are copied in.
        _filter.Filter = filter; _filter.Curvature = curvature;      // the settings survive the new window
        Clear();
        SdlNative.SDL_HideWindow(oldWindow);                         // hidden BEFORE it is destroyed
        SdlNative.SDL_ShowWindow(_window);
        SdlNative.SDL_RaiseWindow(_window);
        SdlNative.SDL_DestroyWindow(oldWindow);

        // Waits for the new window's size and fullscreen state to settle, so UpdateViewport reads
        // the final output size.
        SdlNative.SDL_SyncWindow(_window);
        UpdateViewport();
        Clear();
    }

    internal bool Gpu => _gpu;

    /// <summary>The picture filter renderer, its game texture, and any uploaded HD textures — every
    /// object that belongs to the current renderer rather than to the window.</summary>
    private void ReleaseRendering()
    {
        // Everything here belongs to the current renderer, so it must be released before that
        // renderer is destroyed.
        foreach (var texture in _hdTextures.Values) SdlNative.SDL_DestroyTexture(texture.Texture);
        _hdTextures.Clear();
        _hdFrame = null;
        _filter.Dispose();
        SdlNative.SDL_DestroyTexture(_texture);
        if (_textTexture != nint.Zero)
        {
            SdlNative.SDL_DestroyTexture(_textTexture);
            // Reset so PresentText creates it again on whichever renderer comes next.
            _textTexture = nint.Zero;
        }
    }

    public IVideo Video => this;
    public IInput Input => this;
    public IGameTimer Timer
    {
        // Created on first use from Clock unless a timer was set first.
        get => _timer ??= new ClockGameTimer(Clock);
        set => _timer = value;
    }

    public bool QuitRequested { get; private set; }

    /// <summary>The console overlay this host draws over the picture and feeds keys to.</summary>
    public ConsoleOverlay? Console { get; set; }
    /// <summary>Ctrl+F12 — what it triggers.</summary>
    public Action? ReportRequested { get; set; }
    /// <summary>The corner text drawn over every frame.</summary>
    public CornerText? Corner { get; set; }

    /// <summary>
    /// The HD drawing layer. Null means the plain path in Present: one 320x200 texture through
    /// the picture filter.
    /// </summary>
    public HdRenderer? Renderer { get; set; }

    /// <summary>The current picture filter; one that needs a shader is reported when the
    /// renderer has none.</summary>
    public PictureFilter Filter
    {
        get => _filter.Filter;
        set
        {
            _filter.Filter = value;
            // The setting is kept as asked; the message only reports that a filter needing shaders
            // is drawn without them.
            if (PictureFilters.NeedsShader(value) && _filter.Kind != "shaders")
                System.Console.Error.WriteLine($"Picture filters: {PictureFilters.Label(value)} needs the GPU renderer's shader; "
                                               + $"drawn as {PictureFilters.Label(PictureFilters.WithoutShader(value))}");
        }
    }

    /// <summary>CRT curvature — a preference, applied to whichever filter is current.</summary>
    public bool Curvature { get => _filter.Curvature; set => _filter.Curvature = value; }

    internal string FilterKind => _filter.Kind;
    /// <summary>The shader filter's driver line, or null when the filter is not the shader one.</summary>
    internal string? GpuDriver => (_filter as SdlShaderPictureFilter)?.Driver;
    /// <summary>SDL's active renderer driver name ("direct3d12", "vulkan", "software", ...).</summary>
    internal string RendererName => Marshal.PtrToStringUTF8(SdlNative.SDL_GetRendererName(_renderer)) ?? "";

    /// <summary>
    /// SDL's "gpu" renderer with DXIL shaders, and SPIR-V ones too when the SPIR-V shader is
    /// embedded, or zero when it cannot start — the caller then takes SDL's own choice.
    /// </summary>
    private static nint GpuRenderer(nint window)
    {
        uint properties = SdlNative.SDL_CreateProperties();
        SdlNative.SDL_SetStringProperty(properties, SdlNative.SDL_PROP_RENDERER_CREATE_NAME_STRING, "gpu");
        SdlNative.SDL_SetPointerProperty(properties, SdlNative.SDL_PROP_RENDERER_CREATE_WINDOW_POINTER, window);
        SdlNative.SDL_SetBooleanProperty(properties, SdlNative.SDL_PROP_RENDERER_CREATE_GPU_SHADERS_DXIL_BOOLEAN, true);
        // SPIR-V is offered only when its shader is embedded; DXIL is always offered.
        if (typeof(SdlHost).Assembly.GetManifestResourceInfo("Jalleren.Host.Sdl.Shaders.picture.frag.spv") is not null)
            SdlNative.SDL_SetBooleanProperty(properties, SdlNative.SDL_PROP_RENDERER_CREATE_GPU_SHADERS_SPIRV_BOOLEAN, true);
        nint renderer = SdlNative.SDL_CreateRendererWithProperties(properties);
        // The property set is only needed to create the renderer and is destroyed whether creation
        // worked or not.
        SdlNative.SDL_DestroyProperties(properties);
        if (renderer == nint.Zero)
            System.Console.Error.WriteLine("Picture filters: SDL's GPU renderer could not start (" + SdlNative.GetErrorText() + "); SDL's own choice instead");
        return renderer;
    }

    public MouseState Mouse => _mouse;
    public bool PointerInWindow => _pointerInWindow;

    /// <summary>
    /// Whether a window-space point lies inside the window.
    /// </summary>
    private bool InWindow(int windowX, int windowY)
    {
        SdlNative.SDL_GetWindowSize(_window, out var width, out var height);
        // Half-open bounds: x = width is already outside.
        return windowX >= 0 && windowY >= 0 && windowX < width && windowY < height;
    }

    /// <summary>
    /// Whether a selection list is on screen — only then does the wheel turn into arrow keys.
    /// </summary>
    public bool SelectionListActive { get; set; }

    public bool ShiftHeld => _shift;
    private bool _pointerInWindow = true;

    /// <summary>
    /// Whether one mouse wheel tick over a selection list is one Up or Down arrow key.
    /// </summary>
    public bool MouseWheelArrows { get; set; } = true;

    // parked across frames: a fractional reading is not a tick yet (see WheelTicks)
    private float _wheel;

    /// <summary>The mouse wheel's reading in whole ticks; the fraction left over waits for
    /// the next reading.</summary>
    private int WheelTicks(float y)
    {
        _wheel += y;
        int whole = (int)_wheel;
        // The cast truncates toward zero, so the fraction keeps its sign. Three readings of 0.4
        // give 0, 0, then 1 tick with 0.2 left over; a reading of -1.3 gives -1 with -0.3 left
        // over.
        _wheel -= whole;   // what rounds to nothing this tick waits for the next one, not for ever
        return whole;
    }

    /// <summary>The wheel's ticks as arrow key taps — the sign turned for a flipped wheel,
    /// at most five either way.</summary>
    internal static int WheelTaps(int y, uint direction)
    {
        int taps = direction == SdlNative.SDL_MOUSEWHEEL_FLIPPED ? -y : y;
        // A reading of 12 ticks gives 5 taps, and -9 gives -5.
        return Math.Clamp(taps, -5, 5);
    }

    private void Wheel(int taps)
    {
        // The ticks were already taken from _wheel, so a disabled wheel or an inactive list drops
        // them rather than saving them up.
        if (!MouseWheelArrows || !SelectionListActive || taps == 0) return;
        var (key, scan, sdlScan) = WheelKey(taps > 0);
        for (int i = 0; i < Math.Abs(taps); i++)
            wheelOne(key, scan, sdlScan);

        void wheelOne(int key, int scan, int sdlScan)
        {
            _keyboard.KeyDown(key, scan, sdlScan, _keyClock.Elapsed.TotalMilliseconds);
            _keyboard.KeyUp(scan, sdlScan);
        }
    }

    /// <summary>The arrow key a wheel tick stands for: its BIOS key code, its PC scan code
    /// and its SDL scan code.</summary>
    internal static (int Key, int Scan, int SdlScan) WheelKey(bool up) =>
        up ? (0x4800, 72, SdlNative.SDL_SCANCODE_UP) : (0x5000, 80, SdlNative.SDL_SCANCODE_DOWN);

    /// <summary>One game-key transition in the order the keys happened.</summary>
    public bool TryReadKeyTransition(out int scanCode, out bool released) => _keyboard.TryReadTransition(out scanCode, out released);

    /// <summary>The shifted key of a scan code while Shift is held, 0 otherwise.</summary>
    private static int ShiftedKey(int scancode, int mod)
    {
        if ((mod & SdlNative.SDL_KMOD_SHIFT) == 0) return 0;
        // Always asks with left Shift, for the layout's shifted key of that scan code, whichever
        // Shift is down.
        return SdlNative.SDL_GetKeyFromScancode(scancode, SdlNative.SDL_KMOD_LSHIFT, false);
    }

    /// <summary>The PC XT scan code of a navigation, keypad or punctuation key — the numpad
    /// keys share the arrow keys' codes. 0 for anything else.</summary>
    private static int PcScanCode(int sdlScancode) => sdlScancode switch
    {
            SdlNative.SDL_SCANCODE_UP or SdlNative.SDL_SCANCODE_KP_8 => 72,
            SdlNative.SDL_SCANCODE_DOWN or SdlNative.SDL_SCANCODE_KP_2 => 80,
            SdlNative.SDL_SCANCODE_LEFT or SdlNative.SDL_SCANCODE_KP_4 => 75,
            SdlNative.SDL_SCANCODE_RIGHT or SdlNative.SDL_SCANCODE_KP_6 => 77,
            SdlNative.SDL_SCANCODE_HOME or SdlNative.SDL_SCANCODE_KP_7 => 71,
            SdlNative.SDL_SCANCODE_END or SdlNative.SDL_SCANCODE_KP_1 => 79,
            SdlNative.SDL_SCANCODE_PAGEUP or SdlNative.SDL_SCANCODE_KP_9 => 73,
            SdlNative.SDL_SCANCODE_PAGEDOWN or SdlNative.SDL_SCANCODE_KP_3 => 81,
            SdlNative.SDL_SCANCODE_KP_5 => 76,
            SdlNative.SDL_SCANCODE_KP_MINUS => 74,
            SdlNative.SDL_SCANCODE_KP_PLUS => 78,
            SdlNative.SDL_SCANCODE_GRAVE => 41,
            SdlNative.SDL_SCANCODE_BACKSLASH => 43,
            _ => 0
        };

    public bool CtrlHeld => (SdlNative.SDL_GetModState() & SdlNative.SDL_KMOD_CTRL) != 0;

    /// <summary>
    /// A Ctrl+Break since the last ask.
    /// </summary>
    public bool TakeCtrlBreak() => _keyboard.TakeCtrlBreak();

    /// <summary>
    /// The Ctrl+Break make, however it is reported — as Pause with Ctrl held, or as the
    /// Cancel key.
    /// </summary>
    internal static bool IsCtrlBreak(int scancode, int mod) =>
        scancode == SdlNative.SDL_SCANCODE_PAUSE && (mod & SdlNative.SDL_KMOD_CTRL) != 0 || scancode == SdlNative.SDL_SCANCODE_CANCEL;

    /// <summary>Put the on-screen pointer at a point on the 320×200 picture, through the
    /// picture's 640×400 doubled grid.</summary>
    public void MovePointer(int x, int y)
    {
        SdlNative.SDL_GetWindowSize(_window, out int winW, out int winH);
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outW, out int outH);
        var g = Graphics;
        // Each picture pixel is the centre of its 2×2 cell on the 640×400 grid, scaled into the
        // viewport and then from output pixels back to window units. For example, x=160 with a
        // viewport at X 0 and width 1280 gives 321×1280/640 = 642 output pixels; with an output of
        // 2560 in a 1280-wide window, that becomes 321.
        int winX = (g.X + ((x * 2) + 1) * g.Width / 640) * winW / Math.Max(1, outW);
        // Same as X: (2y+1) on the 400-row grid, then output pixels to window units. Max(1) keeps
        // a zero-height output from dividing by zero.
        int winY = (g.Y + ((y * 2) + 1) * g.Height / 400) * winH / Math.Max(1, outH);
        SdlNative.SDL_WarpMouseInWindow(_window, winX, winY);
        // The pointer is stored clamped to 0..319 and 0..199, even when the warp target lies
        // outside the picture.
        _mouse = _mouse with { X = Math.Clamp(x, 0, Screen.Width - 1), Y = Math.Clamp(y, 0, Screen.Height - 1) };
    }

    public void Present(Screen screen)
    {
        if (Renderer is { } renderer)
        {
            PresentHd(screen, renderer);
            return;
        }

        byte[] pixels = screen.Pixels;
        uint[] palette = screen.Palette;
        // Each byte is a palette index. pixels must hold no more than Screen.Width×Screen.Height
        // entries, the size of _argb.
        for (int i = 0; i < pixels.Length; i++)
            _argb[i] = (int)palette[pixels[i]];

        // Pitch in bytes: four per ARGB8888 pixel, 1280 for a 320-pixel row.
        SdlNative.SDL_UpdateTexture(_texture, nint.Zero, _argb, Screen.Width * 4);
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        UpdateViewport();
        DrawFrame();
        _showingText = false;
        FinishFrame();
    }

    private void PresentHd(Screen screen, HdRenderer renderer)
    {
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        UpdateViewport();
        _hdFrame = renderer.Render(screen, Graphics);
        // The HD base image is uploaded with a pitch of Screen.Width×4, so it must have the
        // 320×200 picture's size.
        SdlNative.SDL_UpdateTexture(_texture, nint.Zero, _hdFrame.Base.Texture.Argb, Screen.Width * 4);
        DrawHdFrame(_hdFrame);
        _showingText = false;
        FinishFrame();
    }

    private void DrawHdFrame(HdFrame frame)
    {
        // Images are matched by reference, not by content.
        var used = new HashSet<RgbaImage>(ReferenceEqualityComparer.Instance);
        _filter.Begin(frame.Output, true);
        foreach (var item in frame.Items)
        {
            var destination = ToSdl(item.Destination);
            // The base item is drawn from the 320×200 texture PresentHd just filled, not from the
            // HD texture cache.
            if (ReferenceEquals(item, frame.Base))
            {
                _filter.DrawGame(_texture, Screen.Width, Screen.Height, item.Destination, usesAccess: false);
                continue;
            }
            used.Add(item.Texture);
            // Items without a placement go through the picture filter; placed ones are copied
            // straight, blended with alpha.
            if (item.Placement is null)
                _filter.DrawGame(HdTexture(item), item.Texture.Width, item.Texture.Height, item.Destination,
                    usesAccess: true);
            else
                SdlNative.RenderCopy(_renderer, HdTexture(item), destination);
        }
        _filter.Finish(frame.Output);
        // Textures of images not drawn in this frame are destroyed, so the cache holds only what
        // the last frame used. ToList takes a copy because the dictionary changes inside the loop.
        foreach (var image in _hdTextures.Keys.Where(image => !used.Contains(image)).ToList())
        {
            SdlNative.SDL_DestroyTexture(_hdTextures[image].Texture);
            _hdTextures.Remove(image);
        }
    }

    private unsafe nint HdTexture(DrawItem item)
    {
        var image = item.Texture;
        if (_hdTextures.TryGetValue(image, out var cached) && cached.Version == image.Version)
            return cached.Texture;
        // Zero when the image is not cached yet, since TryGetValue leaves cached at its default.
        // An existing texture is reused, so its blend and scale mode stay as first set.
        var texture = cached.Texture;
        if (texture == nint.Zero)
        {
            texture = SdlNative.SDL_CreateTexture(_renderer, SdlNative.SDL_PIXELFORMAT_ARGB8888,
                SdlNative.SDL_TEXTUREACCESS_STATIC, image.Width, image.Height);
            SdlNative.SDL_SetTextureBlendMode(texture, SdlNative.SDL_BLENDMODE_BLEND);
            SdlNative.SDL_SetTextureScaleMode(texture,
                item.Filter == DrawFilter.Nearest ? SdlNative.SDL_SCALEMODE_NEAREST : SdlNative.SDL_SCALEMODE_LINEAR);
        }
        // A partial upload needs the texture to exist and the image to be exactly one version past
        // the upload, because LastChange covers only the latest change. With version 5 cached,
        // image version 6 sends just the region; version 7 sends the whole image.
        if (cached.Texture != nint.Zero && cached.Version == image.Version - 1 && image.LastChange is var (x, y, width, height))
        {
            var updatedRegion = new SdlNative.SdlRect { X = x, Y = y, Width = width, Height = height };
            // The pointer is the region's first pixel, and the pitch stays a full image row, so
            // SDL steps over the columns outside the region.
            fixed (uint* pixel = &image.Argb[y * image.Width + x])
                SdlNative.SDL_UpdateTexture(texture, ref updatedRegion, (nint)pixel, image.Width * 4);
        }
        else
            SdlNative.SDL_UpdateTexture(texture, nint.Zero, image.Argb, image.Width * 4);
        _hdTextures[image] = (texture, image.Version);
        return texture;
    }

    private void FinishFrame()
    {
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outW, out int outH);
        // The corner text and, while it is open, the console are drawn over the picture.
        Corner?.Draw(_renderer, outW, outH);
        if (Console is { Console.IsOpen: true } overlay)
            overlay.Draw(_renderer, outW, outH);
        SdlNative.SDL_RenderPresent(_renderer);
        // Tells Pump the game presented during this pass, so it skips its own console redraw.
        _framePresented = true;
    }

    private void Redraw()
    {
        DrawLast();
        FinishFrame();
    }

    /// <summary>Clear and draw whatever was last rendered — the picture or the text screen —
    /// without presenting. Shared by <see cref="Redraw"/> and <see cref="ReadBack"/>.</summary>
    private void DrawLast()
    {
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        UpdateViewport();
        // After Reopen the text texture is gone, so this falls back to the picture until
        // PresentText draws again.
        if (_showingText && _textTexture != nint.Zero)
            SdlNative.RenderCopy(_renderer, _textTexture, _textViewport);
        else if (_hdFrame is not null)
        {
            // Laid out again for the current viewport, since the window may have changed size
            // since the frame was rendered.
            _hdFrame = HdRenderer.Relayout(_hdFrame, Graphics);
            DrawHdFrame(_hdFrame);
        }
        else
            DrawFrame();
    }

    private void DrawFrame()
    {
        _filter.Begin(Graphics, false);
        _filter.DrawGame(_texture, Screen.Width, Screen.Height, Graphics, usesAccess: false);
        _filter.Finish(Graphics);
    }

    internal PictureSampling Sampling => _sampling;
    internal (int Width, int Height) WindowSize
    {
        get { SdlNative.SDL_GetWindowSize(_window, out int w, out int h); return (w, h); }
    }

    /// <summary>
    /// Redraw the last frame and read back what the renderer's target holds, at the size it
    /// holds it.
    /// </summary>
    internal int[] ReadBack(out int width, out int height)
    {
        DrawLast();
        SdlNative.SDL_GetRenderOutputSize(_renderer, out width, out height);
        var pixels = new int[width * height];
        if (!SdlNative.ReadPixels(_renderer, pixels, width, height))
            throw new SdlHostException("SDL_RenderReadPixels failed: " + SdlNative.GetErrorText());
        return pixels;
    }

    public void PresentText(TextScreen screen)
    {
        if (_textTexture == nint.Zero)
        {
            _textTexture = SdlNative.SDL_CreateTexture(
                _renderer,
                SdlNative.SDL_PIXELFORMAT_ARGB8888,
                SdlNative.SDL_TEXTUREACCESS_STREAMING,
                TextWidth,
                TextHeight);
            SdlNative.SDL_SetTextureScaleMode(_textTexture, SdlNative.SDL_SCALEMODE_NEAREST);
            SdlNative.SDL_SetTextureBlendMode(_textTexture, SdlNative.SDL_BLENDMODE_NONE);
        }

        TextModeRaster.Render(screen, TextFont, Clock.Milliseconds,
            MemoryMarshal.Cast<int, uint>(_textArgb.AsSpan()));
        SdlNative.SDL_UpdateTexture(_textTexture, nint.Zero, _textArgb, TextWidth * 4);
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        SdlNative.SDL_RenderClear(_renderer);
        UpdateViewport();
        SdlNative.RenderCopy(_renderer, _textTexture, _textViewport);
        _showingText = true;
        FinishFrame();
    }

    // Buttons pressed and released within one pump pass: the release is applied at the start
    // of the next pass, so the press is seen at least once.
    private MouseButtons _releaseNextPump;

    public void Pump()
    {
        // A release held back from the last pass is applied before any new event, so a click
        // shorter than one pass is seen down for exactly one pass.
        if (_releaseNextPump != MouseButtons.None)
        {
            _mouse = _mouse with { Buttons = _mouse.Buttons & ~_releaseNextPump };
            _releaseNextPump = MouseButtons.None;
        }
        var pressedThisPass = MouseButtons.None;
        bool consoleToggledThisPump = false;
        while (SdlNative.SDL_PollEvent(out var e))
        {
            // Checked before the plain F11 test below, which ignores modifiers. Otherwise Ctrl+F11
            // would also toggle the console.
            if (IsNextFilterKey(e))
            {
                if (e.Keyboard.Repeat == 0) NextFilter();
                continue;
            }
            if (e.Type == SdlNative.SDL_EVENT_KEY_DOWN && e.Keyboard.Scancode == SdlNative.SDL_SCANCODE_F11 &&
                Console is not null)
            {
                if (e.Keyboard.Repeat == 0)
                {
                    SetConsoleOpen(!Console.Console.IsOpen);
                    consoleToggledThisPump = true;
                }
                continue;
            }
            if (e.Type == SdlNative.SDL_EVENT_KEY_DOWN && e.Keyboard.Scancode == SdlNative.SDL_SCANCODE_F12 &&
                (e.Keyboard.Mod & SdlNative.SDL_KMOD_CTRL) != 0 && ReportRequested is not null)
            {
                if (e.Keyboard.Repeat == 0) ReportRequested.Invoke();
                continue;
            }
            // The host keys above work whether or not the console is open. Events the console does
            // not take, such as quit, key up and the window's mouse enter or leave, fall through
            // to the game.
            if (Console is { Console.IsOpen: true } overlay && ConsoleEvent(e, consoleToggledThisPump))
                continue;
            switch (e.Type)
            {
                case SdlNative.SDL_EVENT_QUIT:
                    QuitRequested = true;
                    break;
                case SdlNative.SDL_EVENT_KEY_DOWN:
                    // Shift is read from each key event's modifiers, so it follows releases as
                    // well as presses.
                    _shift = (e.Keyboard.Mod & SdlNative.SDL_KMOD_SHIFT) != 0;
                    // OS auto-repeats are dropped; repeating comes from _keyboard, which Tick
                    // advances and StopRepeating halts.
                    if (e.Keyboard.Repeat == 0)
                    {
                        if (IsCtrlBreak(e.Keyboard.Scancode, e.Keyboard.Mod)) _keyboard.CtrlBreak();
                        else _keyboard.KeyDown(
                            SdlKeyMap.ToGameKey(e.Keyboard.Scancode, e.Keyboard.Key, e.Keyboard.Mod, ShiftedKey(e.Keyboard.Scancode, e.Keyboard.Mod)),
                            PcScanCode(e.Keyboard.Scancode),
                            e.Keyboard.Scancode,
                            _keyClock.Elapsed.TotalMilliseconds);
                    }
                    break;
                case SdlNative.SDL_EVENT_KEY_UP:
                    _shift = (e.Keyboard.Mod & SdlNative.SDL_KMOD_SHIFT) != 0;
                    // Releases are always passed on, including while the console is open, so a key
                    // held when it opened is not left down in the game.
                    _keyboard.KeyUp(PcScanCode(e.Keyboard.Scancode), e.Keyboard.Scancode);
                    break;
                case SdlNative.SDL_EVENT_MOUSE_WHEEL:
                    // Whole ticks first, then the flipped direction and the five-tap limit.
                    Wheel(WheelTaps(WheelTicks(e.Wheel.Y), e.Wheel.Direction));
                    break;
                case SdlNative.SDL_EVENT_MOUSE_MOTION:
                    _mouse = _mouse with
                    {
                        X = ToScreenX(Whole(e.Motion.X)),
                        Y = ToScreenY(Whole(e.Motion.Y))
                    };
                    // Position is updated even outside the window; only _pointerInWindow records
                    // that.
                    _pointerInWindow = InWindow(Whole(e.Motion.X), Whole(e.Motion.Y));
                    break;
                case SdlNative.SDL_EVENT_WINDOW_MOUSE_LEAVE:
                    _pointerInWindow = false;
                    break;
                case SdlNative.SDL_EVENT_WINDOW_MOUSE_ENTER:
                    // SDL's window-space coordinates may be fractional while the Graphics
                    // viewport is integral. Truncate, then map — never the reverse, because
                    // rounding before this conversion can cross a scaled pixel boundary.
                    SdlNative.SDL_GetMouseState(out float enteredX, out float enteredY);
                    _mouse = _mouse with
                    {
                        X = ToScreenX(Whole(enteredX)),
                        Y = ToScreenY(Whole(enteredY))
                    };
                    _pointerInWindow = true;
                    break;
                case SdlNative.SDL_EVENT_MOUSE_BUTTON_DOWN:
                case SdlNative.SDL_EVENT_MOUSE_BUTTON_UP:
                    // Other buttons map to None but still move the pointer to the event's
                    // position.
                    var button = e.Button.Button switch
                    { SdlNative.SDL_BUTTON_LEFT => MouseButtons.Left,
                      SdlNative.SDL_BUTTON_RIGHT => MouseButtons.Right,
                      _ => MouseButtons.None
                    };
                    var buttons = _mouse.Buttons;
                    if (e.Type == SdlNative.SDL_EVENT_MOUSE_BUTTON_DOWN)
                    {
                        buttons |= button;
                        // Remembered for this pass only, so a release in the same pass is held
                        // back.
                        pressedThisPass |= button;
                    }
                    else if ((pressedThisPass & button) != MouseButtons.None)
                    {
                        // Pressed in this same pass: the release waits for the next pump,
                        // so this pass still reports the button down.
                        _releaseNextPump |= button;
                    }
                    else buttons &= ~button;
                    // A button event also sets the position, from its own coordinates.
                    _mouse = new MouseState(
                        ToScreenX(Whole(e.Button.X)),
                        ToScreenY(Whole(e.Button.Y)), buttons);
                    break;
            }
        }

        _keyboard.Tick(_keyClock.Elapsed.TotalMilliseconds);
        // Redraws when the console was toggled, or when it is open and the game presented nothing
        // this pass, so the overlay keeps updating while the game is idle.
        if (Console is { } liveOverlay && (consoleToggledThisPump || liveOverlay.Console.IsOpen && !_framePresented))
            Redraw();
        // Reset every pass; FinishFrame sets it again when a frame is presented.
        _framePresented = false;
    }

    /// <summary>Ctrl+F11 without Alt — the key that advances the picture filter. Testable
    /// apart from an SDL event loop.</summary>
    internal static bool IsNextFilterKey(SdlNative.SdlEvent e)
    {
        return e.Type == SdlNative.SDL_EVENT_KEY_DOWN && e.Keyboard.Scancode == SdlNative.SDL_SCANCODE_F11
               && (e.Keyboard.Mod & SdlNative.SDL_KMOD_CTRL) != 0
               && (e.Keyboard.Mod & SdlNative.SDL_KMOD_ALT) == 0;
    }

    /// <summary>
    /// Advance the picture filter on Ctrl+F11, report it, and redraw the last frame with it.
    /// </summary>
    internal void NextFilter()
    {
        Filter = PictureFilters.Next(Filter);
        System.Console.Error.WriteLine("Picture: " + PictureFilters.Label(Filter));
        Redraw();
    }

    /// <summary>Open or close the console. Stopping the key repeat keeps a held key from
    /// repeating into whatever gets the keyboard next.</summary>
    private void SetConsoleOpen(bool open)
    {
        Console!.Console.IsOpen = open;
        _keyboard.StopRepeating();
        // Text input events arrive only while the console is open.
        if (open) SdlNative.SDL_StartTextInput(_window);
        else SdlNative.SDL_StopTextInput(_window);
    }

    /// <summary>While the console is open it owns the keyboard, the wheel and the mouse
    /// buttons. Text typed in the pump that opened it is swallowed.</summary>
    private bool ConsoleEvent(SdlNative.SdlEvent e, bool toggledThisPump)
    {
        var console = Console!.Console;
        switch (e.Type)
        {
            case SdlNative.SDL_EVENT_TEXT_INPUT:
                if (!toggledThisPump) console.Type(e.InputText());
                return true;
            case SdlNative.SDL_EVENT_KEY_DOWN:
                switch (e.Keyboard.Key)
                {
                    case SdlNative.SDLK_ESCAPE: SetConsoleOpen(false); break;
                    case SdlNative.SDLK_RETURN: case SdlNative.SDLK_KP_ENTER: console.Submit(); break;
                    case SdlNative.SDLK_BACKSPACE: console.Backspace(); break;
                    case SdlNative.SDLK_DELETE: console.Delete(); break;
                    case SdlNative.SDLK_LEFT: console.MoveCursor(-1); break;
                    case SdlNative.SDLK_RIGHT: console.MoveCursor(1); break;
                    case SdlNative.SDLK_HOME: console.Home(); break;
                    case SdlNative.SDLK_END: console.End(); break;
                    case SdlNative.SDLK_UP: console.Recall(-1); break;
                    case SdlNative.SDLK_DOWN: console.Recall(1); break;
                    case SdlNative.SDLK_PAGEUP: console.Scroll(10); break;
                    case SdlNative.SDLK_PAGEDOWN: console.Scroll(-10); break;
                }
                return true;
            case SdlNative.SDL_EVENT_MOUSE_WHEEL:
                // Three lines per tick, sharing the fraction left over with the game's wheel.
                console.Scroll(WheelTicks(e.Wheel.Y) * 3);
                return true;
            // Mouse events are swallowed, so the game's pointer and buttons stay as they were
            // while the console is open.
            case SdlNative.SDL_EVENT_MOUSE_MOTION: case SdlNative.SDL_EVENT_MOUSE_BUTTON_DOWN: case SdlNative.SDL_EVENT_MOUSE_BUTTON_UP:
                return true;
            default: return false;
        }
    }


    public bool TryReadKey(out int key) => _keyboard.TryReadKey(out key);

    internal nint Window => _window;
    internal nint SdlRenderer => _renderer;

    /// <summary>Show or hide the system pointer over the window.</summary>
    internal static void ShowPointer(bool on)
    {
        if (on) SdlNative.SDL_ShowCursor();
        else SdlNative.SDL_HideCursor();
    }

    /// <summary>
    /// A minimum window size scaled by the window's display density.
    /// </summary>
    internal void MinimumSize(int width, int height)
    {
        float scale = WindowScale(SdlNative.SDL_GetDisplayForWindow(_window));
        SdlNative.SDL_SetWindowMinimumSize(_window, Math.Max(1, Scaled(width, scale)), Math.Max(1, Scaled(height, scale)));
    }

    /// <summary>
    /// A live geometry change: leave fullscreen, resize and centre the window, go fullscreen
    /// again if asked, and recompute the viewport for the new size.
    /// </summary>
    internal void Resize(int width, int height, bool fullscreen)
    {
        float scale = WindowScale(SdlNative.SDL_GetDisplayForWindow(_window));
        // Fullscreen is left first so the new size and centring apply to a normal window.
        SdlNative.SDL_SetWindowFullscreen(_window, false);
        SdlNative.SDL_SetWindowSize(_window, Scaled(width, scale), Scaled(height, scale));
        SdlNative.SDL_SetWindowPosition(_window, SdlNative.SDL_WINDOWPOS_CENTERED, SdlNative.SDL_WINDOWPOS_CENTERED);
        if (fullscreen) SdlNative.SDL_SetWindowFullscreen(_window, true);
        // Waits for the size to settle before the viewport is computed.
        SdlNative.SDL_SyncWindow(_window);
        UpdateViewport();
        Clear();
    }

    /// <summary>
    /// A display's content scale on Windows, where a stored logical size must be scaled for
    /// the window it becomes; 1 elsewhere, or when the display or its scale is unknown.
    /// </summary>
    private static float WindowScale(uint display) =>
        OperatingSystem.IsWindows() && display != 0
                   && SdlNative.SDL_GetDisplayContentScale(display) is var scale and > 0
               ? scale
               : 1;

    /// <summary>A logical length as the length the window really gets, rounded to the
    /// nearest whole (half to even).</summary>
    private static int Scaled(int length, float scale) => (int)Math.Round(length * scale);

    /// <summary>
    /// A fractional window coordinate's integer part — floor.
    /// </summary>
    private static int Whole(float coordinate) => (int)MathF.Floor(coordinate);

    /// <summary>Clear the window to black and present the empty renderer, twice, so neither
    /// buffer shows an uninitialised frame.</summary>
    internal void Clear()
    {
        SdlNative.SDL_SetRenderDrawColor(_renderer, 0, 0, 0, 255);
        // Two clear-and-present passes cover both buffers of a double-buffered swap chain.
        for (int pass = 0; pass < 2; pass++)
        {
            SdlNative.SDL_RenderClear(_renderer);
            SdlNative.SDL_RenderPresent(_renderer);
        }
    }

    /// <summary>
    /// The primary display's usable size in window units, or null when SDL's video cannot
    /// start or the display cannot be measured.
    /// </summary>
    internal static (int Width, int Height)? MainScreen()
    {
        if (!SdlNative.SDL_Init(SdlNative.SDL_INIT_VIDEO | SdlNative.SDL_INIT_EVENTS))
            return null;
        return Usable(SdlNative.SDL_GetPrimaryDisplay());
    }

    internal (int Width, int Height)? UsableScreen() => Usable(SdlNative.SDL_GetDisplayForWindow(_window));

    /// <summary>A display's usable bounds in window (sizing) units.</summary>
    private static (int Width, int Height)? Usable(uint display)
    {
        if (display == 0 || !SdlNative.SDL_GetDisplayUsableBounds(display, out var bounds))
            return null;
        float scale = WindowScale(display);   // backing pixels → window units, as Scaled is the other way
        // Backing pixels to window units, truncated: 2560 usable pixels at scale 1.25 give 2048.
        return ((int)(bounds.Width / scale), (int)(bounds.Height / scale));
    }

    public void Dispose()
    {
        // Order matters: renderer objects, then the renderer, then the window, and SDL_Quit last.
        ReleaseRendering();
        SdlNative.SDL_DestroyRenderer(_renderer);
        SdlNative.SDL_DestroyWindow(_window);
        SdlNative.SDL_Quit();
    }

    private void UpdateViewport()
    {
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outW, out int outH);
        // Both viewports are in output pixels, which can differ from window units on high-density
        // displays.
        _viewport = ToSdl(DisplayLayout.Graphics(outW, outH));
        _textViewport = ToSdl(DisplayLayout.Text(outW, outH));
    }

    private static SdlNative.SdlRect ToSdl(DisplayRectangle r) =>
        new() { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };

    private int ToScreenX(int windowX)
    {
        SdlNative.SDL_GetWindowSize(_window, out int winW, out _);
        SdlNative.SDL_GetRenderOutputSize(_renderer, out int outW, out _);
        // Window units to output pixels: x 100 in a 1280-wide window with a 2560-wide output gives
        // 200. Max(1) guards a zero-width window.
        int px = windowX * outW / Math.Max(1, winW);
        return DisplayLayout.ToScreen(Graphics, px, 0, _sampling).X;
    }

    /// <summary>Whether the renderer is SDL's software one, which has no texture filtering —
    /// told from the renderer's name.</summary>
    private static bool IsSoftware(nint renderer) =>
        string.Equals(SdlNative.Text(SdlNative.SDL_GetRendererName(renderer)), "software",
            StringComparison.Ordinal);

    private int ToScreenY(int windowY)
    {
        SdlNative.SDL_GetWindowSize(_window, out _, out int winH);
        SdlNative.SDL_GetRenderOutputSize(_renderer, out _, out int outH);
        int py = windowY * outH / Math.Max(1, winH);
        return DisplayLayout.ToScreen(Graphics, 0, py, _sampling).Y;
    }

    /// <summary>
    /// Valid only after UpdateViewport has run for the current output size.
    /// </summary>
    private DisplayRectangle Graphics => new(_viewport.X, _viewport.Y, _viewport.Width, _viewport.Height);
}
