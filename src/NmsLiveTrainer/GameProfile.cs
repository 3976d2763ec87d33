/*
 * Turns the JSON text of a compatibility profile into a GameProfile with an optional session guard
 * and a read-only list of bindings. Parse deserialises with size and depth caps and rejects
 * unknown keys at every level. Each field is then read through a strict reader that throws
 * InvalidDataException when the field is missing, blank or of the wrong JSON type. ReadBinding
 * reads the fields that all bindings share, then branches on Kind: toggles need a Patch as long as
 * Expected, actions need an Offset and a Patch, and value bindings need an Offset, a type, a
 * range, a default and optional presets. The setters are internal, so code outside the assembly
 * can only read a parsed profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using AccountUnlockTransactions;

namespace NmsLiveTrainer
{
    /// <summary>
    /// One game build's compatibility profile: the executable it is pinned to, the session guard
    /// that proves a save is loaded, and the feature bindings the trainer may apply. Parse refuses
    /// anything it does not understand, so a misspelt key never loads as a default.
    /// </summary>
    public sealed class GameProfile
    {
        /// <summary>
        /// 64 hex digits are 32 bytes, the length of a SHA-256 digest; either letter case is
        /// accepted.
        /// </summary>
        private static readonly Regex HashText = new Regex("^[0-9A-Fa-f]{64}$");
        /// <summary>
        /// Digits only: "4123" passes, while "4.12" and a 13-digit number fail.
        /// </summary>
        private static readonly Regex VersionText = new Regex("^[0-9]{1,12}$");
        /// <summary>
        /// Allow-lists for RequireKnownKeys. They say which keys may appear, not which keys are
        /// required.
        /// </summary>
        private static readonly string[] ProfileKeys = { "Version", "Sha256", "PartialCompatibility", "SessionGuard", "Bindings" };
        private static readonly string[] GuardKeys = { "DataRva", "SpawnedOffset" };
        private static readonly string[] BindingKeys =
        {
            "Id", "Name", "Category", "Description", "Kind", "Rva", "Expected", "Patch", "Offset",
            "ValueType", "Minimum", "Maximum", "Default", "DecimalPlaces", "ValueLabel", "Presets"
        };

        public string Version { get; private set; }
        public string Sha256 { get; private set; }
        public bool PartialCompatibility { get; private set; }
        public GameSessionGuard SessionGuard { get; private set; }
        public IList<GameBinding> Bindings { get; private set; }

        public static GameProfile Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The game profile is empty.");
            Dictionary<string, object> root;
            try
            {
                // A valid JSON value that is not an object, such as an array, yields null from the
                // cast and is rejected just below.
                root = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 16 }
                    .DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (ArgumentException exception)
            {
                // DeserializeObject reports malformed JSON as ArgumentException.
                throw new InvalidDataException("The game profile is not valid JSON.", exception);
            }
            if (root == null) throw new InvalidDataException("The game profile must be a JSON object.");
            RequireKnownKeys(root, ProfileKeys, "profile");
            GameProfile profile = new GameProfile
            {
                Version = ReadString(root, "Version"),
                Sha256 = ReadString(root, "Sha256"),
                PartialCompatibility = ReadBool(root, "PartialCompatibility"),
            };
            if (!VersionText.IsMatch(profile.Version)) throw new InvalidDataException("The profile version must be the executable's numeric FileVersion.");
            if (!HashText.IsMatch(profile.Sha256)) throw new InvalidDataException("The profile Sha256 must be 64 hex characters.");
            object guard;
            // The guard is optional: when it is absent or JSON null, SessionGuard stays null.
            if (root.TryGetValue("SessionGuard", out guard) && guard != null)
            {
                Dictionary<string, object> values = guard as Dictionary<string, object>;
                if (values == null) throw new InvalidDataException("The session guard must be an object.");
                RequireKnownKeys(values, GuardKeys, "session guard");
                profile.SessionGuard = new GameSessionGuard
                {
                    DataRva = ReadAddress(values, "DataRva"),
                    SpawnedOffset = (int)ReadAddress(values, "SpawnedOffset"),
                };
                // Only DataRva must be non-zero; a SpawnedOffset of 0x0 is allowed.
                if (profile.SessionGuard.DataRva == 0) throw new InvalidDataException("The session guard needs a data pointer RVA.");
            }
            object bindings;
            // The Bindings array is required but may be empty, which gives a profile with no
            // bindings.
            if (!root.TryGetValue("Bindings", out bindings) || !(bindings is object[]))
                throw new InvalidDataException("The profile needs a Bindings array.");
            List<GameBinding> list = new List<GameBinding>();
            foreach (object item in (object[])bindings)
            {
                Dictionary<string, object> values = item as Dictionary<string, object>;
                if (values == null) throw new InvalidDataException("Each binding must be an object.");
                GameBinding binding = ReadBinding(values);
                // Ids must be unique ignoring case, so "Fly" and "fly" collide. Each new id is
                // checked against every binding read so far.
                if (list.Any(other => string.Equals(other.Id, binding.Id, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Binding id " + binding.Id + " appears twice.");
                list.Add(binding);
            }
            // Callers get a read-only wrapper and cannot add or remove bindings.
            profile.Bindings = list.AsReadOnly();
            return profile;
        }

        private static GameBinding ReadBinding(Dictionary<string, object> values)
        {
            RequireKnownKeys(values, BindingKeys, "binding");
            GameBinding binding = new GameBinding
            {
                Id = ReadString(values, "Id"),
                Name = ReadString(values, "Name"),
                Category = ReadString(values, "Category"),
                Description = values.ContainsKey("Description") ? ReadString(values, "Description") : string.Empty,
                Rva = ReadAddress(values, "Rva"),
                Expected = ReadHex(values, "Expected"),
            };
            GameBindingKind kind;
            string kindText = ReadString(values, "Kind");
            // Three checks work together. TryParse also accepts numeric text, IsDefined rejects
            // numbers with no named member such as "7", and the ToString comparison rejects a
            // numeric spelling such as "1", which would parse as Value.
            if (!Enum.TryParse(kindText, false, out kind) || !Enum.IsDefined(typeof(GameBindingKind), kind) || kindText != kind.ToString())
                throw new InvalidDataException("Binding " + binding.Id + " has an unknown kind.");
            binding.Kind = kind;
            // Every kind needs a non-zero Rva, because the Expected bytes are checked at image +
            // Rva.
            if (binding.Rva == 0) throw new InvalidDataException("Binding " + binding.Id + " needs an RVA.");
            if (kind == GameBindingKind.Toggle)
            {
                // The patch takes the place of the expected bytes, so both must be the same length.
                binding.Patch = ReadHex(values, "Patch");
                // Example: Expected "90 90" with Patch "EB" fails, since 2 bytes would be replaced
                // by 1.
                if (binding.Patch.Length != binding.Expected.Length)
                    throw new InvalidDataException("Binding " + binding.Id + " must patch exactly its expected bytes.");
                return binding;
            }
            // Toggles return before this line, so only Value and Action bindings read an Offset.
            // Zero is a valid offset.
            binding.Offset = (int)ReadAddress(values, "Offset");
            if (kind == GameBindingKind.Action)
            {
                // No length check ties an action's Patch to Expected.
                binding.Patch = ReadHex(values, "Patch");
                return binding;
            }
            // The type name must match exactly, including case.
            binding.ValueType = ReadString(values, "ValueType");
            if (binding.ValueType != "Int32" && binding.ValueType != "Single")
                throw new InvalidDataException("Binding " + binding.Id + " must hold an Int32 or Single value.");
            binding.Minimum = ReadDecimal(values, "Minimum");
            binding.Maximum = ReadDecimal(values, "Maximum");
            binding.Default = ReadDecimal(values, "Default");
            // The int cast truncates toward zero, so a DecimalPlaces of 2.7 would become 2.
            binding.DecimalPlaces = values.ContainsKey("DecimalPlaces") ? (int)ReadDecimal(values, "DecimalPlaces") : 0;
            binding.ValueLabel = values.ContainsKey("ValueLabel") ? ReadString(values, "ValueLabel") : string.Empty;
            // Requiring Default to lie between the bounds also forces Minimum <= Maximum.
            if (binding.Minimum > binding.Default || binding.Default > binding.Maximum)
                throw new InvalidDataException("Binding " + binding.Id + " needs Minimum <= Default <= Maximum.");
            // Single values may show 0 to 6 decimal places; Int32 values must show 0.
            if (binding.DecimalPlaces < 0 || binding.DecimalPlaces > 6 || (binding.ValueType == "Int32" && binding.DecimalPlaces != 0))
                throw new InvalidDataException("Binding " + binding.Id + " has unsupported decimal places.");
            // Value bindings always get a non-null list, which is empty when no Presets key is
            // given.
            binding.Presets = new List<TrainerValuePreset>();
            object presets;
            if (values.TryGetValue("Presets", out presets))
            {
                if (!(presets is object[])) throw new InvalidDataException("Binding " + binding.Id + " presets must be an array.");
                foreach (object item in (object[])presets)
                {
                    Dictionary<string, object> preset = item as Dictionary<string, object>;
                    if (preset == null) throw new InvalidDataException("Each preset must be an object.");
                    // A preset may hold only Name and Value, and both are required.
                    RequireKnownKeys(preset, new[] { "Name", "Value" }, "preset");
                    TrainerValuePreset value = new TrainerValuePreset { Name = ReadString(preset, "Name"), Value = ReadDecimal(preset, "Value") };
                    // Both bounds are inclusive, so a preset equal to Minimum or Maximum is
                    // accepted.
                    if (value.Value < binding.Minimum || value.Value > binding.Maximum)
                        throw new InvalidDataException("Preset " + value.Name + " lies outside its binding's range.");
                    binding.Presets.Add(value);
                }
            }
            return binding;
        }

        private static void RequireKnownKeys(Dictionary<string, object> values, string[] known, string what)
        {
            // Only unexpected keys fail here. A missing required key is caught later by the reader
            // that needs it.
            foreach (string key in values.Keys)
                if (Array.IndexOf(known, key) < 0) throw new InvalidDataException("Unknown " + what + " key: " + key);
        }

        private static string ReadString(Dictionary<string, object> values, string name)
        {
            object raw;
            // Blank or whitespace-only text counts as missing.
            if (!values.TryGetValue(name, out raw) || !(raw is string) || string.IsNullOrWhiteSpace((string)raw))
                throw new InvalidDataException("The profile needs text for " + name + ".");
            return (string)raw;
        }

        private static bool ReadBool(Dictionary<string, object> values, string name)
        {
            object raw;
            if (!values.TryGetValue(name, out raw) || !(raw is bool))
                throw new InvalidDataException("The profile needs true or false for " + name + ".");
            return (bool)raw;
        }

        private static decimal ReadDecimal(Dictionary<string, object> values, string name)
        {
            object raw;
            // JavaScriptSerializer gives int, long or decimal for JSON numbers; a quoted number
            // such as "5", or a boolean, is rejected.
            if (!values.TryGetValue(name, out raw) || !(raw is int || raw is long || raw is decimal))
                throw new InvalidDataException("The profile needs a number for " + name + ".");
            return Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Addresses are written as "0x" hex text, as they appear in a disassembly.
        /// </summary>
        private static long ReadAddress(Dictionary<string, object> values, string name)
        {
            string text = ReadString(values, name);
            long value;
            // The prefix must be lowercase "0x" followed by at most 16 hex digits, and the value
            // must lie within 0 to int.MaxValue. "0x7FFFFFFF" passes; "0x80000000" is too large;
            // "0xFFFFFFFFFFFFFFFF" parses as -1 and fails; "0X10" and a bare "0x" fail.
            if (!text.StartsWith("0x", StringComparison.Ordinal) || text.Length > 18 ||
                !long.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value) ||
                value < 0 || value > int.MaxValue)
                throw new InvalidDataException("The profile needs a 0x hex address for " + name + ".");
            return value;
        }

        private static byte[] ReadHex(Dictionary<string, object> values, string name)
        {
            try
            {
                // Only format and overflow errors from HexCodec are rewrapped. A missing field
                // already throws InvalidDataException from ReadString.
                return HexCodec.ParseHex(ReadString(values, name));
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
                throw new InvalidDataException("The profile has invalid hex bytes for " + name + ".", exception);
            }
        }
    }

    /// <summary>
    /// A loaded save is proven by the pointer at image + DataRva and the byte at data +
    /// SpawnedOffset reading 1.
    /// </summary>
    public sealed class GameSessionGuard
    {
        /// <summary>
        /// Measured from the executable image base. Parse rejects zero and any value above
        /// int.MaxValue.
        /// </summary>
        public long DataRva { get; internal set; }
        public int SpawnedOffset { get; internal set; }
    }

    /// <summary>
    /// The kind chooses which fields ReadBinding requires. In a profile it must be spelled exactly
    /// as a member name.
    /// </summary>
    public enum GameBindingKind
    {
        Toggle,
        Value,
        Action
    }

    /// <summary>
    /// Every binding proves its layout by the Expected code bytes at image + Rva. A toggle writes
    /// Patch there in their place; a value binding writes its number at session data + Offset;
    /// an action writes Patch once at session data + Offset.
    /// </summary>
    public sealed class GameBinding
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Category { get; internal set; }
        public string Description { get; internal set; }
        public GameBindingKind Kind { get; internal set; }
        public long Rva { get; internal set; }
        public byte[] Expected { get; internal set; }
        /// <summary>
        /// Set for Toggle and Action bindings; null for Value bindings.
        /// </summary>
        public byte[] Patch { get; internal set; }
        /// <summary>
        /// Zero for toggles, which write at image + Rva instead.
        /// </summary>
        public int Offset { get; internal set; }
        /// <summary>
        /// Set only for Value bindings. Minimum, Maximum, Default, DecimalPlaces and ValueLabel
        /// keep their defaults for the other kinds.
        /// </summary>
        public string ValueType { get; internal set; }
        public decimal Minimum { get; internal set; }
        public decimal Maximum { get; internal set; }
        public decimal Default { get; internal set; }
        public int DecimalPlaces { get; internal set; }
        public string ValueLabel { get; internal set; }
        /// <summary>
        /// Non-null only for Value bindings; Toggle and Action bindings leave it null.
        /// </summary>
        public List<TrainerValuePreset> Presets { get; internal set; }
    }
}
