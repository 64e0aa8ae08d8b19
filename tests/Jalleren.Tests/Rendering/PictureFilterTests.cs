/*
 * Checks the picture filters: the reference renderer against the CRT layer factors, the prescale
 * and scanline-depth helpers, and the parsing, naming and classification of PictureFilter values.
 * Most cases are theories whose rows are worked examples.
 */
using Jalleren.Platform;
using Jalleren.Rendering;

namespace Jalleren.Tests.Rendering;

public class PictureFilterTests
{
    private static readonly uint[] BlackWhite = [0xFF000000, 0xFFFFFFFF];

    /// <summary>
    /// Two texels are stretched to three pixels. Sharp repeats a whole texel in each pixel. Even
    /// blends only the middle pixel, which straddles the texel border, giving half grey 0x80.
    /// </summary>
    [Theory]
    [InlineData(PictureFilter.Sharp, new uint[] { 0xFF000000, 0xFFFFFFFF, 0xFFFFFFFF })]
    [InlineData(PictureFilter.Even, new uint[] { 0xFF000000, 0xFF808080, 0xFFFFFFFF })]
    public void SharpTakesTheNearestTexelAndEvenBlendsOnlyAtBlockBorders(PictureFilter filter, uint[] expected)
        => Assert.Equal(expected, PictureFilterReference.Render(BlackWhite, 2, 1, filter, 3, 1));

    [Fact]
    public void CrtReferenceMatchesTheFactorsTheShaderLayersCarry()
    {
        uint[] white = [.. Enumerable.Repeat(0xFFFFFFFFu, 4)];

        uint[] crt = PictureFilterReference.Render(white, 2, 2, PictureFilter.Crt, 6, 6);
        var (primary, secondary) = PictureFilterMath.CrtLayers(6, 6, 2);

        Assert.Equal(primary, crt);
        Assert.Contains(secondary, s => s != 0xFF000000);
        // With curvature 2 the CRT corner pixel falls off the bent picture and turns black, while
        // Sharp ignores curvature.
        Assert.Equal(0xFF000000u, PictureFilterReference.Render(white, 2, 2, PictureFilter.Crt, 6, 6, curvature: 2)[0]);
        Assert.Equal(0xFFFFFFFFu, PictureFilterReference.Render(white, 2, 2, PictureFilter.Sharp, 6, 6, curvature: 2)[0]);
    }

    /// <summary>
    /// The factor is the multiple of the source needed to cover the destination, rounded up, never
    /// below 1, and capped at 25. So 641 / 320 needs 3, 640 needs 2, 100 still gets 1, and 100000
    /// stops at 25.
    /// </summary>
    [Theory]
    [InlineData(641, 320, 3)]
    [InlineData(640, 320, 2)]
    [InlineData(100, 320, 1)]
    [InlineData(100_000, 320, 25)]
    public void PrescaleCoversTheDestinationWithinTheTextureLimit(int destination, int source, int factor)
        => Assert.Equal((factor, factor), PictureFilterMath.Prescale(destination, destination, source, source));

    /// <summary>
    /// Depth rises linearly from 0 at a row height of 1.5 to 0.45 at 3 and then stays there. 2.25
    /// is halfway, so 0.225.
    /// </summary>
    [Theory]
    [InlineData(1.0, 0.0)]
    [InlineData(2.25, 0.225)]
    [InlineData(3.0, 0.45)]
    [InlineData(9.0, 0.45)]
    public void ScanlinesDeepenFromOneAndAHalfToThreeRows(double rowHeight, double depth)
        => Assert.Equal(depth, PictureFilterMath.ScanlineDepthFor(rowHeight), 9);

    /// <summary>
    /// Parse trims and ignores case and accepts the alias smooth; Name returns one lowercase
    /// spelling.
    /// </summary>
    [Theory]
    [InlineData(" CrtPlus ", PictureFilter.CrtPlus, "crtplus")]
    [InlineData("smooth", PictureFilter.Even, "even")]
    [InlineData("SOFTCRT", PictureFilter.SoftCrt, "softcrt")]
    public void FilterNamesParseAndComeBackInTheirOwnSpelling(string text, PictureFilter filter, string name)
    {
        Assert.Equal(filter, PictureFilters.Parse(text));
        Assert.Equal(name, PictureFilters.Name(filter));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("nearest")]
    public void UnknownFilterNamesParseToNothing(string? text) => Assert.Null(PictureFilters.Parse(text));

    [Theory]
    [InlineData(PictureFilter.Sharp, false, false, PictureFilter.Sharp, PictureFilter.Even)]
    [InlineData(PictureFilter.Soft, false, true, PictureFilter.Even, PictureFilter.SoftCrt)]
    [InlineData(PictureFilter.SoftCrt, true, true, PictureFilter.Crt, PictureFilter.Hq)]
    [InlineData(PictureFilter.Hq, false, true, PictureFilter.Even, PictureFilter.Crt)]
    [InlineData(PictureFilter.Crt, true, false, PictureFilter.Crt, PictureFilter.CrtPlus)]
    [InlineData(PictureFilter.CrtPlus, true, true, PictureFilter.Crt, PictureFilter.Sharp)]
    public void EachFilterKnowsItsKindItsStandInAndItsNext(PictureFilter filter, bool crt, bool shader, PictureFilter without, PictureFilter next)
        => Assert.Equal((crt, shader, without, next),
            (PictureFilters.IsCrt(filter), PictureFilters.NeedsShader(filter), PictureFilters.WithoutShader(filter), PictureFilters.Next(filter)));
}
