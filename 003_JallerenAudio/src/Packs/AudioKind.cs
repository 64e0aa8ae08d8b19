using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalleren.Content;
using Jalleren.Platform;

namespace Jalleren.Audio.Packs;

/// <summary>What a cue is for, mostly as a label in a diagnostic listing.</summary>
public enum AudioKind
{
    /// <summary>
    /// Music is 0, so a default AudioKind reads as Music.
    /// </summary>
    Music,
    Effect,
    Card,
}
