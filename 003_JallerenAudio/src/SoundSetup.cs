using System.IO;
using Jalleren.Audio.Machine;
using Jalleren.Content;

namespace Jalleren.Audio;

/// <summary>How music and effects are played.</summary>
public enum DriverKind
{
    /// <summary>No driver found: nothing plays.</summary>
    None,

    /// <summary>An FM driver (.DLC) with its battle-music driver (.DLB).</summary>
    Fm,

    /// <summary>The Roland driver through an MPU-401 at 330h.</summary>
    Roland,

    /// <summary>The PC-speaker driver.</summary>
    Speaker,
}

/// <summary>Which Roland module the MPU-401 output is headed for.</summary>
public enum RolandModule
{
    /// <summary>MT-32.</summary>
    Mt32,

    /// <summary>CM-32L.</summary>
    Cm32l,
}

/// <summary>
/// The sound-card configuration the player gets at start: the card settings from the game
/// folder's configuration (<see cref="SoundCardSettings"/>) and the driver matching them; the
/// driver letter can be overridden on the command line with a sound-card switch.
/// </summary>
/// <param name="Card">What the game folder's configuration sets up (sound card, port, IRQ, DMA).</param>
/// <param name="Kind">How music and effects are played.</param>
/// <param name="TownsDriverName">The driver file playing music and effects (?SOUND.DLC …).</param>
/// <param name="TownsDriver">Its bytes.</param>
/// <param name="BattleDriverName">The battle-music driver (.DLB).</param>
/// <param name="BattleDriver">Its bytes (empty with no battle driver).</param>
/// <param name="Module">The Roland module playback (<see cref="DriverKind.Roland">Roland</see> only).</param>
public sealed record SoundSetup(
    SoundCardSettings Card,
    DriverKind Kind,
    string TownsDriverName,
    byte[] TownsDriver,
    string BattleDriverName,
    byte[] BattleDriver,
    RolandModule Module = RolandModule.Mt32)
{
    /// <summary>The designation the music driver carries.</summary>
    public string Signature => DriverImage.Signature(TownsDriver).TrimEnd();

    /// <summary>The configuration as saved with the game.</summary>
    public static SoundSetup FromConfig(GameFiles files)
        => FromCommandLine(files, Array.Empty<string>());

    /// <summary>
    /// The configuration as the game builds it at start: the sound card from the game folder's
    /// configuration, its driver letter overridden by a sound-card switch on the
    /// <paramref name="commandLine"/> (-A or /A followed by the letter) when that driver exists.
    /// </summary>
    /// <param name="commandLine">The arguments after the executable's name.</param>
    public static SoundSetup FromCommandLine(GameFiles files, IReadOnlyList<string> commandLine)
    {
        var settings = SoundCardSettings.FromConfig(files);
        // With no saved configuration the letter starts as 'N', so a missing configuration and no
        // switch look for NSOUND.DLC.
        var letter = settings is null ? 'N' : char.ToUpperInvariant(settings.DriverLetter);
        foreach (var argument in commandLine)
        {
            var upper = argument.ToUpperInvariant();
            // The switch is case-insensitive and may start with '-' or '/'; for example "/ar"
            // picks letter 'R'.
            if (upper.Length >= 2 && (upper[0] == '-' || upper[0] == '/') && upper[1] == 'A')
            {
                // The sound-card switch names the driver letter.
                var switchLetter = upper.Length > 2 ? upper[2] : '\0';
                // A bare "-A", or a letter with no matching .DLC in the folder, leaves the letter
                // unchanged. Every switch is checked, so the last usable one wins.
                if (switchLetter != '\0' && files.Exists($"{switchLetter}SOUND.DLC"))
                {
                    letter = switchLetter;
                }
            }
        }
        // Default settings are built only when no configuration was saved. Card value -1 lies
        // outside the named cards, so Describe reports "no sound card".
        settings ??= letter == 'N'
            ? new SoundCardSettings((SoundCard)(-1), 544, 7, 1)  // No sound card.
            : new SoundCardSettings(SoundCard.AdLib, 0, 0, 0);
        return Load(files, settings, $"{letter}SOUND.DLC", $"{letter}SOUND.DLB");
    }

    /// <summary>Names what plays the music and the effects (credits, console).</summary>
    public string Describe()
    {
        var card = Card.Card switch
        {
            SoundCard.AdLib => "AdLib",
            SoundCard.CovoxSoundMaster => "Covox Sound Master",
            SoundCard.SoundBlaster => "Sound Blaster",
            SoundCard.SoundBlasterPro => "Sound Blaster Pro",
            SoundCard.SoundBlasterPro2 => "Sound Blaster Pro 2",
            SoundCard.ProAudioSpectrum => "Pro Audio Spectrum",
            SoundCard.ProAudioSpectrum16 => "Pro Audio Spectrum 16",
            SoundCard.Roland => "Roland",
            SoundCard.PcSpeaker => "PC speaker",
            _ => "no sound card",
        };
        // This range test depends on the declaration order of SoundCard. Every card declared
        // between these two gets port, IRQ and DMA text; 544 prints as "220h".
        var port = Card.Card is >= SoundCard.CovoxSoundMaster and <= SoundCard.ProAudioSpectrum16
            ? $" at {Card.Port:X}h, IRQ {Card.Irq}, DMA {Card.Dma}" : "";
        // AdLib never gets the sampled-sound clause, even when PlaysSamples is set.
        var samples = Card.PlaysSamples && Card.Card != SoundCard.AdLib ? $"; speech and effects of the opening/ending: {card} DSP{port}" : "";
        return Kind switch
        {
            DriverKind.Fm => $"music and effects: {card} FM ({TownsDriverName} \"{Signature}\", {BattleDriverName}){samples}",
            DriverKind.Roland => $"music and effects: Roland {(Module == RolandModule.Cm32l ? "CM-32L" : "MT-32")} by MPU-401 at 330h ({TownsDriverName} \"{Signature}\", {BattleDriverName}){samples}",
            DriverKind.Speaker => $"music and effects: PC speaker ({TownsDriverName} \"{Signature}\", {BattleDriverName})",
            _ => "no sound driver: no sound",
        };
    }

    private static SoundSetup Load(GameFiles files, SoundCardSettings card, string townsName, string battleName)
    {
        // A missing music driver yields None with empty bytes instead of throwing, unlike Find.
        if (!files.Exists(townsName))
        {
            return new SoundSetup(card, DriverKind.None, townsName, [], battleName, [], RolandModule.Mt32);
        }
        var towns = files.Read(townsName);
        // The battle driver is optional; without it BattleDriver stays empty.
        var battle = files.Exists(battleName) ? files.Read(battleName) : [];
        return new SoundSetup(card, KindOf(towns), townsName, towns, battleName, battle);
    }

    /// <summary>The kind of playback a driver's signature names.</summary>
    public static DriverKind KindOf(byte[] driver)
    {
        var signature = DriverImage.Signature(driver);
        // The arms are tested in order, so an "RLND" signature that also contains "IBM" counts as
        // Roland. All matches are ordinal and case-sensitive.
        return signature switch
        {
            _ when signature.StartsWith("RLND", StringComparison.Ordinal) => DriverKind.Roland,
            _ when signature.StartsWith("DrkCardAdLib", StringComparison.Ordinal)
                || signature.StartsWith("DKBttleAdLib", StringComparison.Ordinal)
                || signature.StartsWith("P Dark", StringComparison.Ordinal) => DriverKind.Fm,
            _ when signature.Contains("IBM", StringComparison.Ordinal) => DriverKind.Speaker,
            _ => DriverKind.None,
        };
    }

    /// <summary>The first driver file (?SOUND.&lt;extension&gt;, letters A, P, R, I) whose signature
    /// starts with <paramref name="signature"/>.</summary>
    private static (string Name, byte[] Bytes) Find(GameFiles files, string signature, params string[] extensions)
    {
        // Extensions form the outer loop, so the first extension is tried with every letter before
        // the next extension is tried.
        foreach (var extension in extensions)
        {
            foreach (var letter in "APRI")
            {
                var name = $"{letter}SOUND.{extension}";
                if (files.Exists(name))
                {
                    var bytes = files.Read(name);
                    if (DriverImage.Signature(bytes).StartsWith(signature, StringComparison.Ordinal))
                    {
                        return (name, bytes);
                    }
                }
            }
        }
        // Unlike Load, a missing driver here throws.
        throw new FileNotFoundException($"no \"{signature}\" sound driver in the game folder");
    }

    /// <summary>The configuration for a sound card picked by name (adlib, sb, sbpro2, mt32, cm32l,
    /// speaker).</summary>
    public static SoundSetup ForChoice(GameFiles files, string choice)
    {
        // The choice must match exactly and in lower case; "SB" throws. A null configuration falls
        // back to port 544 (220h), IRQ 7, DMA 1. mt32 and cm32l keep the configured card only when
        // it lies between SoundBlaster and ProAudioSpectrum16, and otherwise use a default Sound
        // Blaster.
        var configured = SoundCardSettings.FromConfig(files);
        // The configured port, IRQ and DMA carry over to a Sound Blaster choice.
        var card = choice switch
        {
            "adlib" => new SoundCardSettings(SoundCard.AdLib, 544, 7, 1),
            "sb" => new SoundCardSettings(SoundCard.SoundBlaster, configured?.Port ?? 544, configured?.Irq ?? 7, configured?.Dma ?? 1),
            "sbpro2" => new SoundCardSettings(SoundCard.SoundBlasterPro2, configured?.Port ?? 544, configured?.Irq ?? 7, configured?.Dma ?? 1),
            "mt32" or "cm32l" => configured is { Card: >= SoundCard.SoundBlaster and <= SoundCard.ProAudioSpectrum16 } mt32
                ? mt32 : new SoundCardSettings(SoundCard.SoundBlaster, 544, 7, 1),
            "speaker" => new SoundCardSettings(SoundCard.PcSpeaker, 544, 7, 1),
            _ => throw new ArgumentException($"unknown sound card \"{choice}\" (adlib, sb, sbpro2, mt32, cm32l, speaker)", nameof(choice)),
        };
        if (choice == "speaker")
        {
            // The kind comes from the file's signature, so an ISOUND.DLC without "IBM" loads as
            // None.
            return Load(files, card, "ISOUND.DLC", "ISOUND.DLB");
        }
        if (choice is "mt32" or "cm32l")
        {
            // Music and battle drivers are searched separately, so they can come from different
            // letters. .DLC is preferred over .DC here.
            var (townsName, towns) = Find(files, "RLND DrkLand", "DLC", "DC");
            var (battleName, battle) = Find(files, "RLND DrkLand", "DLB", "DB");
            return new SoundSetup(card, DriverKind.Roland, townsName, towns, battleName, battle,
                choice == "cm32l" ? RolandModule.Cm32l : RolandModule.Mt32);
        }
        return ForFmCard(files, card);
    }

    /// <summary>An FM driver for an explicit card.</summary>
    public static SoundSetup ForFmCard(GameFiles files, SoundCardSettings card)
    {
        // This range also depends on SoundCard's declaration order. Cards outside it, other than
        // AdLib, render with the plain Sound Blaster driver.
        var is16Bit = card.Card is >= SoundCard.SoundBlasterPro and <= SoundCard.ProAudioSpectrum16;
        var driverCard = card with
        {
            // 16-bit cards render with the Sound Blaster Pro 2 driver.
            Card = card.Card == SoundCard.AdLib ? SoundCard.AdLib : is16Bit ? SoundCard.SoundBlasterPro2 : SoundCard.SoundBlaster,
        };
        // The FM search prefers .DC over .DLC, the reverse of the Roland search.
        var (towns, townsBytes) = Find(files, is16Bit ? "P Dark Cards" : "DrkCardAdLib", "DC", "DLC");
        var (battle, battleBytes) = Find(files, is16Bit ? "P DarkBattle" : "DKBttleAdLib", "DB", "DLB");
        return new SoundSetup(driverCard, DriverKind.Fm, towns, townsBytes, battle, battleBytes, RolandModule.Mt32);
    }
}
