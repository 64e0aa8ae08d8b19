namespace Jalleren.Launcher;

/// <summary>The keys a surface passes on to the launcher; Paste is Ctrl+V or Shift+Insert.</summary>
public enum LauncherKey
{
    Up,
    Down,
    Left,
    Right,
    Enter,
    Escape,
    Tab,
    Backspace,
    Delete,
    Home,
    End,
    Paste
}
