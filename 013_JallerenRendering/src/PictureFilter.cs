using Jalleren.Platform;
using System.Runtime.CompilerServices;

namespace Jalleren.Rendering
{
 /// <summary>The arithmetic the picture filters are painted with.</summary>
 public static class PictureFilterMath
 {
 /// <summary>
 /// How much a scanline dips below its crest. One is full black at the bottom and
 /// the top.
 /// </summary>
 public const double ScanlineDepth = 0.45;

 public const double MaskStrength = 0.12;

 /// <summary>What the mask keeps of the channels a column does not favour.</summary>
 public const double KeptBrightness = 0.88;

 public const double SoftSpreadX = 0.68;
 public const double SoftSpreadY = 0.32;
 public const double SoftColourSpread = 0.4;

 public const double PlusBeamDark = 0.2;
 public const double PlusBeamBright = 0.36;
 public const double PlusMaskStrength = 0.3;
 public const double PlusSpreadX = 0.4;
 public const double PlusGlowSpread = 1;
 public const double PlusGlowAmount = 0.12;
 public const double PlusKeptBrightness = 0.86;

 /// <summary>How far apart two channels may be and still count as the same colour.</summary>
 public const double HqSameColour = 1.5 / 255;

 /// <summary>How much a neighbour's colour difference from the centre leaves of its weight.</summary>
 public static double SoftNearness(double dr, double dg, double db)
 => System.Math.Exp(-0.5 * (dr * dr + dg * dg + db * db) / (SoftColourSpread * SoftColourSpread));

 /// <summary>
 /// 0.28 is midway between PlusBeamDark and PlusBeamBright. One over 0.28 times the root of two pi,
 /// about 1.42, brings a beam of that width summed over rows one apart to about one.
 /// </summary>
 public static double PlusBeamGain
 => 1 / (0.28 * System.Math.Sqrt(2 * System.Math.PI));

 public static double PlusMaskGain
 => 1.075;

 /// <summary>The whole-number prescale per axis: enough to cover the destination, within <paramref name="maxTexture"/>.</summary>
 public static (int, int) Prescale(int destinationWidth, int destinationHeight, int sourceWidth, int sourceHeight, int maxTexture = 8192)
 {
 // This rounds up: 641 pixels over a 320-texel source give 3, and 640 give 2. It is never below 1
 // and never above max over source, which is 25 for 320 with 8192. A source of 0 counts as 1.
 static int Factor(int destination, int source, int max)
 => System.Math.Clamp(
 (destination + source - 1) / System.Math.Max(1, source),
 1,
 System.Math.Max(1, max / System.Math.Max(1, source)));

 return (Factor(destinationWidth, sourceWidth, maxTexture), Factor(destinationHeight, sourceHeight, maxTexture));
 }

 /// <summary>Where <see cref="ScanlineDepth"/> begins for rows this flat: nothing below one and a half source rows, all of it from twice that, linear between.</summary>
 [MethodImpl(MethodImplOptions.AggressiveInlining)]
 public static double ScanlineDepthFor(double rowHeight)
 => ScanlineDepth * System.Math.Clamp((rowHeight - 1.5) / (2.0 * 0.75), 0, 1);

 /// <summary>The gain that makes up for what the scanline and the mask take away.</summary>
 public static double CrtGain(double depth)
 => KeptBrightness / ((1 - depth / 2) * 0.92);

