using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalleren.Rendering
{
 /// <summary>
 /// Map a source pixel's colour to the colour the surface shows.
 /// </summary>
 /// <remarks>
 /// Each channel is scaled and shifted, then rounded and clamped to 0 to 255.
 /// </remarks>
 public readonly record struct ColorLine(double Scale, double Red, double Green, double Blue)
 {
 /// <summary>What <paramref name="argb"/> becomes, alpha kept.</summary>
 public uint Apply(uint argb)
 => (argb & 0xFF000000)
 | (Channel(argb, 16, Red) << 16)
 | (Channel(argb, 8, Green) << 8)
 | Channel(argb, 0, Blue);

 /// <summary>
 /// The line as lookups: 0 keyed by red, 256 by green, 512 by blue, 768 bytes in all.
 /// </summary>
 public byte[] Table()
 {
 var lookups = new byte[3 * 256];

 for (var c = 0; c < 256; c++)
 {
 // Each channel is run through the line on its own, so a lookup holds the rounded, clamped result.
 // Scale 0.5 and Red 10 turn red 200 into 110.
 lookups[c] = (byte)Channel((uint)(c << 16), 16, Red);
 lookups[256 + c] = (byte)Channel((uint)(c << 8), 8, Green);
 lookups[512 + c] = (byte)Channel((uint)c, 0, Blue);
 }

 return lookups;
 }

 /// <summary>
 /// Halves round away from zero before the clamp: Scale 0.5 on a channel of 3 gives 1.5, which
 /// becomes 2. Results below 0 become 0 and results above 255 become 255.
 /// </summary>
 private uint Channel(uint argb, int shift, double offset)
 => (uint)System.Math.Clamp(
 (int)System.Math.Round(Scale * ((argb >> shift) & 0xFF) + offset, System.MidpointRounding.AwayFromZero),
 0,
 255);
 }

 /// <summary>
 /// The lines fitted to a picture's colour pairs, and which line each pair sits under.
 /// </summary>
 public sealed class ColorLines
 {
 /// <summary>How many lines a fit may make.</summary>
 public const int MaxLines = 4;

 /// <summary>
 /// How far a pair's shown colour may sit from where its line puts it, in 0 to 255 per
 /// channel, before the fit adds a line for it.
 /// </summary>
 public const double Tolerance = 6;

 /// <summary>The lines, the first fitted over every pair.</summary>
 public IReadOnlyList<ColorLine> Lines { get; }

 /// <summary>
 /// Each line's <see cref="ColorLine.Table"/>, in the order of <see cref="Lines"/>.
 /// </summary>
 public IReadOnlyList<byte[]> Tables { get; }

 /// <summary>Which line a pair's colours sit under.</summary>
 public int LineOf(uint own, uint shown)
 => _lineOfPair[(own, shown)];

 /// <summary>Where each pair's colours sit, filled by the fit.</summary>
 private readonly Dictionary<(uint Own, uint Shown), int> _lineOfPair;

 private ColorLines(ColorLine[] lines, Dictionary<(uint, uint), int> lineOfPair, int unchanged)
 {
 Lines = lines;
 _lineOfPair = lineOfPair;
 Unchanged = unchanged;

 var tables = new List<byte[]> { };
 tables.AddRange(
 from line in lines
 select line.Table());

 Tables = tables;
 }

 /// <summary>
 /// The line that covers the most pixels, or -1 where the pairs cover no more than half of
 /// the picture.
 /// </summary>
 public int Unchanged { get; }

 /// <summary>Put colours in and get lines out. <paramref name="pixels"/> is the picture's total.</summary>
 public static ColorLines Fit(IReadOnlyList<((uint Source, uint Shown) Pair, int Pixels)> pairs, int pixels)
 {
 var lines = new List<ColorLine> { FitLine(pairs, null, -1) };
 var lineOf = new int[pairs.Count];

 while (true)
 {
 // go round until the lines hold still, the way k-means does.
 for (var pass = 0; pass < 10; pass += 1)
 {
 var changed = false;

 for (var p = 0; p < pairs.Count; p += 1)
 {
 var best = 0;

 for (var line = 1; line < lines.Count; line += 1)
 {
 // The comparison is strict, so a tie keeps the lower-numbered line.
 if (Residual(pairs[p].Pair, lines[line]) < Residual(pairs[p].Pair, lines[best]))
 best = line;
 }

 changed |= best != lineOf[p];
 lineOf[p] = best;
 }

 for (var line = 0; line < lines.Count; line += 1)
 {
 // A line left with no pairs keeps its old values, since fitting it would divide by a zero weight.
 if (lineOf.Contains(line))
 lines[line] = FitLine(pairs, lineOf, line);
 }

 // At least two passes run and at most ten, even if the lines never settle.
 if (!changed && pass > 0)
 break;
 }

 // the pair its line carries worst, where that is beyond the tolerance
 var worst = -1;
 // Starting at the tolerance means only a pair strictly beyond it can start a new line.
 var worstResidual = Tolerance;

 for (var p = 0; p < pairs.Count; p += 1)
 {
 var residual = Residual(pairs[p].Pair, lines[lineOf[p]]);

 if (residual > worstResidual)
 {
 worst = p;
 worstResidual = residual;
 }
 }

 if (worst < 0 || lines.Count == MaxLines)
 break;

 // a flat line at that pair's shown colour
 var shown = pairs[worst].Pair.Shown;
 // Scale 0 sends every source colour to this one shown colour. The next round moves to it the
 // pairs it carries better.
 lines.Add(new ColorLine(0, (shown >> 16) & 0xFF, (shown >> 8) & 0xFF, shown & 0xFF));
 }

 var lineOfPair = new Dictionary<(uint, uint), int>();
 var coverage = new long[lines.Count];
 long total = 0;

 for (var p = 0; p < pairs.Count; p += 1)
 {
 // A pair listed twice keeps the line of its last entry, yet both entries add to the coverage.
 lineOfPair[pairs[p].Pair] = lineOf[p];
 coverage[lineOf[p]] += pairs[p].Pixels;
 total += pairs[p].Pixels;
 }

 var unchanged = -1;

 // The pairs must cover more than half: with 1000 pixels, pairs covering 500 give -1 and pairs
 // covering 501 pick a line.
 if (total * 2 > pixels)
 {
 unchanged = 0;

 for (var line = 1; line < lines.Count; line += 1)
 {
 if (coverage[line] > coverage[unchanged])
 unchanged = line;
 }
 }

 return new ColorLines(lines.ToArray(), lineOfPair, unchanged);
 }

 /// <summary>How far one colour's line puts it from where it now sits: worst channel.</summary>
 private static double Residual((uint Source, uint Shown) pair, ColorLine line)
 {
 var worst = 0.0;

 for (var channel = 0; channel < 3; channel += 1)
 {
 // The line's raw values, before rounding or clamping, are what gets compared with the shown
 // colour.
 worst = System.Math.Max(
 worst,
 System.Math.Abs(Channel(pair.Shown, channel) - (line.Scale * Channel(pair.Source, channel) + Offset(line, channel))));
 }

 return worst;
 }

 /// <summary>Least squares for one line, or for every pair where <paramref name="lineOfPair"/> is null.</summary>
 private static ColorLine FitLine(
 IReadOnlyList<((uint Own, uint Shown) Pair, int Pixels)> pairs,
 int[] lineOfPair,
 int line)
 {
 var weight = 0.0;
 Span<double> meanSrc = stackalloc double[3];
 Span<double> meanShown = stackalloc double[3];

 for (var p = 0; p < pairs.Count; p += 1)
 {
 if (lineOfPair is not null && lineOfPair[p] != line)
 continue;

 weight += pairs[p].Pixels;

 for (var channel = 0; channel < 3; channel += 1)
 {
 meanSrc[channel] += pairs[p].Pixels * Channel(pairs[p].Pair.Own, channel);
 meanShown[channel] += pairs[p].Pixels * Channel(pairs[p].Pair.Shown, channel);
 }
 }

 for (var channel = 0; channel < 3; channel += 1)
 {
 // The divisor is the pixel count of the counted pairs, so it must be above zero.
 meanSrc[channel] /= weight;
 meanShown[channel] /= weight;
 }

 // shown = scale * source + offset, least squares. Where the source is a colour shown
 // once there is nothing to slope over, and the offset is the whole of it.
 double spread = 0, numerator = 0;

 // One scale is shared by all three channels, so these sums pool the channels. Only the offsets
 // differ per channel.
 for (var p = 0; p < pairs.Count; p += 1)
 {
 if (lineOfPair is not null && lineOfPair[p] != line)
 continue;

 for (var channel = 0; channel < 3; channel += 1)
 {
 var dx = Channel(pairs[p].Pair.Own, channel) - meanSrc[channel];
 numerator += pairs[p].Pixels * dx * (Channel(pairs[p].Pair.Shown, channel) - meanShown[channel]);
 spread += pairs[p].Pixels * dx * dx;
 }
 }

 // The clamp to 0 to 1 keeps a line from inverting or amplifying. Example: one pixel each of 100
 // shown as 50 and 200 shown as 100 in every channel gives means 150 and 75, numerator 7500,
 // spread 15000 and scale 0.5.
 var scale = spread > 1e-9 ? System.Math.Clamp(numerator / spread, 0, 1) : 0;

 // The offsets put the line through the weighted means; in the example above they come to 0.
 return new ColorLine(
 scale,
 meanShown[0] - scale * meanSrc[0],
 meanShown[1] - scale * meanSrc[1],
 meanShown[2] - scale * meanSrc[2]);
 }

 private static double Channel(uint argb, int channel) => (argb >> (16 - 8 * channel)) & 0xFF;
 private static double Offset(ColorLine line, int channel) => channel switch { 0 => line.Red, 1 => line.Green, _ => line.Blue };

 }

 /// <summary>
 /// Colour lines applied per texel: each texel has the line it sits under, or -1 for none.
 /// </summary>
 public sealed class PaletteEffect
 {
 /// <summary>The lines and their tables.</summary>
 public ColorLines Lines { get; }
 /// <summary>For each texel, which line belongs to it, -1 for none.</summary>
 public int[] LineOf { get; }

 public PaletteEffect(ColorLines lines, int[] lineOf)
 {
 Lines = lines;
 LineOf = lineOf;
 }

 /// <summary>What texel <paramref name="texel"/> of colour <paramref name="argb"/> is shown as.</summary>
 public uint Apply(int texel, uint argb)
 => Apply(Lines.Tables, LineOf[texel], argb);

 /// <summary>One texel, from bytes. <paramref name="line"/> -1 passes through.</summary>
 internal static uint Apply(IReadOnlyList<byte[]> tables, int line, uint argb)
 {
 // A line of -1 returns the colour untouched, alpha and all.
 if (line < 0)
 return argb;

 var lookups = tables[line];

 return (argb & 0xFF000000)
 | ((uint)lookups[(int)(argb >>> 16) & 0xFF] << 16)
 | ((uint)lookups[256 + (int)((argb >>> 8) & 0xFF)] << 8)
 | lookups[512 + (int)(argb & 0xFF)];
 }
 }
}
