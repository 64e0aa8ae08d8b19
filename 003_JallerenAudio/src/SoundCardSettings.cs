using Jalleren.Content;
using Jalleren.Content.Formats.Config;

namespace Jalleren.Audio;

/// <summary>
/// The sound card as the game's start-up configuration (CONFIG.DRK) sets it up: the card's code
/// and the port, IRQ and DMA its driver is started with.
/// </summary>
public sealed record SoundCardSettings(SoundCard Card, int Port, int Irq, int Dma)
{
    /// <summary>
    /// Whether the card's driver (the 'a' and 'p' drivers, card codes 0 to 6) is handed the sample
    /// files of the opening and the ending.
    /// </summary>
    public bool PlaysSamples => Card is >= SoundCard.AdLib and <= SoundCard.ProAudioSpectrum16;

    /// <summary>The letter of the driver file (?SOUND.DLC) the card's code selects, in lower case.</summary>
    public char DriverLetter => StartupConfigDecoder.DriverLetter((int)Card);

    /// <summary>
    /// The settings CONFIG.DRK holds (with the settings file's override, which the game files
    /// apply), or null when the game folder has no saved configuration.
    /// </summary>
    public static SoundCardSettings? FromConfig(GameFiles files)
    {
        if (!files.Exists("CONFIG.DRK")) return null;
        var hardware = StartupConfigDecoder.DecodeBytes(files.Read("CONFIG.DRK")).SoundHardwareSettings;
        return new((SoundCard)hardware.DeviceOrDriverWord, hardware.BasePort, hardware.Irq, hardware.DmaChannel);
    }
}
