namespace Jalleren.Content.Formats.Battles;

/// <summary>One decoration record: its sprite, a second frame, its drawing offset, and an optional box
/// size.</summary>
public sealed record TileDecoration(RowRunSprite Sprite, RowRunSprite SecondFrame, int OffsetX, int OffsetY,
    int BoxWidth = 0, int BoxHeight = 0);

/// <summary>A wall tile: the plain sprite, the sprite joined at its end, the one joined at its start, and
/// the one joined at both ends.</summary>
public sealed record WallTile(RowRunSprite Plain, RowRunSprite JoinedAtEnd, RowRunSprite JoinedAtStart,
    RowRunSprite JoinedBothEnds);

/// <summary>A floor object whose footprint is more than one node: its sprite, the box and sprite positions
/// of its parts, its footprint and height, and whether it varies.</summary>
public sealed record FurnitureTile(RowRunSprite Sprite, int[] BoxX, int[] BoxY, int[] SpriteX, int[] SpriteY,
    int Footprint, int Height, bool Varies);
