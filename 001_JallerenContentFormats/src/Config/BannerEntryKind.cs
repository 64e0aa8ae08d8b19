/*
 * Two banner entry kinds with explicit values 0 and 1.
 */
namespace Jalleren.Content.Formats.Config;

public enum BannerEntryKind
{
    DisplayRow = 0,
    DiagnosticString = 1
}
