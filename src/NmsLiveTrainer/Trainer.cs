/*
 * Plain settable data for the trainer: one feature with its value range, precision, presets, state
 * and hotkey, plus the named preset values offered for it.
 */
using System.Collections.Generic;

namespace NmsLiveTrainer
{
    public sealed class TrainerFeature
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public bool HasValue { get; set; }
        public bool IsAction { get; set; }
        /// <summary>
        /// Nothing in this class keeps Value between Minimum and Maximum or rounds it to
        /// DecimalPlaces.
        /// </summary>
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public decimal Value { get; set; }
        public int DecimalPlaces { get; set; }
        public string ValueLabel { get; set; }
        public List<TrainerValuePreset> ValuePresets { get; set; }
        public bool Enabled { get; set; }
        public bool Available { get; set; }
        public string Status { get; set; }
        public string Hotkey { get; set; }
    }

    public sealed class TrainerValuePreset
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
        /// <summary>
        /// Controls that show an item through ToString display the preset's name, and a preset with
        /// a null name shows as blank text.
        /// </summary>
        public override string ToString() { return Name ?? string.Empty; }
    }
}
