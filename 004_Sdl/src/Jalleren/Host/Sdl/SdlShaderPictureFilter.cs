using System.Runtime.InteropServices;
using Jalleren.Platform;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The picture filters as a fragment shader on SDL's "gpu" renderer (SDL 3.4's GPU render
/// state). The shader is embedded as <c>Jalleren.Host.Sdl.Shaders.picture.frag.spv</c> or
/// <c>.dxil</c>; it gets one sampler (the game's texture) and one uniform block: the source and
/// destination sizes, the filter's number and the curvature. Where the renderer is not the GPU
/// one, or no shader for its device is embedded, there is no shader filter and SDL's drawing is used.
/// </summary>
internal sealed unsafe class SdlShaderPictureFilter : IPictureFilterRenderer
{
    private const uint FormatSpirv = 2, FormatDxil = 8;
    private const int FragmentStage = 1;

    private readonly nint _renderer, _device, _shader, _state;

    /// <summary>The GPU device's driver ("vulkan", "direct3d12", …).</summary>
    public string? Driver { get; }
    public PictureFilter Filter { get; set; }
    public bool Curvature { get; set; }
    public string Kind => "shaders";

    private SdlShaderPictureFilter(nint renderer, nint device, nint shader, nint state)
    {
        (_renderer, _device, _shader, _state) = (renderer, device, shader, state);
        Driver = SdlNative.Text(SdlNative.SDL_GetGPUDeviceDriver(device));
    }

    /// <summary>The shader filter on this renderer, or null (with a line to <paramref name="log"/> on the GPU renderer) when it cannot run.</summary>
    public static IPictureFilterRenderer? Create(nint renderer, Action<string> log)
    {
        nint device = SdlNative.SDL_GetGPURendererDevice(renderer);
        if (device == nint.Zero) return null;
        uint formats = SdlNative.SDL_GetGPUShaderFormats(device);
        (uint format, string suffix) = (formats & FormatSpirv) != 0 ? (FormatSpirv, "spv") : (FormatDxil, "dxil");
        using Stream? resource = typeof(SdlShaderPictureFilter).Assembly
            .GetManifestResourceStream("Jalleren.Host.Sdl.Shaders.picture.frag." + suffix);
        if (resource is null || (formats & format) == 0)
        {
            log($"Picture filters: no {suffix} shader for the GPU renderer; SDL's drawing instead");
            return null;
        }
        byte[] code = new byte[resource.Length];
        resource.ReadExactly(code);
        nint entry = Marshal.StringToCoTaskMemUTF8("main");
        try
        {
            fixed (byte* bytes = code)
            {
                var info = new SdlNative.GpuShaderCreateInfo
                {
                    CodeSize = (nuint)code.Length, Code = (nint)bytes, EntryPoint = entry, Format = format,
                    Stage = FragmentStage, Samplers = 1, UniformBuffers = 1,
                };
                nint shader = SdlNative.SDL_CreateGPUShader(device, ref info);
                var stateInfo = new SdlNative.GpuRenderStateCreateInfo { FragmentShader = shader };
                nint state = shader == nint.Zero ? nint.Zero : SdlNative.SDL_CreateGPURenderState(renderer, ref stateInfo);
                if (state != nint.Zero) return new SdlShaderPictureFilter(renderer, device, shader, state);
                log("Picture filters: the shader could not start (" + SdlNative.GetErrorText() + "); SDL's drawing instead");
                if (shader != nint.Zero) SdlNative.SDL_ReleaseGPUShader(device, shader);
                return null;
            }
        }
        finally { Marshal.FreeCoTaskMem(entry); }
    }

    public void Begin(DisplayRectangle output, bool layered) { }

    /// <summary>The texture drawn through the shader, with this draw's uniforms.</summary>
    public void DrawGame(nint texture, int width, int height, DisplayRectangle destination, bool usesAccess)
    {
        float* uniforms = stackalloc float[8] { width, height, destination.Width, destination.Height,
                                                (float)Filter, Curvature ? 0.06f : 0f, 0, 0 };
        SdlNative.SDL_SetGPURenderStateFragmentUniforms(_state, 0, uniforms, 8 * sizeof(float));
        SdlNative.SDL_SetGPURenderState(_renderer, _state);
        SdlNative.RenderCopy(_renderer, texture,
            new SdlNative.SdlRect { X = destination.X, Y = destination.Y, Width = destination.Width, Height = destination.Height });
        SdlNative.SDL_SetGPURenderState(_renderer, nint.Zero);
    }

    public void Finish(DisplayRectangle output) { }

    public void Dispose()
    {
        SdlNative.SDL_DestroyGPURenderState(_state);
        SdlNative.SDL_ReleaseGPUShader(_device, _shader);
    }
}
