/*
 * Names the sound cards the packaged driver is set up for; PcSpeaker is numbered 127.
 */
namespace Jalleren.Audio;

/// <summary>Packaged ADL/SND driver card.</summary>
public enum SoundCard
{
    AdLib,
    CovoxSoundMaster,
    SoundBlaster,
    SoundBlasterPro,
    SoundBlasterPro2,
    ProAudioSpectrum,
    ProAudioSpectrum16,
    Roland,
    PcSpeaker = 127,
}
