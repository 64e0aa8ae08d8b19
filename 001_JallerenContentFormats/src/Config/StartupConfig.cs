using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalleren.Content.Formats.Config;

/// <summary>
/// Decoded `config.drk`: the eight raw bytes, the four little-endian words they
/// hold, the sound driver selected by the first word, and the hardware settings
/// carried by the four words.
/// </summary>
public sealed record StartupConfig(
    string ResourceName,
    string HexBytes,
    IReadOnlyList<int> Words,
    StartupSoundDriverSelection SoundDriverSelection,
    StartupSoundDriverHardwareSettings SoundHardwareSettings)
{
    public string SelectedSoundDriver => SoundDriverSelection.DriverFileName;
    public string SelectedSoundBank => SoundDriverSelection.CompanionBankFileName;
}

/// <summary>
/// Sound-driver filename derived from the first `config.drk` word.
///
/// Values 0 to 3 select the prefix `a`, 4 to 6 select `p`, 7 selects `r`, 127
/// selects `i`, and every other value selects `n`; the prefix is followed by
/// `sound.dlc`. The companion bank keeps the driver's base name with a `.dlb`
/// extension.
/// </summary>
public sealed record StartupSoundDriverSelection(
    int ConfigValue,
    string DriverPrefix,
    string DriverFileName,
    string Evidence)
{
    public string CompanionBankFileName
    {
        get
        {
            // Only the last dot counts, so "asound.dlc" becomes "asound.dlb". A name with no dot
            // just gets ".dlb" added.
            int extension = DriverFileName.LastIndexOf('.');
            return extension < 0
                ? DriverFileName + ".dlb"
                : DriverFileName[..extension] + ".dlb";
        }
    }
}

public sealed record StartupSoundDriverHardwareSettings(
    int DeviceOrDriverWord,
    int BasePort,
    int Irq,
    int DmaChannel);

/// <summary>
/// Decodes an already-opened `config.drk` stream, which must hold exactly eight
/// bytes.
/// </summary>
public sealed class StartupConfigDecoder
{
    public const int ConfigByteLength = 8;
    public const string DefaultResourceName = "config.drk";

    public StartupConfig Decode(Stream stream, string resourceName = DefaultResourceName)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var bytes = new byte[ConfigByteLength];
        int total = 0;
        // Read may return fewer bytes than asked for, so keep reading until eight bytes arrive or
        // Read returns 0 at end of stream.
        while (total < bytes.Length)
        {
            int read = stream.Read(bytes, total, bytes.Length - total);
            if (read == 0)
                break;
            total += read;
        }

        if (total != ConfigByteLength)
            throw new StartupConfigDecodeException($"{resourceName} must contain exactly {ConfigByteLength} startup config bytes; read {total}.");
        // ReadByte returns -1 only at end of stream, so any ninth byte rejects the file. This
        // check consumes one byte from the caller's stream.
        if (stream.ReadByte() >= 0)
            throw new StartupConfigDecodeException($"{resourceName} contains trailing bytes after the {ConfigByteLength}-byte startup config.");

        return DecodeBytes(bytes, resourceName);
    }

    public static StartupConfig DecodeBytes(ReadOnlySpan<byte> bytes, string resourceName = DefaultResourceName)
    {
        if (bytes.Length != ConfigByteLength)
            throw new StartupConfigDecodeException($"{resourceName} must contain exactly {ConfigByteLength} startup config bytes; found {bytes.Length}.");

        var words = new[]
        {
            ReadWord(bytes, 0),
            ReadWord(bytes, 2),
            ReadWord(bytes, 4),
            ReadWord(bytes, 6),
        };
        var driver = SelectSoundDriver(words[0]);
        // The first word is used twice: it picks the driver and is also kept as
        // DeviceOrDriverWord.
        var hardware = new StartupSoundDriverHardwareSettings(words[0], words[1], words[2], words[3]);
        return new StartupConfig(resourceName, FormatHexBytes(bytes), words, driver, hardware);
    }

    /// <summary>
    /// This is an unsigned little-endian 16-bit value, so words run from 0 to 65535 and are never
    /// negative. For example, bytes 7F 00 give 127.
    /// </summary>
    private static int ReadWord(ReadOnlySpan<byte> bytes, int offset)
        => bytes[offset] | (bytes[offset + 1] << 8);

    /// <summary>
    /// Any value outside 0 to 7 other than 127 falls to 'n'. For example, 5 gives "psound.dlc" with
    /// bank "psound.dlb", and 8 gives "nsound.dlc".
    /// </summary>
    public static char DriverLetter(int configValue) => configValue switch
    {
        >= 0 and <= 3 => 'a',
        >= 4 and <= 6 => 'p',
        7 => 'r',
        127 => 'i',
        _ => 'n',
    };

    private static StartupSoundDriverSelection SelectSoundDriver(int configValue)
    {
        char prefix = DriverLetter(configValue);
        return BuildSelection(configValue, prefix.ToString(), $"{prefix}sound.dlc");
    }

    private static StartupSoundDriverSelection BuildSelection(
        int configValue,
        string prefix,
        string driverFileName,
        string? evidence = null) => new(
        configValue,
        prefix,
        driverFileName,
        evidence ?? "CONFIG.DRK sound-card code selects this driver filename in the recovered startup/JUKEBOX selector model; backend semantics are not inferred from the filename.");

    /// <summary>
    /// Each byte becomes two uppercase hex digits, joined by single spaces, such as "0A 1F".
    /// </summary>
    private static string FormatHexBytes(ReadOnlySpan<byte> bytes)
        => string.Join(" ", bytes.ToArray().Select(value => value.ToString("X2")));
}

public sealed class StartupConfigDecodeException(string message) : Exception(message);
