namespace Jalleren.Platform.Reporting;

/// <summary>
/// The crash message box's buttons, numbered as the box numbers them: the host casts the id of
/// the button clicked to this, so the order and the values are fixed.
/// </summary>
public enum CrashChoice
{
    OpenForm = 0,
    ShowFile = 1,
    Close = 2,
}
