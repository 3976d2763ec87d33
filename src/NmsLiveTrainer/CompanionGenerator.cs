/*
 * Loads the built-in presets from an embedded JSON resource when constructed, and keeps imported
 * .cmp and .pet files in a dictionary keyed by an id derived from the file's content. Generate
 * looks up the chosen preset (imported ones first) and checks the options against that preset's
 * limits. It then deep-copies the preset's pet record and accessories, so later edits never reach
 * the stored preset, and overwrites the name, scale, trust, traits, birth time and optional battle
 * stats. Export and ToStandardJson write the result in either file layout, and ImportPreset reads
 * either layout back. A file must be imported into the same instance before Generate can find its
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Builds companions from presets. A preset is a pet record with its accessory customisation,
    /// in the plain save-JSON keys that the .cmp and .pet files and the save helper use. Built-in
    /// presets come from the CompanionPresets resource; imported files are remembered by id, since
    /// Generate receives only the preset id.
    /// </summary>
    public sealed class CompanionGenerator
    {
        private const int MaximumNameBytes = 31;
        /// <summary>
        /// One 1 MiB cap (1,048,576) serves as the largest accepted import file and as the
        /// MaxJsonLength of both serializers.
        /// </summary>
        private const int MaximumFileBytes = 1024 * 1024;
        /// <summary>
        /// Keys of the BattleClasses and BattleMutations maps that Generate writes when maximum
        /// battle stats are requested.
        /// </summary>
        private static readonly string[] BattleTraits = { "Health", "Agility", "Combat" };
        /// <summary>
        /// Shared by the constructor, Export, ImportPreset and Copy; the recursion limit of 32
        /// bounds how deeply nested an imported file may be.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 32 };
        private readonly List<GeneratorPreset> builtIn = new List<GeneratorPreset>();
        /// <summary>
        /// Ordinal keys. Importing the same bytes again replaces the entry instead of adding a
        /// second one.
        /// </summary>
        private readonly Dictionary<string, GeneratorPreset> imported = new Dictionary<string, GeneratorPreset>(StringComparer.Ordinal);

        public CompanionGenerator()
        {
            string text;
            // Any missing or malformed built-in preset throws here, so a generator never exists
            // with a partial preset list.
            using (Stream stream = typeof(CompanionGenerator).Assembly.GetManifestResourceStream("NmsLiveTrainer.CompanionPresets"))
            {
                if (stream == null) throw new InvalidDataException("The companion presets are missing from this release.");
                using (StreamReader reader = new StreamReader(stream)) text = reader.ReadToEnd();
            }
            // JavaScriptSerializer returns object[] for a JSON array and Dictionary<string,
            // object> for an object; any other top-level value fails the cast check.
            object[] rows = json.DeserializeObject(text) as object[];
            if (rows == null) throw new InvalidDataException("The companion presets must be a JSON array.");
            foreach (object row in rows)
            {
                Dictionary<string, object> values = AsDocument(row, "A companion preset");
                // BattleAllowed, MinimumScale, MaximumScale, Pet and AccessoryCustomisation are
                // read through the dictionary indexer, so an absent key throws
                // KeyNotFoundException instead of the InvalidDataException that ReadString gives.
                builtIn.Add(new GeneratorPreset
                {
                    Id = ReadString(values, "Id"),
                    DisplayName = ReadString(values, "DisplayName"),
                    Species = ReadString(values, "Species"),
                    BattleAllowed = (bool)values["BattleAllowed"],
                    Description = ReadString(values, "Description"),
                    SourceId = ReadString(values, "SourceId"),
                    MinimumScale = Convert.ToDouble(values["MinimumScale"], CultureInfo.InvariantCulture),
                    MaximumScale = Convert.ToDouble(values["MaximumScale"], CultureInfo.InvariantCulture),
                    Pet = ReadPet(values["Pet"]),
                    Accessories = values["AccessoryCustomisation"]
                });
            }
        }

        /// <summary>
        /// The built-in presets, followed by the files imported into this generator.
        /// </summary>
        public IEnumerable<GeneratorPreset> LoadPresets()
        {
            // ToList takes a snapshot, so later imports do not change a list the caller already
            // holds; imported entries follow the dictionary's enumeration order.
            return builtIn.Concat(imported.Values).ToList();
        }

        public GeneratedCompanion Generate(GeneratorOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            GeneratorPreset preset = FindPreset(options.PresetId);
            if (preset == null) throw new InvalidOperationException("Select a companion preset first.");
            // A null name becomes empty, so the whitespace check below rejects it like a blank
            // one.
            string name = options.Name ?? String.Empty;
            if (name.Trim().Length == 0) throw new InvalidOperationException("Enter a name for the companion.");
            // The game stores the name in 32 bytes with a terminator, so 31 UTF-8 bytes is the
            // limit, not 31 characters.
            if (Encoding.UTF8.GetByteCount(name) > MaximumNameBytes) throw new InvalidOperationException("The companion name is too long for the game: at most 31 bytes in UTF-8, fewer characters when it uses accents or symbols.");
            // The bounds are inclusive: with a range of 0.5 to 2, a scale of 2 passes and 2.01
            // fails. A null scale keeps the preset's own value.
            if (options.Scale.HasValue && (options.Scale.Value < preset.MinimumScale || options.Scale.Value > preset.MaximumScale))
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, "The size of this species must be between {0} and {1}.", preset.MinimumScale, preset.MaximumScale));
            if (options.Trust.HasValue && (options.Trust.Value < 0 || options.Trust.Value > 1)) throw new InvalidOperationException("Trust must be between 0 and 1.");
            // A null array keeps the preset's traits. Otherwise there must be exactly three
            // values, each inclusively within -1 to 1.
            if (options.Traits != null && (options.Traits.Length != 3 || options.Traits.Any(t => t < -1 || t > 1))) throw new InvalidOperationException("Traits need three values between -1 and 1.");

            // One timestamp feeds both BirthTime and GeneratedUtc, so the two always agree.
            DateTime generated = DateTime.UtcNow;
            // Copy round-trips through JSON, so the dictionary edited below is new and the stored
            // preset stays untouched.
            Dictionary<string, object> pet = (Dictionary<string, object>)Copy(preset.Pet);
            pet["Name"] = name;
            if (options.Scale.HasValue) pet["Scale"] = options.Scale.Value;
            if (options.Trust.HasValue) pet["Trust"] = options.Trust.Value;
            // Stored as object[], the same shape the deserializer gives a JSON array.
            if (options.Traits != null) pet["Traits"] = options.Traits.Cast<object>().ToArray();
            // An adult is dated as born long ago; otherwise the companion hatches now and grows in
            // the game.
            pet["BirthTime"] = options.Adult ? 0L : (long)(generated - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Battle stats apply only to arena-capable species; the option is ignored for others.
            if (options.MaxBattleStats && preset.BattleAllowed)
            {
                // Each of the three traits gets class "S" and mutation 10. Non-arena species skip
                // this block without an error.
                pet["CustomBattleClasses"] = true;
                pet["BattleClasses"] = BattleTraits.ToDictionary(t => t, t => (object)"S");
                pet["BattleMutations"] = BattleTraits.ToDictionary(t => t, t => (object)10);
            }
            // The accessories are copied separately, so the returned companion shares no objects
            // with the preset.
            return new GeneratedCompanion
            {
                Name = name,
                Species = preset.Species,
                BattleAllowed = preset.BattleAllowed,
                Description = preset.Description,
                GeneratedUtc = generated,
                PetData = pet,
                AccessoryCustomisation = Copy(preset.Accessories)
            };
        }

        /// <summary>
        /// The .cmp (standard companion) text: the pet record and its accessory customisation.
        /// </summary>
        public static string ToStandardJson(GeneratedCompanion companion)
        {
            if (companion == null) throw new ArgumentNullException("companion");
            // A static method cannot use the instance serializer, so a fresh serializer with the
            // same length cap is built here.
            return new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes }.Serialize(new Dictionary<string, object>
            {
                { "Pet", companion.PetData },
                { "AccessoryCustomisation", companion.AccessoryCustomisation }
            });
        }

        /// <summary>
        /// A .cmp file holds {"Pet", "AccessoryCustomisation"}; a .pet file is the pet record itself
        /// with the accessory customisation as its member "AccessoryCustomisation".
        /// </summary>
        public void Export(GeneratedCompanion companion, string path)
        {
            if (companion == null) throw new ArgumentNullException("companion");
            string text;
            // The extension match ignores case, so ".CMP" is treated the same as ".cmp".
            if (IsExtension(path, ".cmp")) text = ToStandardJson(companion);
            else if (IsExtension(path, ".pet"))
            {
                // This is a shallow copy: adding the accessory member leaves companion.PetData
                // unchanged, but nested values are shared with it.
                Dictionary<string, object> pet = new Dictionary<string, object>(companion.PetData);
                pet["AccessoryCustomisation"] = companion.AccessoryCustomisation;
                text = json.Serialize(pet);
            }
            else throw new InvalidOperationException("Save the companion as a .cmp or .pet file.");
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads a .cmp or .pet file as a preset. The species facts (display name, arena use, size
        /// range) come from the built-in preset with the same CreatureID, so only those species are
        /// accepted. The id is derived from the file's bytes, so importing one file twice gives one
        /// preset.
        /// </summary>
        public GeneratorPreset ImportPreset(string path)
        {
            FileInfo file = new FileInfo(path);
            // Size is checked before any bytes are read, which rejects empty files and anything
            // over 1 MiB.
            if (!file.Exists || file.Length < 1 || file.Length > MaximumFileBytes) throw new InvalidDataException("The companion file is missing, empty or too large.");
            byte[] bytes = File.ReadAllBytes(path);
            Dictionary<string, object> document;
            // The throwing UTF-8 decoder turns invalid bytes into DecoderFallbackException, and
            // DeserializeObject reports malformed JSON as ArgumentException. Both are rewrapped as
            // InvalidDataException, and AsDocument's own InvalidDataException passes through.
            try { document = AsDocument(json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)), "The companion file"); }
            catch (DecoderFallbackException exception) { throw new InvalidDataException("The companion file is not UTF-8 text.", exception); }
            catch (ArgumentException exception) { throw new InvalidDataException("The companion file is not valid JSON.", exception); }
            object accessories;
            Dictionary<string, object> pet;
            // The layout is chosen only after parsing, so a file with another extension is read
            // and parsed before it is rejected.
            if (IsExtension(path, ".cmp"))
            {
                pet = ReadPet(ReadMember(document, "Pet"));
                accessories = ReadMember(document, "AccessoryCustomisation");
            }
            else if (IsExtension(path, ".pet"))
            {
                accessories = ReadMember(document, "AccessoryCustomisation");
                // The accessory member is removed so the stored pet record holds only pet fields;
                // exporting as .pet adds it back.
                document.Remove("AccessoryCustomisation");
                pet = ReadPet(document);
            }
            else throw new InvalidOperationException("Open a .cmp or .pet companion file.");
            string creature = ReadString(pet, "CreatureID");
            // An exact ordinal match against the built-in presets' CreatureID ties the import to
            // one built-in species.
            GeneratorPreset species = builtIn.FirstOrDefault(p => String.Equals((string)p.Pet["CreatureID"], creature, StringComparison.Ordinal));
            if (species == null) throw new InvalidDataException("This companion's creature type (" + creature + ") is not one the generator supports.");
            // The name is optional. A missing, non-string or blank name falls back to the file
            // name without its extension.
            string name = pet.ContainsKey("Name") ? pet["Name"] as string : null;
            GeneratorPreset preset;
            using (SHA256 sha = SHA256.Create())
            {
                preset = new GeneratorPreset
                {
                    Id = "import-" + BitConverter.ToString(sha.ComputeHash(bytes), 0, 8).Replace("-", "").ToLowerInvariant(),
                    DisplayName = String.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name,
                    Species = species.Species,
                    BattleAllowed = species.BattleAllowed,
                    Description = "Imported companion file.",
                    SourceId = Path.GetFileName(path),
                    MinimumScale = species.MinimumScale,
                    MaximumScale = species.MaximumScale,
                    Imported = true,
                    Pet = pet,
                    Accessories = accessories
                };
            }
            // On a re-import, the latest display name and source file name replace the earlier
            // ones.
            imported[preset.Id] = preset;
            return preset;
        }

        private GeneratorPreset FindPreset(string id)
        {
            GeneratorPreset preset;
            // Imported presets win over built-in ones. A null id skips the dictionary, whose
            // TryGetValue would throw on a null key, and matches no built-in preset because their
            // ids are non-empty; Generate then reports that no preset is selected.
            if (id != null && imported.TryGetValue(id, out preset)) return preset;
            return builtIn.FirstOrDefault(p => String.Equals(p.Id, id, StringComparison.Ordinal));
        }

        private object Copy(object value)
        {
            // This deep copy works by serialising and parsing back, so the result holds only
            // dictionaries, object[] arrays and JSON scalars; null stays null.
            return value == null ? null : json.DeserializeObject(json.Serialize(value));
        }

        private static bool IsExtension(string path, string extension)
        {
            // Path.GetExtension includes the leading dot, which is why callers pass ".cmp" and
            // ".pet".
            return String.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, object> ReadPet(object value)
        {
            Dictionary<string, object> pet = AsDocument(value, "The pet record");
            string creature = ReadString(pet, "CreatureID");
            // The id must start with '^' and have at least one more character: "^" fails and "^A"
            // passes.
            if (creature.Length < 2 || creature[0] != '^') throw new InvalidDataException("The pet record has no creature type.");
            return pet;
        }

        private static object ReadMember(Dictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value)) throw new InvalidDataException("The companion file has no " + name + ".");
            return value;
        }

        private static Dictionary<string, object> AsDocument(object value, string what)
        {
            Dictionary<string, object> document = value as Dictionary<string, object>;
            if (document == null) throw new InvalidDataException(what + " must be a JSON object.");
            return document;
        }

        private static string ReadString(Dictionary<string, object> values, string name)
        {
            // A value that is present but not a string is reported the same way as a missing or
            // empty one.
            string text = ReadMember(values, name) as string;
            if (String.IsNullOrEmpty(text)) throw new InvalidDataException("Missing text field: " + name);
            return text;
        }
    }
}
