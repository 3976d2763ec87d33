/*
 * Three data types describe companion generation: a preset holds a companion template, including
 * pet data and accessories that only code in this assembly can reach; options carry a caller's
 * choices; a generated companion holds the result.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace NmsLiveTrainer {
    /// <summary>
    /// Outside the assembly, every property is read-only because the setters are internal.
    /// </summary>
    public sealed class GeneratorPreset {
        public string Id { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Species { get; internal set; }
        public bool BattleAllowed { get; internal set; }
        public string Description { get; internal set; }
        public string SourceId { get; internal set; }
        public double MinimumScale { get; internal set; }
        public double MaximumScale { get; internal set; }
        public bool Imported { get; internal set; }
        internal Dictionary<string, object> Pet;
        internal object Accessories;
        /// <summary>
        /// List and combo box controls that show items through ToString will display the preset's
        /// display name.
        /// </summary>
        public override string ToString() { return DisplayName; }
    }

    public sealed class GeneratorOptions {
        public string PresetId { get; set; }
        public string Name { get; set; }
        public bool MaxBattleStats { get; set; }
        public bool Adult { get; set; }
        /// <summary>
        /// Scale and Trust are nullable, so a caller can leave them without a value.
        /// </summary>
        public double? Scale { get; set; }
        public double? Trust { get; set; }
        public double[] Traits { get; set; }
        /// <summary>
        /// MaxBattleStats and Adult start as true; the other members start as null.
        /// </summary>
        public GeneratorOptions() { MaxBattleStats = true; Adult = true; }
    }

    public sealed class GeneratedCompanion {
        public string Name { get; internal set; }
        public string Species { get; internal set; }
        public bool BattleAllowed { get; internal set; }
        public string Description { get; internal set; }
        public DateTime GeneratedUtc { get; internal set; }
        public Dictionary<string, object> PetData { get; internal set; }
        public object AccessoryCustomisation { get; internal set; }
    }
}