 /// <summary>Per-pixel RGB factors: the scanline for its row, the gain, and the mask for its column.</summary>
 public static float[] CrtFactors(int width, int height, int sourceHeight = 200)
 {
 var rowHeight = (double)height / System.Math.Max(1, sourceHeight);
 // Rows of 2.25 pixels get half of ScanlineDepth, 0.225. Rows of 3 pixels or more get all of it,
 // 0.45.
 var depth = ScanlineDepthFor(rowHeight);
 // A row's scanline averages 1 - depth / 2, and three columns of mask average (1 + 2 * 0.88) / 3 =
 // 0.92. This gain therefore brings the mean factor to KeptBrightness: depth 0.45 gives 0.88 /
 // 0.713, about 1.23.
 var gain = CrtGain(depth);
 var scanline = new double[height];

 for (var row = 0; row < height; row += 1)
 {
 // Row centres are measured in source rows. Fraction 0, at a source row's edge, gives the darkest
 // value, 1 - depth; fraction 0.5, its middle, gives 1.
 var v = (row + 0.5) / rowHeight;
 var fraction = v - System.Math.Floor(v);

 scanline[row] = 1 - depth * (1 + System.Math.Cos(2 * System.Math.PI * fraction)) / 2;
 }

 var factors = new float[width * height * 3];

 for (var y = 0; y < height; y += 1)
 {
 for (var x = 0; x < width; x += 1)
 {
 var i = (y * width + x) * 3;

 for (var k = 0; k < 3; k += 1)
 {
 // Column 0 favours red, 1 green and 2 blue, matching the order of k.
 double mask = (x % 3) == k ? 1 : KeptBrightness;
 factors[i + k] = (float)(gain * scanline[y] * mask);
 }
 }
 }

 return factors;
 }

 /// <summary><see cref="CrtFactors"/> as two ARGB layers: the part up to one, and the excess above it.</summary>
 public static (uint[] Primary, uint[] Secondary) CrtLayers(int width, int height, int sourceHeight = 200)
 {
 var factors = CrtFactors(width, height, sourceHeight);
 var primary = new uint[width * height];
 var secondary = new uint[width * height];

 for (var i = 0; i < primary.Length; i += 1)
 {
 uint first = 0xFF000000, second = 0xFF000000;

 for (var k = 0; k < 3; k += 1)
 {
 var f = factors[i * 3 + k];
 var shift = 16 - 8 * k;
 // Factors can exceed one, so the first layer holds up to one and the second holds the excess. A
 // factor of 1.234 gives 255 in the first and 60 in the second.
 first |= (uint)System.Math.Round(System.Math.Min(f, 1f) * 255f) << shift;
 second |= (uint)System.Math.Round(System.Math.Clamp(f - 1f, 0f, 1f) * 255f) << shift;
 }

 primary[i] = first;
 secondary[i] = second;
 }

 return (primary, secondary);
 }
 }

 /// <summary>
 /// The built-in picture renderer: one picture through one filter. <c>argb</c> is
 /// sourceWidth * sourceHeight, rows first, ARGB 0xAARRGGBB.
 /// </summary>
 public static class PictureFilterReference
 {
 /// <summary>A colour with its channels from 0 to 1.</summary>
 internal readonly record struct Rgba(double R, double G, double B, double A)
 {
 public static Rgba operator +(Rgba a, Rgba b) =>
 new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
 public static Rgba operator *(Rgba a, double k) =>
 new(a.R * k, a.G * k, a.B * k, a.A * k);

 public static Rgba Lerp(Rgba a, Rgba b, double t) =>
 a * (1 - t) + b * t;

 public double Luma => 0.299 * R + 0.587 * G + 0.114 * B;

 /// <summary>A tolerance rather than exact equality.</summary>
 public bool Same(Rgba o)
 => System.Math.Abs(R - o.R) < PictureFilterMath.HqSameColour
 && System.Math.Abs(G - o.G) < PictureFilterMath.HqSameColour
 && System.Math.Abs(B - o.B) < PictureFilterMath.HqSameColour
 && System.Math.Abs(A - o.A) < PictureFilterMath.HqSameColour;
 }

 internal sealed class Picture
 {
 private uint[] _argb;
 private int _sourceWidth, _sourceHeight, _width, _height;
 private readonly (int, int) _k;
 private readonly double _rowHeight;

 public Picture(uint[] argb, int sourceWidth, int sourceHeight, int width, int height)
 {
 _argb = argb;
 _sourceWidth = sourceWidth;
 _sourceHeight = sourceHeight;
 _width = width;
 _height = height;
 _k = PictureFilterMath.Prescale(_width, _height, _sourceWidth, _sourceHeight, 8192);
 _rowHeight = (double)_height / _sourceHeight;
 }

 public Rgba Texel(int x, int y)
 {
 // Coordinates past an edge repeat the edge texel, so taps never leave the picture.
 var c = _argb[System.Math.Clamp(y, 0, _sourceHeight - 1) * _sourceWidth
 + System.Math.Clamp(x, 0, _sourceWidth - 1)];
 return new((c >> 16 & 0xFF) / 255.0, (c >> 8 & 0xFF) / 255.0, (c & 0xFF) / 255.0, (c >> 24 & 0xFF) / 255.0);
 }

