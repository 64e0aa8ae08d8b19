using Jalleren.Core;
namespace Jalleren.Presentation;
/// <summary>
/// The bridge from the model to the UI's message window: each message holds for its
/// tick-paced display time.
/// </summary>
public sealed class SideWindowMessages : IGameMessages
{
    private readonly GameUi _ui;
    /// <summary>
    /// Show multiplies before dividing, so 100 ticks become 1,666 milliseconds. Dividing 1000 by 60
    /// first would truncate and give 1,600.
    /// </summary>
    public SideWindowMessages(GameUi ui) { _ui = ui; }

    /// <summary>One message, held for its 60ths-of-a-second display time.</summary>
    public void Show(string text, int ticks = 100)
        => new MessageBox(_ui).Show(text, ticks * 1000 / 60);

    /// <summary>A member-tagged message.</summary>
    public void Report(int member, string text, bool good) => CardScreen.Tell(_ui, text, member);
}
