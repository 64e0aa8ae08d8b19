/*
 * Binds the SDL3 functions the host needs and decides where the native library is loaded from.
 * ConfigureLibrary must run before the first SDL call: it stores the path and installs a resolver
 * for this assembly, so each import of "SDL3" is resolved through Load, which keeps the handle it
 * finds in _handle for later imports and for CanLoad. A few wrappers over the raw entry points
 * copy UTF-8 strings, build property sets for a new window and read the render target back as
 * ARGB. The constants and structs follow SDL's values and layouts, so events, surfaces, message
 * boxes, audio specs and GPU create infos can be passed or read in place.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The program's own binding to the SDL3 library: only the functions, constants and structs the
/// host calls, with the layouts of the SDL 3 headers on a 64-bit machine. Strings go over as UTF-8
/// and C's bool as one byte. The library itself is found by <see cref="ConfigureLibrary"/>.
/// </summary>
internal static unsafe class SdlNative
{
    /// <summary>
    /// The name every import below uses and the only name the resolver answers for; an import given
    /// any other name would skip Load and fall to the runtime's default search.
    /// </summary>
    private const string Lib = "SDL3";

    // ---- Loading the library ----

    /// <summary>The file asked for with --sdl, the settings or the local path; null for default probing.</summary>
    private static string? _path;
    /// <summary>
    /// The handle found by Load. Once it is nonzero it is returned without searching again; while
    /// it is zero, each call to Load searches all the places again.
    /// </summary>
    private static nint _handle;

    /// <summary>The names SDL3 goes by on the platforms, tried after the runtime's own probing.</summary>
    private static readonly string[] Names = ["libSDL3.so.0", "libSDL3.so", "libSDL3.0.dylib", "SDL3.dll"];

    /// <summary>
    /// Sets where "SDL3" is loaded from before any SDL call: the given file, else the runtime's
    /// probing (the package's runtimes folder beside the program), else the usual file names.
    /// </summary>
    public static void ConfigureLibrary(string? path)
    {
        // The path is stored before the resolver is installed, so the first resolution already
        // sees it.
        _path = path;
        // A resolver can be set only once per assembly, and the runtime throws
        // InvalidOperationException on a second call, so this runs once. For other library names
        // it returns zero and leaves them to the runtime.
        NativeLibrary.SetDllImportResolver(typeof(SdlNative).Assembly,
            (name, assembly, search) => name == Lib ? Load(assembly, search) : nint.Zero);
    }

    /// <summary>The loaded library, or zero when none of the places holds one.</summary>
    private static nint Load(Assembly assembly, DllImportSearchPath? search)
    {
        // A handle already found is reused, so CanLoad and the imports share one load.
        if (_handle != nint.Zero) return _handle;
        // A given path is the only place tried, and failing there does not fall back to the names.
        // Without one, "SDL3" goes through the runtime's probing first, then each name in Names in
        // order until one loads.
        if (_path is not null) NativeLibrary.TryLoad(_path, out _handle);
        else if (!NativeLibrary.TryLoad(Lib, assembly, search, out _handle))
            foreach (string name in Names)
                if (NativeLibrary.TryLoad(name, assembly, search, out _handle)) break;
        // Zero from a resolver lets the runtime try its default search; if that also fails, the
        // call throws DllNotFoundException.
        return _handle;
    }

    /// <summary>Whether the library can be loaded, asked before any of its entry points is called.</summary>
    public static bool CanLoad() => Load(typeof(SdlNative).Assembly, null) != nint.Zero;

    // ---- Wrappers ----

    /// <summary>SDL's message for the last failure.</summary>
    public static string GetErrorText() => Text(SDL_GetError()) ?? "";

    /// <summary>A UTF-8 string SDL keeps (const char*), copied.</summary>
    public static string? Text(nint utf8) => utf8 == nint.Zero ? null : Marshal.PtrToStringUTF8(utf8);

    /// <summary>A UTF-8 string SDL hands over to the caller (the clipboard), copied and freed.</summary>
    public static string? TakeString(nint utf8)
    {
        // The text is copied before SDL_free runs, because reading the memory after freeing it
        // would be undefined.
        string? text = Text(utf8);
        // A zero pointer is never passed to SDL_free.
        if (utf8 != nint.Zero) SDL_free(utf8);
        return text;
    }

    /// <summary>The Win32 window handle of an SDL window (zero elsewhere).</summary>
    public static nint WindowsHandle(nint window) =>
        SDL_GetPointerProperty(SDL_GetWindowProperties(window), "SDL.window.win32.hwnd", nint.Zero);

    /// <summary>A window centred on a display (0 = the primary one); zero on failure.</summary>
    public static nint CreateCentredWindow(string title, int width, int height, ulong flags, uint display)
    {
        uint properties = SDL_CreateProperties();
        // The display index sits in the low bits of the centred value: display 2 gives 0x2FFF0002,
        // used for both x and y.
        long centred = SDL_WINDOWPOS_CENTERED | display;
        SDL_SetStringProperty(properties, "SDL.window.create.title", title);
        SDL_SetNumberProperty(properties, "SDL.window.create.x", centred);
        SDL_SetNumberProperty(properties, "SDL.window.create.y", centred);
        SDL_SetNumberProperty(properties, "SDL.window.create.width", width);
        SDL_SetNumberProperty(properties, "SDL.window.create.height", height);
        // The property takes a signed number, so the flag bits are cast to long unchanged.
        SDL_SetNumberProperty(properties, "SDL.window.create.flags", (long)flags);
        nint window = SDL_CreateWindowWithProperties(properties);
        // The property set is destroyed once the window has been created from it, and also when
        // creation failed and the window is zero.
        SDL_DestroyProperties(properties);
        return window;
    }

    /// <summary>The whole texture drawn into a rectangle of the render target.</summary>
    public static bool RenderCopy(nint renderer, nint texture, SdlRect destination)
    {
        // SDL_RenderTexture takes float rectangles, so the integer one is converted; the null
        // source below means the whole texture.
        var to = new SdlFRect { X = destination.X, Y = destination.Y, Width = destination.Width, Height = destination.Height };
        // The address of the local is only valid for this call, and SDL does not keep it.
        return SDL_RenderTexture(renderer, texture, null, &to);
    }

    /// <summary>
    /// The render target's pixels as ARGB, row by row, into <paramref name="pixels"/> of
    /// <paramref name="width"/> × <paramref name="height"/>: SDL3 reads them into a surface of
    /// its own format, which is converted and copied by its pitch.
    /// </summary>
    public static bool ReadPixels(nint renderer, int[] pixels, int width, int height)
    {
        // A null rectangle reads the whole render target.
        SdlSurface* read = SDL_RenderReadPixels(renderer, null);
        if (read == null) return false;
        // Converting to ARGB8888 makes each pixel one int, matching the caller's array.
        SdlSurface* argb = SDL_ConvertSurface(read, SDL_PIXELFORMAT_ARGB8888);
        // The first surface is freed right after converting, so neither return path leaks it.
        SDL_DestroySurface(read);
        if (argb == null) return false;
        // The copy is clipped to the smaller of the caller's size and the surface's. With a
        // surface 800 wide and a caller width of 640, each row copies 640 pixels. Rows past the
        // surface's height are left as they were in the caller's array.
        int rows = Math.Min(height, argb->Height), columns = Math.Min(width, argb->Width);
        // Source rows start at y times Pitch bytes, because a row may be padded past width × 4;
        // with a pitch of 2560, row 3 starts at byte 7680. The product is taken as long so large
        // surfaces cannot overflow an int. Destination rows start at y × width ints.
        for (int y = 0; y < rows; y++)
            new ReadOnlySpan<int>((byte*)argb->Pixels + (long)y * argb->Pitch, columns)
                .CopyTo(pixels.AsSpan(y * width, columns));
        // The converted surface is freed only after every row has been copied out of it.
        SDL_DestroySurface(argb);
        return true;
    }

    // ---- Functions ----

    [DllImport(Lib)] private static extern nint SDL_GetError();
    /// <summary>
    /// Frees only memory SDL hands to the caller, and is reached only through TakeString.
    /// </summary>
    [DllImport(Lib)] private static extern void SDL_free(nint memory);
    /// <summary>
    /// C's bool is one byte, while the default bool marshalling reads four, so each bool return and
    /// parameter is marked U1.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_Init(uint flags);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_InitSubSystem(uint flags);
    [DllImport(Lib)] public static extern void SDL_QuitSubSystem(uint flags);
    [DllImport(Lib)] public static extern void SDL_Quit();
    /// <summary>
    /// LPUTF8Str converts each string to a temporary UTF-8 copy for the length of the call.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Lib)] public static extern uint SDL_GetPrimaryDisplay();
    [DllImport(Lib)] public static extern uint SDL_GetDisplayForWindow(nint window);
    [DllImport(Lib)] public static extern float SDL_GetDisplayContentScale(uint display);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetDisplayUsableBounds(uint display, out SdlRect bounds);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetDisplayBounds(uint display, out SdlRect bounds);

    [DllImport(Lib)] public static extern uint SDL_CreateProperties();
    [DllImport(Lib)] public static extern void SDL_DestroyProperties(uint properties);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetStringProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? value);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetPointerProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint value);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetNumberProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, long value);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetBooleanProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.U1)] bool value);
    /// <summary>
    /// SDL returns the default value when the property is not set, which is how WindowsHandle gives
    /// zero on other platforms.
    /// </summary>
    [DllImport(Lib)] public static extern nint SDL_GetPointerProperty(uint properties, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, nint defaultValue);

    /// <summary>
    /// Private: windows are created only through CreateCentredWindow, which builds and frees the
    /// property set.
    /// </summary>
    [DllImport(Lib)] private static extern nint SDL_CreateWindowWithProperties(uint properties);
    [DllImport(Lib)] private static extern uint SDL_GetWindowProperties(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ShowWindow(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_HideWindow(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_RaiseWindow(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_MinimizeWindow(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SyncWindow(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetWindowSize(nint window, int width, int height);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetWindowPosition(nint window, int x, int y);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetWindowMinimumSize(nint window, int width, int height);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetWindowFullscreen(nint window, [MarshalAs(UnmanagedType.U1)] bool fullscreen);
    [DllImport(Lib)] public static extern ulong SDL_GetWindowFlags(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetWindowHitTest(nint window, nint callback, nint data);
    [DllImport(Lib)] public static extern void SDL_DestroyWindow(nint window);

    /// <summary>
    /// A null name leaves the choice of rendering driver to SDL.
    /// </summary>
    [DllImport(Lib)] public static extern nint SDL_CreateRenderer(nint window, [MarshalAs(UnmanagedType.LPUTF8Str)] string? name);
    [DllImport(Lib)] public static extern nint SDL_CreateRendererWithProperties(uint properties);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetRenderVSync(nint renderer, int vsync);
    [DllImport(Lib)] public static extern nint SDL_GetRendererName(nint renderer);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetRenderOutputSize(nint renderer, out int width, out int height);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetRenderDrawColor(nint renderer, byte r, byte g, byte b, byte a);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetRenderDrawBlendMode(nint renderer, uint blendMode);
    /// <summary>
    /// The array is passed as a pointer to its first element; count must not exceed its length.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_RenderFillRects(nint renderer, SdlFRect[] rects, int count);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_RenderClear(nint renderer);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_RenderPresent(nint renderer);
    /// <summary>
    /// Taken as pointers so a null source rectangle can be passed.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool SDL_RenderTexture(nint renderer, nint texture, SdlFRect* source, SdlFRect* destination);
    /// <summary>
    /// The surface returned here is owned by the caller and freed with SDL_DestroySurface, as
    /// ReadPixels does.
    /// </summary>
    [DllImport(Lib)] private static extern SdlSurface* SDL_RenderReadPixels(nint renderer, SdlRect* rect);
    [DllImport(Lib)] private static extern SdlSurface* SDL_ConvertSurface(SdlSurface* surface, uint format);
    [DllImport(Lib)] private static extern void SDL_DestroySurface(SdlSurface* surface);
    [DllImport(Lib)] public static extern void SDL_DestroyRenderer(nint renderer);

    [DllImport(Lib)] public static extern nint SDL_CreateTexture(nint renderer, uint format, int access, int width, int height);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetTextureScaleMode(nint texture, int scaleMode);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetTextureBlendMode(nint texture, uint blendMode);
    /// <summary>
    /// The int[] and uint[] overloads pass a pinned array for the whole texture (rect zero); pitch
    /// is the row length in bytes.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_UpdateTexture(nint texture, nint rect, int[] pixels, int pitch);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_UpdateTexture(nint texture, nint rect, uint[] pixels, int pitch);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_UpdateTexture(nint texture, ref SdlRect rect, nint pixels, int pitch);
    /// <summary>
    /// The same entry point, bound under another name for pixels given as a raw pointer.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_UpdateTexture")] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_UpdateTextureFrom(nint texture, nint rect, nint pixels, int pitch);
    [DllImport(Lib)] public static extern void SDL_DestroyTexture(nint texture);

    /// <summary>
    /// Fills the 128-byte SdlEvent; the result is false when no event was waiting.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_PollEvent(out SdlEvent e);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_WaitEvent(out SdlEvent e);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_WaitEventTimeout(out SdlEvent e, int milliseconds);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_PushEvent(ref SdlEvent e);
    [DllImport(Lib)] public static extern void SDL_PumpEvents();
    [DllImport(Lib)] public static extern void SDL_FlushEvents(uint minType, uint maxType);
    [DllImport(Lib)] public static extern int SDL_GetKeyFromScancode(int scancode, ushort modifiers, [MarshalAs(UnmanagedType.U1)] bool keyEvent);
    [DllImport(Lib)] public static extern ushort SDL_GetModState();
    [DllImport(Lib)] public static extern uint SDL_GetMouseState(out float x, out float y);
    [DllImport(Lib)] public static extern void SDL_WarpMouseInWindow(nint window, float x, float y);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ShowCursor();
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_HideCursor();
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_StartTextInput(nint window);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_StopTextInput(nint window);
    /// <summary>
    /// The returned text belongs to the caller and goes through TakeString, which copies and frees
    /// it.
    /// </summary>
    [DllImport(Lib)] public static extern nint SDL_GetClipboardText();

    /// <summary>
    /// Also takes file URIs, which is how CrashHandler.Open shows a folder.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_OpenURL([MarshalAs(UnmanagedType.LPUTF8Str)] string url);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ShowMessageBox(ref MessageBoxData data, out int buttonId);
    /// <summary>
    /// Returns at once; the chosen path arrives later through the callback, with userData handed
    /// back to it.
    /// </summary>
    [DllImport(Lib)] public static extern void SDL_ShowFileDialogWithProperties(int type, nint callback, nint userData, uint properties);

    /// <summary>
    /// When this fails, SdlAudioOutput.TryOpen goes on with 48000 Hz and 1024 frames.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetAudioDeviceFormat(uint device, out AudioSpec spec, out int sampleFrames);
    /// <summary>
    /// The callback is an unmanaged function pointer, and userData is passed back to it on SDL's
    /// audio thread.
    /// </summary>
    [DllImport(Lib)] public static extern nint SDL_OpenAudioDeviceStream(uint device, ref AudioSpec spec, nint callback, nint userData);
    /// <summary>
    /// The length is in bytes, not samples.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_PutAudioStreamData(nint stream, void* data, int length);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ResumeAudioStreamDevice(nint stream);
    [DllImport(Lib)] public static extern uint SDL_GetAudioStreamDevice(nint stream);
    [DllImport(Lib)] public static extern void SDL_DestroyAudioStream(nint stream);
    [DllImport(Lib)] public static extern nint SDL_GetAudioDeviceName(uint device);
    [DllImport(Lib)] public static extern nint SDL_GetCurrentAudioDriver();

    [DllImport(Lib)] public static extern nint SDL_GetGPURendererDevice(nint renderer);
    [DllImport(Lib)] public static extern uint SDL_GetGPUShaderFormats(nint device);
    [DllImport(Lib)] public static extern nint SDL_GetGPUDeviceDriver(nint device);
    [DllImport(Lib)] public static extern nint SDL_CreateGPUShader(nint device, ref GpuShaderCreateInfo info);
    [DllImport(Lib)] public static extern void SDL_ReleaseGPUShader(nint device, nint shader);
    [DllImport(Lib)] public static extern nint SDL_CreateGPURenderState(nint renderer, ref GpuRenderStateCreateInfo info);
    /// <summary>
    /// The length is the byte size of the uniform data behind the pointer.
    /// </summary>
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetGPURenderStateFragmentUniforms(nint state, uint slot, void* data, uint length);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetGPURenderState(nint renderer, nint state);
    [DllImport(Lib)] public static extern void SDL_DestroyGPURenderState(nint state);

    // ---- Constants ----

    public const uint SDL_INIT_AUDIO = 0x10, SDL_INIT_VIDEO = 0x20, SDL_INIT_EVENTS = 0x4000;

    /// <summary>
    /// Event type numbers as SDL sends them in SdlEvent.Type.
    /// </summary>
    public const uint SDL_EVENT_QUIT = 0x100, SDL_EVENT_WINDOW_MOUSE_ENTER = 0x20C, SDL_EVENT_WINDOW_MOUSE_LEAVE = 0x20D,
        SDL_EVENT_KEY_DOWN = 0x300, SDL_EVENT_KEY_UP = 0x301, SDL_EVENT_TEXT_INPUT = 0x303,
        SDL_EVENT_MOUSE_MOTION = 0x400, SDL_EVENT_MOUSE_BUTTON_DOWN = 0x401, SDL_EVENT_MOUSE_BUTTON_UP = 0x402,
        SDL_EVENT_MOUSE_WHEEL = 0x403;
    /// <summary>
    /// Shorter aliases: Quit, KeyDown, TextInput and the mouse names carry the same values as the
    /// SDL_ names, so either spelling matches the same events.
    /// </summary>
    public const uint Quit = SDL_EVENT_QUIT, WindowResized = 0x206, WindowPixelSizeChanged = 0x207,
        KeyDown = SDL_EVENT_KEY_DOWN, TextInput = SDL_EVENT_TEXT_INPUT, MouseMotion = SDL_EVENT_MOUSE_MOTION,
        MouseButtonDown = SDL_EVENT_MOUSE_BUTTON_DOWN, MouseButtonUp = SDL_EVENT_MOUSE_BUTTON_UP,
        DropFile = 0x1000, UserEvent = 0x8000;

    /// <summary>
    /// Window flags are 64-bit, as SDL_GetWindowFlags returns them.
    /// </summary>
    public const ulong SDL_WINDOW_FULLSCREEN = 0x1, SDL_WINDOW_HIDDEN = 0x8, SDL_WINDOW_BORDERLESS = 0x10,
        SDL_WINDOW_RESIZABLE = 0x20, SDL_WINDOW_HIGH_PIXEL_DENSITY = 0x2000, WindowFullscreen = SDL_WINDOW_FULLSCREEN;
    /// <summary>
    /// The centring marker; CreateCentredWindow ORs the display index into its low bits.
    /// </summary>
    public const int SDL_WINDOWPOS_CENTERED = 0x2FFF0000;

    /// <summary>
    /// Both names are the same format value.
    /// </summary>
    public const uint SDL_PIXELFORMAT_ARGB8888 = 0x16362004, PixelFormatArgb8888 = SDL_PIXELFORMAT_ARGB8888;
    public const int SDL_TEXTUREACCESS_STATIC = 0, SDL_TEXTUREACCESS_STREAMING = 1, TextureAccessStreaming = 1;
    public const int SDL_SCALEMODE_NEAREST = 0, SDL_SCALEMODE_LINEAR = 1, ScaleModeNearest = 0;
    public const uint SDL_BLENDMODE_NONE = 0, SDL_BLENDMODE_BLEND = 1, BlendModeNone = 0;

    /// <summary>
    /// Keys of the property set given to SDL_CreateRendererWithProperties.
    /// </summary>
    public const string SDL_PROP_RENDERER_CREATE_NAME_STRING = "SDL.renderer.create.name",
        SDL_PROP_RENDERER_CREATE_WINDOW_POINTER = "SDL.renderer.create.window",
        SDL_PROP_RENDERER_CREATE_GPU_SHADERS_DXIL_BOOLEAN = "SDL.renderer.create.gpu.shaders_dxil",
        SDL_PROP_RENDERER_CREATE_GPU_SHADERS_SPIRV_BOOLEAN = "SDL.renderer.create.gpu.shaders_spirv";

    /// <summary>
    /// Mouse button numbers as found in MouseButtonEvent.Button.
    /// </summary>
    public const byte SDL_BUTTON_LEFT = 1, SDL_BUTTON_RIGHT = 3, ButtonLeft = SDL_BUTTON_LEFT;
    /// <summary>
    /// Compared with MouseWheelEvent.Direction.
    /// </summary>
    public const uint SDL_MOUSEWHEEL_FLIPPED = 1;

    /// <summary>
    /// The combined masks are the two sides ORed together: left shift 0x1 with right shift 0x2
    /// gives SDL_KMOD_SHIFT 0x3, and 0x40 with 0x80 gives SDL_KMOD_CTRL 0xC0, so testing with &amp;
    /// matches either side.
    /// </summary>
    public const int SDL_KMOD_LSHIFT = 0x1, SDL_KMOD_SHIFT = 0x3, SDL_KMOD_CTRL = 0xC0, SDL_KMOD_ALT = 0x300,
        KmodLeftShift = 0x1, KmodRightShift = 0x2, KmodLeftCtrl = 0x40, KmodRightCtrl = 0x80;

    /// <summary>
    /// Scancodes name physical key positions and stay the same whatever the keyboard layout.
    /// </summary>
    public const int SDL_SCANCODE_BACKSLASH = 49, SDL_SCANCODE_GRAVE = 53, SDL_SCANCODE_F11 = 68, SDL_SCANCODE_F12 = 69,
        SDL_SCANCODE_PAUSE = 72, SDL_SCANCODE_HOME = 74, SDL_SCANCODE_PAGEUP = 75, SDL_SCANCODE_END = 77,
        SDL_SCANCODE_PAGEDOWN = 78, SDL_SCANCODE_RIGHT = 79, SDL_SCANCODE_LEFT = 80, SDL_SCANCODE_DOWN = 81,
        SDL_SCANCODE_UP = 82, SDL_SCANCODE_KP_MINUS = 86, SDL_SCANCODE_KP_PLUS = 87, SDL_SCANCODE_KP_1 = 89,
        SDL_SCANCODE_KP_2 = 90, SDL_SCANCODE_KP_3 = 91, SDL_SCANCODE_KP_4 = 92, SDL_SCANCODE_KP_5 = 93,
        SDL_SCANCODE_KP_6 = 94, SDL_SCANCODE_KP_7 = 95, SDL_SCANCODE_KP_8 = 96, SDL_SCANCODE_KP_9 = 97,
        SDL_SCANCODE_CANCEL = 155;

    /// <summary>
    /// Keycodes of character keys are their character codes; the others are 0x40000000 ORed with
    /// the scancode, so SDLK_HOME 0x4000004A holds SDL_SCANCODE_HOME 74 (0x4A).
    /// </summary>
    public const int SDLK_RETURN = 0x0D, SDLK_ESCAPE = 0x1B, SDLK_BACKSPACE = 0x08, SDLK_TAB = 0x09, SDLK_DELETE = 0x7F,
        SDLK_HOME = 0x4000004A, SDLK_PAGEUP = 0x4000004B, SDLK_END = 0x4000004D, SDLK_PAGEDOWN = 0x4000004E,
        SDLK_RIGHT = 0x4000004F, SDLK_LEFT = 0x40000050, SDLK_DOWN = 0x40000051, SDLK_UP = 0x40000052,
        SDLK_KP_ENTER = 0x40000058;
    /// <summary>
    /// Aliases of the keycodes above, plus three more written out by value.
    /// </summary>
    public const int KeyReturn = SDLK_RETURN, KeyEscape = SDLK_ESCAPE, KeyBackspace = SDLK_BACKSPACE, KeyTab = SDLK_TAB,
        KeyDelete = SDLK_DELETE, KeyV = 0x76, KeyInsert = 0x40000049, KeyHome = SDLK_HOME, KeyEnd = SDLK_END,
        KeyLeft = SDLK_LEFT, KeyRight = SDLK_RIGHT, KeyArrowUp = SDLK_UP, KeyArrowDown = SDLK_DOWN,
        KeyKeypadEnter = SDLK_KP_ENTER;

    /// <summary>SDL_HitTestResult.</summary>
    public const int Normal = 0, Draggable = 1, ResizeTopLeft = 2, ResizeTop = 3, ResizeTopRight = 4, ResizeRight = 5,
        ResizeBottomRight = 6, ResizeBottom = 7, ResizeBottomLeft = 8, ResizeLeft = 9;

    /// <summary>SDL_AUDIO_S16LE and SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK.</summary>
    public const uint SDL_AUDIO_S16LE = 0x8010, SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK = 0xFFFFFFFF;

    // ---- Structs ----

    public struct SdlRect { public int X, Y, Width, Height; }

    /// <summary>
    /// The float rectangle used for drawing; SdlRect is the integer one.
    /// </summary>
    public struct SdlFRect { public float X, Y, Width, Height; }

    /// <summary>SDL_Surface: only the fields read back.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct SdlSurface
    {
        /// <summary>
        /// The offsets follow SDL's SDL_Surface on a 64-bit machine. The struct is only read
        /// through pointers SDL returns and is never built here.
        /// </summary>
        [FieldOffset(8)] public int Width;
        [FieldOffset(12)] public int Height;
        [FieldOffset(16)] public int Pitch;
        /// <summary>
        /// Pointer to the first row; rows lie Pitch bytes apart.
        /// </summary>
        [FieldOffset(24)] public nint Pixels;
    }

    /// <summary>
    /// The field order and sizes follow SDL's keyboard event, so it can be read from the SdlEvent
    /// union in place.
    /// </summary>
    public struct KeyboardEvent
    {
        /// <summary>
        /// The header is shared by all four event structs, which is why Type can be read at offset
        /// 0 whatever the event is.
        /// </summary>
        public uint Type, Reserved; public ulong Timestamp; public uint WindowId, Which;
        /// <summary>
        /// Down and Repeat are bytes, with nonzero meaning true.
        /// </summary>
        public int Scancode, Key; public ushort Mod, Raw; public byte Down, Repeat;
    }

    public struct MouseButtonEvent
    {
        public uint Type, Reserved; public ulong Timestamp; public uint WindowId, Which;
        /// <summary>
        /// The padding byte keeps X and Y at SDL's offsets.
        /// </summary>
        public byte Button, Down, Clicks, Padding; public float X, Y;
    }

    public struct MouseMotionEvent
    {
        public uint Type, Reserved; public ulong Timestamp; public uint WindowId, Which;
        /// <summary>
        /// State holds the mouse buttons held during the motion, one bit per button.
        /// </summary>
        public uint State; public float X, Y, XRel, YRel;
    }

    public struct MouseWheelEvent
    {
        public uint Type, Reserved; public ulong Timestamp; public uint WindowId, Which;
        /// <summary>
        /// Direction equals SDL_MOUSEWHEEL_FLIPPED when X and Y are reversed.
        /// </summary>
        public float X, Y; public uint Direction; public float MouseX, MouseY;
    }

    /// <summary>SDL_Event: the union of 128 bytes, with the members the host reads.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    public struct SdlEvent
    {
        /// <summary>
        /// All members start at offset 0, so only the one matching Type holds meaningful data.
        /// </summary>
        [FieldOffset(0)] public uint Type;
        [FieldOffset(0)] public KeyboardEvent Keyboard;
        [FieldOffset(0)] public MouseButtonEvent Button;
        [FieldOffset(0)] public MouseMotionEvent Motion;
        [FieldOffset(0)] public MouseWheelEvent Wheel;
        /// <summary>The text input event's text.</summary>
        [FieldOffset(24)] private nint _text;
        /// <summary>The drop event's data: the dropped file's path.</summary>
        [FieldOffset(40)] private nint _dropData;

        /// <summary>The text of an SDL_EVENT_TEXT_INPUT.</summary>
        public readonly string InputText() => Text(_text) ?? "";

        /// <summary>The path of an SDL_EVENT_DROP_FILE, or null when it carries none.</summary>
        public readonly string? DroppedPath() => Text(_dropData);
    }

    /// <summary>
    /// Text points to UTF-8 memory that the caller allocates and keeps alive until
    /// SDL_ShowMessageBox returns.
    /// </summary>
    public struct MessageBoxButton { public uint Flags; public int Id; public nint Text; }

    public struct MessageBoxData
    {
        /// <summary>
        /// Title and Message are UTF-8 pointers the caller owns, and Buttons points to ButtonCount
        /// MessageBoxButton entries.
        /// </summary>
        public uint Flags; public nint Window; public nint Title; public nint Message;
        public int ButtonCount; public nint Buttons; public nint ColorScheme;
    }

    /// <summary>
    /// Field order follows SDL_AudioSpec; SdlAudioOutput asks for SDL_AUDIO_S16LE with two
    /// channels.
    /// </summary>
    public struct AudioSpec { public uint Format; public int Channels; public int Frequency; }

    /// <summary>SDL_GPUShaderCreateInfo.</summary>
    public struct GpuShaderCreateInfo
    {
        /// <summary>
        /// CodeSize is in bytes, and EntryPoint points to a UTF-8 name; both pointers belong to the
        /// caller for the length of the call.
        /// </summary>
        public nuint CodeSize; public nint Code; public nint EntryPoint; public uint Format; public int Stage;
        public uint Samplers, StorageTextures, StorageBuffers, UniformBuffers, Properties;
    }

    /// <summary>SDL_GPURenderStateCreateInfo (64 bytes).</summary>
    public struct GpuRenderStateCreateInfo
    {
        /// <summary>
        /// Each count gives the number of entries behind the pointer that follows it.
        /// </summary>
        public nint FragmentShader; public int SamplerBindingCount; public nint SamplerBindings;
        public int StorageTextureCount; public nint StorageTextures; public int StorageBufferCount; public nint StorageBuffers;
        public uint Properties;
    }
}