 public Rgba Nearest(double px, double py)
 => Texel((int)System.Math.Floor(px * _sourceWidth / _width), (int)System.Math.Floor(py * _sourceHeight / _height));

 /// <summary>Bilinear sampling of the picture prescaled by whole texels.</summary>
 public Rgba Even(double px, double py)
 {
 var (x0, x1, tx) = Tap(px, _width, _sourceWidth, _k.Item1);
 var (y0, y1, ty) = Tap(py, _height, _sourceHeight, _k.Item2);

 var far = Rgba.Lerp(Texel(x0, y0), Texel(x1, y0), tx);
 var near = Rgba.Lerp(Texel(x0, y1), Texel(x1, y1), tx);
 return Rgba.Lerp(far, near, ty);
 }

 private static (int, int, double) Tap(double p, int size, int source, int k)
 {
 var prescaled = source * k;
 // This is the position in prescaled texels, measured from texel centres.
 var s = p * prescaled / size - 0.5;
 var floor = System.Math.Floor(s);
 var t = s - floor;
 // Dividing by k maps both taps back to source texels. Within one prescaled block they match and
 // the weight drops to 0, so only block borders blend. With k of 3, s of 2.4 blends source texels
 // 0 and 1, while s of 1.4 shows texel 0 alone.
 var a = (int)System.Math.Clamp(floor, 0, prescaled - 1) / k;
 var b = (int)System.Math.Clamp(floor + 1, 0, prescaled - 1) / k;
 return (a, b, a == b ? 0 : t);
 }

 /// <summary>
 /// A five-by-five Gaussian about the nearest texel, each tap weighed down further by how far
 /// its colour is from the centre's.
 /// </summary>
 public Rgba Soft(double px, double py)
 {
 var u = px * _sourceWidth / _width - 0.5;
 var v = py * _sourceHeight / _height - 0.5;
 // The centre texel's colour sets how far the other taps are weighed down.
 var cu = (int)System.Math.Floor(u + 0.5);
 var cv = (int)System.Math.Floor(v + 0.5);
 var center = Texel(cu, cv);

 var sum = new Rgba(0, 0, 0, 0);
 double w = 0;

 for (var j = -2; j <= 2; j += 1)
 {
 // Spreads are in source texels, wider across (0.68) than down (0.32).
 var nv = (cv + j - v) / PictureFilterMath.SoftSpreadY;

 for (var i = -2; i <= 2; i += 1)
 {
 var x = (cu + i - u) / PictureFilterMath.SoftSpreadX;
 var values = Texel(cu + i, cv + j);

 var weight = System.Math.Exp(-0.5 * (x * x + nv * nv))
 * PictureFilterMath.SoftNearness(
 values.R - center.R,
 values.G - center.G,
 values.B - center.B);

 // Taps are premultiplied so transparent ones add weight but no colour. Straight undoes this and
 // leaves a fully transparent result as it is.
 sum += Premultiplied(values) * weight;
 w += weight;
 }
 }

 return Straight(sum * (1 / w));
 }

 private static Rgba Premultiplied(Rgba c)
 => new(c.R * c.A, c.G * c.A, c.B * c.A, c.A);

 private static Rgba Straight(Rgba c)
 => c.A > 0 ? new(c.R / c.A, c.G / c.A, c.B / c.A, c.A) : c;

 /// <summary>
 /// A five-by-five Gaussian about source point (<paramref name="u"/>, <paramref name="v"/>).
 /// </summary>
 public Rgba Gauss(double u, double v, double spreadX, double spreadY)
 {
 var cu = (int)System.Math.Floor(u + 0.5);
 var cv = (int)System.Math.Floor(v + 0.5);
 var sum = new Rgba(0, 0, 0, 0);
 double w = 0;

 for (var j = -2; j <= 2; j += 1)
 {
 var nv = (cv + j - v) / spreadY;

 for (var i = -2; i <= 2; i += 1)
 {
 var x = (cu + i - u) / spreadX;
 var weight = System.Math.Exp(-0.5 * (x * x + nv * nv));

 sum += Premultiplied(Texel(cu + i, cv + j)) * weight;
 w += weight;
 }
 }

 return Straight(sum * (1 / w));
 }

