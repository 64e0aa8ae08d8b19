using System;

namespace Jalleren.Core.Battles
{
    /// <summary>A party member's effect modifiers: day counts for attributes and skills, the "until"
    /// meters, the hold flag and the saved action.</summary>
    public sealed class EffectModifiers
    {
        /// <summary>"Off" for the three "until" meters.</summary>
        public const ushort Off = 65000;

        public sbyte[] Attributes { get; } = new sbyte[2];

        public sbyte[] Skills { get; } = new sbyte[7];

        /// <summary>The until counts — <see cref="Off"/> where nothing sets them.</summary>
        public ushort AttributesUntil { get; set; } = Off;
        public ushort SkillsUntil { get; set; } = Off;
        public ushort HeldUntil { get; set; } = Off;

        public bool Held { get; set; }
        public CombatAction SavedAction { get; set; }

        /// <summary>A deep copy.</summary>
        public EffectModifiers Copy()
        {
            // The arrays are copied element by element, so the copy shares none with this
            // instance.
            var copy = new EffectModifiers();
            copy.CopyFrom(this); return copy;
        }
        /// <summary>
        /// A null source zeroes everything, including the three until meters, which become 0 rather
        /// than Off as Clear leaves them.
        /// </summary>
        public void CopyFrom(EffectModifiers? other)
        {
            for (var i = 0; i < Attributes.Length; i++) Attributes[i] = other?.Attributes[i] ?? 0;
            for (var i = 0; i < Skills.Length; i++) Skills[i] = other?.Skills[i] ?? 0;
            Held = other?.Held == true; SavedAction = other?.SavedAction ?? CombatAction.None;
            AttributesUntil = other?.AttributesUntil ?? 0; SkillsUntil = other?.SkillsUntil ?? 0;
            HeldUntil = other?.HeldUntil ?? 0;
        }
        /// <summary>
        /// Returns the instance to its newly constructed state.
        /// </summary>
        public void Clear()
        {
            Array.Clear(Attributes); Array.Clear(Skills); Held = false;
            SavedAction = CombatAction.None; AttributesUntil = SkillsUntil = HeldUntil = Off;
        }
    }
}
