/*
 * Runs the launcher as a redraw-and-wait loop over a surface: the canvas is rebuilt only when the
 * size changes, the screen renders into it, its control areas and pixels go to the surface, and
 * each input waited for goes to the screen until one yields a choice.
 */
using Jalleren.Launcher.Drawing;

namespace Jalleren.Launcher;

public sealed class Launcher : ILauncher
{
    public LauncherResult Run(LauncherContext context, ILauncherSurface surface)
    {
        var model = new LauncherModel(context, surface.DisplaySize);
        var screen = new LauncherScreen(model, context, surface);
        Canvas? canvas = null;
        while (true)
        {
            (int width, int height) = surface.Size;
            if (canvas is null || canvas.Width != width || canvas.Height != height)
                canvas = new Canvas(width, height);
            screen.Render(canvas);
            surface.Controls(screen.ControlAreas);
            surface.Present(canvas.Pixels);
            // During a tooltip delay the wait runs out - tell the screen
            // time has passed (it shows the tooltip)
            var inputs = screen.TooltipPending
                ? surface.Wait(LauncherScreen.TooltipDelay)
                : surface.Wait();
            foreach (LauncherInput input in inputs)
            {
                LauncherChoice? choice = screen.Handle(input);
                // The first choice ends the run and drops any later inputs in the batch; changes
                // are gathered with the flag true only for Play.
                if (choice.HasValue)
                    return new LauncherResult(choice.Value, model.Settings(),
                        model.Changes(choice.Value == LauncherChoice.Play));
            }
        }
    }
}