 /// <summary>The scanline for output row <paramref name="py"/> and the mask for column <paramref name="x"/>, with the gain.</summary>
 public Rgba Mask(Rgba c, double py, int x)
 {
 var depth = PictureFilterMath.ScanlineDepthFor(_rowHeight);
 var gain = PictureFilterMath.CrtGain(depth);
 // py is a pixel centre, like row + 0.5 in CrtFactors, so both give the same scanline for the same
 // row height.
 var fraction = py / _rowHeight;
 var scanline = 1 - depth * (1 + System.Math.Cos(2 * System.Math.PI * (fraction - System.Math.Floor(fraction)))) / 2;

 // the channel a column favours: x mod 3.
 double M(int channel)
 => gain * scanline * ((x % 3) == channel ? 1 : PictureFilterMath.KeptBrightness);

 return new(c.R * M(0), c.G * M(1), c.B * M(2), c.A);
 }

 /// <summary>The even sampling, blended towards a neighbour where a diagonal edge passes, else left as it is.</summary>
 public Rgba Hq(double px, double py)
 {
 var even = Even(px, py);
 var u = px * _sourceWidth / _width;
 var v = py * _sourceHeight / _height;
 var x0 = (int)System.Math.Floor(u);
 var y0 = (int)System.Math.Floor(v);
 var fx = u - x0;
 var fy = v - y0;
 // dx and dy point to the neighbours on the side of the texel the point sits nearer. mx and my run
 // from 0.5 to 1 and say how close to that side it is.
 var dx = fx >= 0.5 ? 1 : -1;
 var dy = fy >= 0.5 ? 1 : -1;
 var mx = dx > 0 ? fx : 1 - fx;
 var my = dy > 0 ? fy : 1 - fy;

 var t0 = Texel(x0, y0);
 var tx = Texel(x0 + dx, y0);
 var ty = Texel(x0, y0 + dy);
 var txy = Texel(x0 + dx, y0 + dy);

 // An edge is taken only where both side neighbours and the diagonal share a colour the centre
 // lacks, and a texel beyond one side matches the centre.
 if (!(tx.Same(ty) && !t0.Same(tx) && txy.Same(tx)
 && (Texel(x0 - dx, y0 + dy).Same(t0) || Texel(x0 + dx, y0 - dy).Same(t0))))
 return even;

 // The blend is half where mx + my is 1.5. It ramps over about one output pixel, since the divisor
 // is source texels per pixel on both axes.
 var m = System.Math.Clamp((mx + my - 1.5) / ((double)_sourceWidth / _width + (double)_sourceHeight / _height) + 0.5, 0, 1);
 return Rgba.Lerp(even, tx, m);
 }

 /// <summary>A five-tap horizontal Gaussian along source row <paramref name="row"/> about <paramref name="u"/>.</summary>
 public Rgba Row(int row, double u)
 {
 var cu = (int)System.Math.Floor(u + 0.5);
 var sum = new Rgba(0, 0, 0, 0);
 double w = 0;

 for (var i = -2; i <= 2; i += 1)
 {
 var x = (cu + i - u) / PictureFilterMath.PlusSpreadX;
 var weight = System.Math.Exp(-0.5 * x * x);

 // Unlike Gauss, these taps are not premultiplied.
 sum += Texel(cu + i, row) * weight;
 w += weight;
 }

 return sum * (1 / w);
 }

