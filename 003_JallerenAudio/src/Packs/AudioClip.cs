using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace Jalleren.Audio.Packs;

/// <summary>A decoded sound, interleaved stereo, floats -1..1 at the core's rate.</summary>
/// <remarks>
/// WAV and Ogg Vorbis are decoded in managed code (`NVorbis` for Ogg).
/// Sound decoded elsewhere is wrapped as it is through <see cref="FromStereo"/>.
/// </remarks>
public sealed class AudioClip
{
    private AudioClip(float[] samples, int sampleRate)
    {
        // FromStereo and two-channel input keep the caller's array itself, not a copy.
        Samples = samples;
        SampleRate = sampleRate;
    }

    /// <summary>Interleaved stereo floats.</summary>
    public float[] Samples { get; }

    /// <summary>The rate the core mixes at - the source is resampled to it.</summary>
    public int SampleRate { get; }

    /// <summary>How many frames - one per stereo pair - the clip plays.</summary>
    public int Frames => Samples.Length / 2;

    /// <summary>Reads a .wav or .ogg and resamples it to <paramref name="sampleRate"/>.</summary>
    /// <exception cref="InvalidDataException">The file is not one we can play.</exception>
    public static AudioClip Load(string path, int sampleRate)
    {
        var (decoded, channels, rate) = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => ReadWav(File.ReadAllBytes(path)),
            ".ogg" => ReadOgg(path),
            _ => throw new InvalidDataException("not a .wav or .ogg file"),
        };
        var audio = Resample(ToStereo(decoded, channels), rate, sampleRate);
        return new(audio, sampleRate);
    }

    /// <summary>Wraps interleaved stereo already in hand at <paramref name="sampleRate"/>, as it is.</summary>
    public static AudioClip FromStereo(float[] interleaved, int sampleRate) =>
        new(interleaved, sampleRate);

    /// <summary>Reads an Ogg Vorbis file in managed code.</summary>
    private static (float[] Decoded, int Channels, int Rate) ReadOgg(string path)
    {
        // NVorbis failures become InvalidDataException, the single type Load documents for
        // unplayable files.
        try
        {
            using var reader = new VorbisReader(path);
            var channels = reader.Channels;
            var rate = reader.SampleRate;
            var decoded = new List<float>();
            // The buffer holds a whole number of frames, so each read ends on a frame boundary.
            var chunk = new float[channels * 4096];
            int read;
            while ((read = reader.ReadSamples(chunk, 0, chunk.Length)) > 0)
                decoded.AddRange(chunk.AsSpan(0, read));
            if (channels < 1 || rate < 1)
                throw new InvalidDataException("no audio stream");
            return (decoded.ToArray(), channels, rate);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or EndOfStreamException or
            NotSupportedException)
        {
            throw new InvalidDataException($"not an Ogg Vorbis file ({ex.Message})", ex);
        }
    }

    /// <summary>Reads PCM or float32 WAV - whole-sample formats only.</summary>
    internal static (float[] Decoded, int Channels, int Rate) ReadWav(byte[] file)
    {
        var span = file.AsSpan();
        if (span.Length < 12 || !span[..4].SequenceEqual("RIFF"u8) || !span[8..12].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("not a RIFF WAVE file");

        var format = 0;
        var channels = 0;
        var rate = 0;
        var bits = 0;
        for (var at = 12; at + 8 <= span.Length;)
        {
            var id = span.Slice(at, 4);
            // The chunk size is clamped to the bytes left, so an oversized or truncated header
            // cannot slice past the end, and a cut-off data chunk still decodes what is present.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(at + 4, 4)), span.Length - at - 8);
            var body = span.Slice(at + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                if (format == 0xfffe && size >= 26) // extensible: the real format is in the guid
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                // A data chunk seen before any valid fmt chunk is rejected, because it cannot be
                // decoded without the format.
                if (channels < 1 || rate < 1)
                    throw new InvalidDataException("the data comes before the format");
                return (Decode(body, format, bits), channels, rate);
            }

            // The odd-size pad byte is skipped even though it is not counted in the size.
            at += 8 + size + (size & 1); // chunks are padded to even
        }

        throw new InvalidDataException("no sound data");
    }

    /// <summary>Turns the sample frames into floats from -1 to 1.</summary>
    private static float[] Decode(ReadOnlySpan<byte> body, int format, int bits)
    {
        var size = bits / 8;
        // This check runs before sizing, so size is never zero in the division below.
        if (!((format == 1 && bits is 8 or 16 or 24 or 32) || (format == 3 && bits == 32)))
            throw new InvalidDataException(
                $"format {format} with {bits}-bit samples is not supported (PCM 8/16/24/32-bit or 32-bit float)");

        // A trailing partial sample is dropped by the integer division.
        var decoded = new float[body.Length / size];
        for (var at = 0; at < decoded.Length; at++)
        {
            var sample = body.Slice(at * size, size);
            decoded[at] = (format, bits) switch
            {
                (3, 32) => BinaryPrimitives.ReadSingleLittleEndian(sample),
                (_, 8) => (sample[0] - 128) / 128f, // 8-bit PCM is unsigned
                (_, 16) => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                (_, 24) => (((sample[0] << 8) | (sample[1] << 16) | (sample[2] << 24)) >> 8) / 8388608f, // read as 32, shifted down
                _ => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
            };
        }

        return decoded;
    }

    /// <summary>The mixer is stereo; a mono file is doubled, anything wider keeps its first two channels.</summary>
    private static float[] ToStereo(float[] samples, int channels)
    {
        if (channels == 2)
            return samples;
        // Channels is at least 1 from both readers, and a trailing partial frame is dropped.
        var frames = samples.Length / channels;
        var stereo = new float[frames * 2];
        for (var at = 0; at < frames; at++)
        {
            stereo[2 * at] = samples[at * channels];
            stereo[2 * at + 1] = samples[at * channels + (channels > 1 ? 1 : 0)];
        }

        return stereo;
    }

    /// <summary>Linear interpolation - the same cheap resampling the core does.</summary>
    internal static float[] Resample(float[] stereo, int from, int to)
    {
        // Input with fewer than two frames is returned unchanged.
        if (from == to || stereo.Length < 4)
            return stereo;
        var frames = stereo.Length / 2;
        // The product goes through long so long clips cannot overflow; 44100 frames from 44100 to
        // 48000 Hz gives 48000 frames, rounded down.
        var out_ = (int)((long)frames * to / from);
        var resampled = new float[out_ * 2];
        // Each output frame advances this far in the source, for example 44100 / 48000 = 0.91875.
        var step = (double)from / to;
        for (var at = 0; at < out_; at++)
        {
            var source = at * step;
            var index = (int)source;
            var frac = (float)(source - index);
            // The last output frames clamp to the final source frame instead of reading past the
            // end.
            var next = Math.Min(index + 1, frames - 1);
            resampled[2 * at] = stereo[2 * index] + ((stereo[2 * next] - stereo[2 * index]) * frac);
            resampled[2 * at + 1] = stereo[2 * index + 1] + ((stereo[2 * next + 1] - stereo[2 * index + 1]) * frac);
        }

        return resampled;
    }
}
