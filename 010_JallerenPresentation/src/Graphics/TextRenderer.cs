/*
 * Defines enums for option kinds and horizontal text alignment.
 */
namespace Jalleren.Presentation.Graphics;

/// <summary>
/// Battle alone is negative, at -1; the others count up from zero.
/// </summary>
public enum OptionKind { Battle = -1, Plain = 0, Items = 1, Saints = 2 }
public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