 /// <summary>Beams whose width follows their brightness, a mask over them and a glow added.</summary>
 public Rgba Plus(double px, double py, int x)
 {
 double Channel(double v, double y, int channel) =>
 v * PictureFilterMath.PlusMaskGain * ((x % 3) == channel ? 1 : 0.7) + PictureFilterMath.PlusGlowAmount * y;

 var u = px * _sourceWidth / _width - 0.5;
 var v = py * _sourceHeight / _height;
 // cv is the source row whose centre lies at or above v. Rows cv - 1 to cv + 2 give two rows on
 // each side.
 var cv = (int)System.Math.Floor(v - 0.5);
 var beam = new Rgba(0, 0, 0, 0);

 // four rows, each a beam as wide as its brightness asks.
 for (var r = cv - 1; r <= cv + 2; r += 1)
 {
 var line = Row(System.Math.Clamp(r, 0, _sourceHeight - 1), u);
 // Beam width runs from 0.2 source rows for black to 0.36 for white, set by the clamped luma.
 var s = PictureFilterMath.PlusBeamDark + (PictureFilterMath.PlusBeamBright - PictureFilterMath.PlusBeamDark) * System.Math.Clamp(line.Luma, 0, 1);
 var nv = (v - (r + 0.5)) / s;
 beam += line * System.Math.Exp(-0.5 * nv * nv);
 }

 beam *= PictureFilterMath.PlusBeamGain;

 // from the plain rows towards the beams as far as the scanline depth allows.
 var t = v - 0.5 - cv;
 var flat = Rgba.Lerp(
 Row(System.Math.Clamp(cv, 0, _sourceHeight - 1), u),
 Row(System.Math.Clamp(cv + 1, 0, _sourceHeight - 1), u),
 t);
 // A weight of 0, for rows under 1.5 pixels, gives plain interpolated rows. A weight of 1, from 3
 // pixels up, gives the beams alone.
 var primary = Rgba.Lerp(flat, beam, PictureFilterMath.ScanlineDepthFor(_rowHeight) / PictureFilterMath.ScanlineDepth);
 var glow = Gauss(u, v - 0.5, PictureFilterMath.PlusGlowSpread, PictureFilterMath.PlusGlowSpread);

 // Unfavoured channels keep 0.7, and the glow adds 0.12 of its own channel. Alpha is always 1.
 return new Rgba(Channel(primary.R, glow.R, 0), Channel(primary.G, glow.G, 1), Channel(primary.B, glow.B, 2), 1);
 }
 }

 public static uint[] Render(System.ReadOnlySpan<uint> argb, int sourceWidth, int sourceHeight,
 PictureFilter filter, int width, int height, double curvature = 0)
 {
 // The span is copied, so the picture holds its own array.
 var pic = new Picture(argb.ToArray(), sourceWidth, sourceHeight, width, height);

 // only the crt filters bend the screen.
 var bend = PictureFilters.IsCrt(filter) ? curvature : 0;
 var destination = new uint[width * height];

 for (var y = 0; y < height; y += 1)
 {
 for (var x = 0; x < width; x += 1)
 {
 double px = x + 0.5, py = y + 0.5;

 // Only a positive curvature bends; zero or a negative value leaves every point where it is.
 if (bend > 0)
 {
 double sx = px / width - 0.5, sy = py / height - 0.5;
 var l2 = sx * sx + sy * sy;
 // Each point is pushed out by its squared distance from the centre. A corner pixel with bend 0.1
 // moves about 0.025 of the size further out.
 px = (px / width + sx * l2 * bend) * width;
 py = (py / height + sy * l2 * bend) * height;

 // Points pushed past the picture are painted opaque black.
 if (px < 0 || py < 0 || px > width || py > height)
 {
 destination[y * width + x] = 0xFF000000;
 continue;
 }
 }

 // Any filter not listed falls back to Nearest.
 var c = filter switch
 {
 PictureFilter.Sharp => pic.Nearest(px, py),
 PictureFilter.Even => pic.Even(px, py),
 PictureFilter.Soft => pic.Soft(px, py),
 PictureFilter.SoftCrt => pic.Mask(pic.Soft(px, py), py, x),
 PictureFilter.Hq => pic.Hq(px, py),
 PictureFilter.Crt => pic.Mask(pic.Even(px, py), py, x),
 PictureFilter.CrtPlus => pic.Plus(px, py, x),
 _ => pic.Nearest(px, py),
 };

 // Channels are rounded and clamped because the gains can lift them past 1. The output is always
 // opaque, whatever the source alpha.
 destination[y * width + x] = 0xFF000000
 | (uint)System.Math.Clamp(System.Math.Round(c.R * 255), 0, 255) << 16
 | (uint)System.Math.Clamp(System.Math.Round(c.G * 255), 0, 255) << 8
 | (uint)System.Math.Clamp(System.Math.Round(c.B * 255), 0, 255);
 }
 }

 return destination;
 }
 }
}
