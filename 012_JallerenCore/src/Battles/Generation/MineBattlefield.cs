namespace Jalleren.Core.Battles.Generation;

public static class MineBattlefield
{
    /// <summary>1C21:1860-1CE9: builds the mine field for the given
    /// battlefield from its hill specs.</summary>
    public static int Build(GenerationState g, int battlefield, (int H, int W, int D)[] specs)
    {
        // A new builder is made for each call over the shared generation state.
        var b = new MineBuilder(g);
        return b.Build(battlefield, specs);
    }
}
