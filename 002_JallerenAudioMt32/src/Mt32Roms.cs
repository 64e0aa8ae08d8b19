using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalleren.Audio.Mt32;

/// <summary>
/// The ROM pair mt32emu needs: a control ROM and a PCM ROM, recognized by
/// "ctrl"/"control" and "pcm" in their names; a "cm32l" in the name marks a
/// CM-32L ROM. Within a folder the first control/PCM pair wins.
/// </summary>
public static class Mt32Roms
{
    /// The two ROM files to load, control ROM first; null with the reason when
    /// no folder has both kinds. A module's folder is tried first, the
    /// chosen folder itself for the rest; ROMs of the other module are skipped.
    public static string[]? Find(string folder, RolandModule module, out string message)
    {
        if (!Directory.Exists(folder))
        {
            message = "MT-32 ROM folder not found: " + folder;
            return null;
        }

        var folders = new List<string>();
        // Cm32l looks for CM-32L ROMs; every other module looks for MT-32 ones.
        string[] moduleNames = module == RolandModule.Cm32l
            ? ["CM32L", "CM-32L", "CM32L-D", "LAPC"]
            : ["MT32", "MT-32"];
        foreach (string name in moduleNames)
        {
            folders.AddRange(Directory.EnumerateDirectories(folder)
                .Where(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)));
        }

        // The root comes last, so ROMs in a module's subfolder win over loose ones in the root.
        folders.Add(folder);
        foreach (string candidate in folders)
        {
            IEnumerable<string> roms = Directory.EnumerateFiles(
                candidate, "*.rom", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });
            // Filtering by module first keeps a CM-32L control ROM from pairing with an MT-32 PCM
            // ROM in a shared folder.
            var forModule = roms.Where(f => IsFor(Path.GetFileName(f), module)).ToArray();
            // With several matching files, the first in enumeration order wins, and that order is
            // not sorted.
            string? control = forModule.FirstOrDefault(
                f => Path.GetFileName(f).Contains("ctrl", StringComparison.OrdinalIgnoreCase) ||
                     Path.GetFileName(f).Contains("control", StringComparison.OrdinalIgnoreCase));
            string? pcm = forModule.FirstOrDefault(
                f => Path.GetFileName(f).Contains("pcm", StringComparison.OrdinalIgnoreCase));
            if (control is not null && pcm is not null)
            {
                message = "";
                return [control, pcm];
            }
        }

        message = "no " + (module == RolandModule.Cm32l ? "CM-32L" : "MT-32") + " control and PCM ROM files under " + folder;
        return null;
    }

    private static bool IsFor(string name, RolandModule module)
    {
        // Any name without the CM-32L marker counts as MT-32: "cm32l_ctrl.rom" is CM-32L,
        // "ctrl.rom" is MT-32.
        bool cm = name.Contains("cm32l", StringComparison.OrdinalIgnoreCase) ||
                  name.Contains("cm-32l", StringComparison.OrdinalIgnoreCase);
        return module == RolandModule.Cm32l ? cm : !cm;
    }
}
