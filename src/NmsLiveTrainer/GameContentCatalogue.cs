/*
 * Loads a stored JSON content catalogue from a file or from text, validates it strictly, and
 * exposes it as a read-only list of entries with summary counts and a search filter. Load reads
 * bounded bytes, decodes them as strict UTF-8 and passes the text to Parse. Parse first scans the
 * raw text for repeated object keys with RejectLiteralDuplicateKeys, then deserializes it with
 * JavaScriptSerializer. It checks the header fields against the rules for the snapshot kind,
 * builds each entry through the Read helpers, and tallies the counters. Validation failures throw
 * InvalidDataException, and Filter then works only on the entries Parse accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NmsLiveTrainer
{
    /// <summary>
    /// Immutable, offline, display-only snapshot of the installed game's
    /// verified local content tables.
    /// </summary>
    public sealed class GameContentCatalogue
    {
        /// <summary>
        /// Size cap of 33,554,432 bytes, applied to the reported file length, to the bytes actually
        /// read, to the UTF-8 byte count of text given to Parse, and as the serializer's
        /// MaxJsonLength.
        /// </summary>
        public const int MaximumFileBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on the length of the entries array, checked before any row is read.
        /// </summary>
        public const int MaximumEntries = 20000;
        /// <summary>
        /// Filled only inside Parse and exposed through Entries as a read-only wrapper, so callers
        /// cannot add or remove rows.
        /// </summary>
        private readonly List<GameContentEntry> entries = new List<GameContentEntry>();
        /// <summary>
        /// No byte order mark is emitted, and invalid input throws instead of being replaced:
        /// malformed bytes raise DecoderFallbackException and unpaired surrogates raise
        /// EncoderFallbackException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Catalogue IDs are 1 to 64 uppercase ASCII letters, digits or underscores; \A and \z
        /// anchor the whole string, so a trailing newline is not accepted.
        /// </summary>
        private static readonly Regex Identifier = new Regex(
            @"\A[A-Z0-9_]{1,64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Build IDs are 1 to 20 ASCII digits; they stay strings and are never converted to
        /// numbers.
        /// </summary>
        private static readonly Regex BuildId = new Regex(
            @"\A[0-9]{1,20}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 lowercase hex digits, the length of a hex-encoded 256-bit value.
        /// </summary>
        private static readonly Regex Hash = new Regex(
            @"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

        public string SnapshotKind { get; private set; }
        public string InstalledBuildId { get; private set; }
        public string TargetBuildId { get; private set; }
        public string BaselineBuildId { get; private set; }
        public string SourceNote { get; private set; }
        public string GeneratedAtUtc { get; private set; }
        public string SnapshotDateLabel { get; private set; }
        public bool VerifiedUpdateAdditions { get; private set; }
        public IList<GameContentEntry> Entries { get { return entries.AsReadOnly(); } }
        /// <summary>
        /// This counter and the two below start at zero and are incremented once per qualifying row
        /// during Parse.
        /// </summary>
        public int CorvettePartCount { get; private set; }
        public int UnresolvedNameCount { get; private set; }
        public int AddedSinceBaselineCount { get; private set; }
        /// <summary>
        /// Set to an empty read-only list when blockedAssets is absent from the document.
        /// </summary>
        public IList<string> BlockedAssets { get; private set; }

        /// <summary>
        /// Reads the whole file into memory in 64 KiB chunks, then decodes and parses it; IO errors
        /// such as a missing file propagate unchanged.
        /// </summary>
        public static GameContentCatalogue Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidDataException("A stored content catalogue is required.");
            }
            byte[] bytes;
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length is the size reported at open; the loop below separately bounds the bytes
                // actually read.
                if (stream.Length <= 0 || stream.Length > MaximumFileBytes)
                {
                    throw new InvalidDataException(
                        "The stored content catalogue is empty or exceeds 32 MiB.");
                }
                using (MemoryStream destination = new MemoryStream())
                {
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Written as a subtraction so the sum cannot overflow: with 33,554,000
                        // bytes stored and 1,000 just read, 33,554,000 > 33,553,432, so the read
                        // is rejected.
                        if (destination.Length > MaximumFileBytes - count)
                        {
                            throw new InvalidDataException(
                                "The stored content catalogue exceeds 32 MiB.");
                        }
                        destination.Write(buffer, 0, count);
                    }
                    bytes = destination.ToArray();
                }
            }
            try
            {
                // A DecoderFallbackException from the strict decoder is rewrapped so callers see
                // only InvalidDataException for bad content.
                return Parse(StrictUtf8.GetString(bytes));
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(
                    "The stored catalogue is not valid UTF-8.", exception);
            }
        }

        /// <summary>
        /// Validates the whole document and returns a new catalogue, or throws without returning
        /// partial data.
        /// </summary>
        public static GameContentCatalogue Parse(string document)
        {
            if (string.IsNullOrEmpty(document))
            {
                throw new InvalidDataException("The stored content catalogue is empty.");
            }
            try
            {
                // Text passed directly, without Load, gets the same byte limit; the strict encoder
                // also throws here on unpaired surrogates.
                if (StrictUtf8.GetByteCount(document) > MaximumFileBytes)
                {
                    throw new InvalidDataException(
                        "The stored content catalogue exceeds 32 MiB.");
                }
            }
            catch (EncoderFallbackException exception)
            {
                throw new InvalidDataException("Invalid catalogue text.", exception);
            }

            // RecursionLimit 32 matches the nesting limit enforced by RejectLiteralDuplicateKeys.
            JavaScriptSerializer json = new JavaScriptSerializer
            {
                MaxJsonLength = MaximumFileBytes,
                RecursionLimit = 32,
            };
            Dictionary<string, object> root;
            try
            {
                // The duplicate scan has to run on the raw text, because the deserialized
                // dictionary can hold only one value per key.
                RejectLiteralDuplicateKeys(document);
                // A top level that is not an object, such as an array or a bare string, becomes
                // null through the as cast and is rejected below.
                root = json.DeserializeObject(document) as Dictionary<string, object>;
            }
            catch (Exception exception)
            {
                // Only parser-style exceptions become "not valid JSON"; InvalidDataException from
                // the duplicate scan and any other exception are rethrown unchanged.
                if (exception is ArgumentException || exception is InvalidOperationException ||
                    exception is FormatException)
                {
                    throw new InvalidDataException(
                        "The stored content catalogue is not valid JSON.", exception);
                }
                throw;
            }
            // ReadInt throws if schemaVersion is missing or does not arrive as a boxed int, so
            // only the integer 1 passes.
            if (root == null || ReadInt(root, "schemaVersion") != 1)
            {
                throw new InvalidDataException("Unsupported content catalogue version.");
            }
            GameContentCatalogue result = new GameContentCatalogue();
            result.SnapshotKind = ReadString(root, "snapshotKind", 64, false, false);
            result.VerifiedUpdateAdditions = ReadBool(root, "verifiedUpdateAdditions");
            // Two kinds are accepted: "installed-current" and "installed-baseline". A baseline may
            // not claim verified additions, and for both kinds createsItems and
            // saveWriteAuthorized must be present and false.
            bool currentScan = result.SnapshotKind == "installed-current";
            if ((!currentScan && result.SnapshotKind != "installed-baseline") ||
                (!currentScan && result.VerifiedUpdateAdditions) ||
                ReadBool(root, "createsItems") || ReadBool(root, "saveWriteAuthorized"))
            {
                throw new InvalidDataException(
                    "Only display-only installed baseline or verified installed-scan data is supported.");
            }
            result.InstalledBuildId = ReadString(root, "installedBuildId", 20, false, false);
            result.TargetBuildId = ReadString(root, "targetBuildId", 20, false, false);
            if (!BuildId.IsMatch(result.InstalledBuildId) || !BuildId.IsMatch(result.TargetBuildId))
            {
                throw new InvalidDataException("Invalid catalogue build identity.");
            }
            // For a baseline snapshot the baseline is the installed build itself; only a current
            // scan names a separate baseline build.
            result.BaselineBuildId = currentScan
                ? ReadString(root, "baselineBuildId", 20, false, false) : result.InstalledBuildId;
            if (!BuildId.IsMatch(result.BaselineBuildId))
            {
                throw new InvalidDataException("Invalid baseline build identity.");
            }
            // A current scan must also state sourceComplete and newLabelsAreBaselineRelative as
            // true and carry a sourceRevisionId of 64 lowercase hex digits.
            if (currentScan &&
                (!ReadBool(root, "sourceComplete") ||
                 !ReadBool(root, "newLabelsAreBaselineRelative") ||
                 !Hash.IsMatch(ReadString(root, "sourceRevisionId", 64, false, false))))
            {
                throw new InvalidDataException(
                    "The installed scan requires complete stable source evidence and baseline-relative new labels.");
            }
            // The four-argument ReadString returns an empty string when the key is absent;
            // sourceNote may contain newlines and tabs.
            result.SourceNote = ReadString(root, "sourceNote", 4096, true);
            result.GeneratedAtUtc = ReadString(root, "generatedAtUtc", 32, false);
            result.SnapshotDateLabel = "undated";
            // A missing or empty generatedAtUtc keeps the "undated" label. Otherwise the value
            // must match yyyy-MM-ddTHH:mm:ssZ exactly, and the display label drops the seconds.
            if (result.GeneratedAtUtc.Length != 0)
            {
                DateTimeOffset snapshotDate;
                if (!DateTimeOffset.TryParseExact(
                    result.GeneratedAtUtc, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out snapshotDate))
                {
                    throw new InvalidDataException(
                        "The catalogue indexing date must be UTC with seconds.");
                }
                result.SnapshotDateLabel = snapshotDate.ToString(
                    "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
            }
            // Up to 64 distinct non-blank strings of at most 2048 characters each; an absent list
            // is allowed.
            result.BlockedAssets = ReadStringList(
                root, "blockedAssets", 0, 64, 2048, true);

            object entryValue;
            object[] rows;
            // A missing array, a non-array value and an array over the limit all produce the same
            // error.
            if (!root.TryGetValue("entries", out entryValue) ||
                (rows = entryValue as object[]) == null || rows.Length > MaximumEntries)
            {
                throw new InvalidDataException(
                    "The content catalogue must contain at most 20,000 entries.");
            }
            // Ordinal set of each row's QualifiedIdentity, used to reject repeats across rows.
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (object value in rows)
            {
                Dictionary<string, object> item = value as Dictionary<string, object>;
                if (item == null)
                {
                    throw new InvalidDataException("Invalid content catalogue entry.");
                }
                // Every field is read with the five-argument ReadString, so each key must be
                // present even where an empty value is allowed. Only the description may contain
                // newlines and tabs, and sourceTables needs 1 to 16 distinct entries.
                GameContentEntry entry = new GameContentEntry
                {
                    CatalogueId = ReadString(item, "catalogueId", 64, false, false),
                    Name = ReadString(item, "name", 512, false, false),
                    CategoryLabel = ReadString(item, "categoryLabel", 256, false, false),
                    ContentKind = ReadString(item, "contentKind", 32, false, false),
                    Description = ReadString(item, "description", 8192, true, true),
                    IconResource = ReadString(item, "iconResource", 2048, true, false),
                    PlacementScene = ReadString(item, "placementScene", 2048, true, false),
                    CorvettePartCategory = ReadString(item, "corvettePartCategory", 128, true, false),
                    BuildableInShipStructural = ReadBool(item, "buildableInShipStructural"),
                    BuildableInShipDecorative = ReadBool(item, "buildableInShipDecorative"),
                    Availability = ReadString(item, "availability", 256, false, false),
                    IsNew = ReadBool(item, "isNew"),
                    SourceTables = ReadStringList(item, "sourceTables", 1, 16, 2048, false),
                    NameLocalizationKey = ReadString(item, "nameLocalizationKey", 512, true, false),
                    NameResolved = ReadBool(item, "nameResolved"),
                };
                // ContentKind must be exactly Product, Substance or Technology, compared
                // case-sensitively.
                if (!Identifier.IsMatch(entry.CatalogueId) ||
                    (entry.ContentKind != "Product" && entry.ContentKind != "Substance" &&
                     entry.ContentKind != "Technology"))
                {
                    throw new InvalidDataException("Invalid content item identity or kind.");
                }
                if (!identities.Add(entry.QualifiedIdentity))
                {
                    throw new InvalidDataException("Duplicate content identity: " + entry.QualifiedIdentity);
                }
                // Baseline rows can never be marked new, and each row's availability text must
                // match its snapshot kind exactly.
                if ((!currentScan && entry.IsNew) ||
                    entry.Availability != (currentScan ? "Installed current" : "Installed baseline"))
                {
                    throw new InvalidDataException(
                        "Content availability or baseline-relative new classification is inconsistent.");
                }
                // When nameResolved is false, the name shown must be the catalogue ID itself.
                if (!entry.NameResolved && entry.Name != entry.CatalogueId)
                {
                    throw new InvalidDataException("An unresolved name must display its exact item ID.");
                }
                // Row-level write flags are optional, but when present they must be booleans and
                // false.
                if (ReadBoolOptional(item, "createsItems") || ReadBoolOptional(item, "saveWriteAuthorized"))
                {
                    throw new InvalidDataException("Content rows cannot authorize item or save writes.");
                }
                result.entries.Add(entry);
                if (entry.IsCorvettePart)
                {
                    result.CorvettePartCount++;
                }
                if (!entry.NameResolved)
                {
                    result.UnresolvedNameCount++;
                }
                if (entry.IsNew)
                {
                    result.AddedSinceBaselineCount++;
                }
            }
            // For a current scan, newEntryCount must equal the number of rows with isNew, and
            // verifiedUpdateAdditions must be true exactly when that number is above zero. For
            // example, three new rows need newEntryCount 3 and the flag true, while zero new rows
            // need the flag false.
            if (currentScan &&
                (ReadInt(root, "newEntryCount") != result.AddedSinceBaselineCount ||
                 result.VerifiedUpdateAdditions != (result.AddedSinceBaselineCount > 0)))
            {
                throw new InvalidDataException(
                    "The scan's verified baseline-relative addition count is inconsistent.");
            }

            return result;
        }

        /// <summary>
        /// Returns a new read-only list of entries that pass every condition, in catalogue order.
        /// An empty or null kind matches all kinds, and newOnly yields nothing unless the catalogue
        /// has verified additions. Each whitespace-separated term must appear, ignoring case, in at
        /// least one of five fields. For example, the query "hull plate" matches an entry whose
        /// name contains "Hull" and whose description contains "plate".
        /// </summary>
        public IList<GameContentEntry> Filter(
            string query, string kind, bool corvetteOnly, bool newOnly)
        {
            query = query ?? string.Empty;
            // Enforced before splitting, so a null query becomes empty and lets every entry pass
            // the text test.
            if (query.Length > 512)
            {
                throw new ArgumentException("Search text is too long.");
            }
            // A null separator array splits on any whitespace, and empty pieces are dropped.
            string[] terms = query.Split(
                (char[])null, StringSplitOptions.RemoveEmptyEntries);
            List<GameContentEntry> result = new List<GameContentEntry>();
            foreach (GameContentEntry entry in entries)
            {
                if (!string.IsNullOrEmpty(kind) &&
                    !string.Equals(entry.ContentKind, kind, StringComparison.Ordinal))
                {
                    continue;
                }
                if (corvetteOnly && !entry.IsCorvettePart)
                {
                    continue;
                }
                if (newOnly && (!VerifiedUpdateAdditions || !entry.IsNew))
                {
                    continue;
                }
                bool matches = true;
                foreach (string term in terms)
                {
                    if (!Contains(entry.Name, term) &&
                        !Contains(entry.CatalogueId, term) &&
                        !Contains(entry.Description, term) &&
                        !Contains(entry.CategoryLabel, term) &&
                        !Contains(entry.CorvettePartCategory, term))
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    result.Add(entry);
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Every field passed here is set by ReadString during Parse, which never returns null.
        /// </summary>
        private static bool Contains(string value, string term)
        {
            return value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only a boxed int is accepted, so values such as 1.5 or "1" are rejected.
        /// </summary>
        private static int ReadInt(IDictionary<string, object> value, string name)
        {
            object raw;
            if (!value.TryGetValue(name, out raw) || !(raw is int))
            {
                throw new InvalidDataException("Invalid catalogue number: " + name);
            }
            return (int)raw;
        }
        private static bool ReadBool(IDictionary<string, object> value, string name)
        {
            object raw;
            if (!value.TryGetValue(name, out raw) || !(raw is bool))
            {
                throw new InvalidDataException("Invalid catalogue flag: " + name);
            }
            return (bool)raw;
        }
        /// <summary>
        /// An absent key means false, but a present non-boolean value is still an error.
        /// </summary>
        private static bool ReadBoolOptional(IDictionary<string, object> value, string name)
        {
            object raw;
            if (!value.TryGetValue(name, out raw))
            {
                return false;
            }
            if (!(raw is bool))
            {
                throw new InvalidDataException("Invalid catalogue flag: " + name);
            }
            return (bool)raw;
        }
        /// <summary>
        /// Absent key gives an empty string; a present key is fully validated with empty values
        /// allowed.
        /// </summary>
        private static string ReadString(
            IDictionary<string, object> value, string name, int maxLength, bool allowText)
        {
            return value.ContainsKey(name)
                ? ReadString(value, name, maxLength, true, allowText) : string.Empty;
        }
        /// <summary>
        /// Requires the key to be present as a string, at most maxLength UTF-16 characters, and not
        /// blank unless allowEmpty is set. Control characters are rejected except newline, carriage
        /// return and tab when allowText is set, and the text must be strictly encodable as UTF-8.
        /// </summary>
        private static string ReadString(
            IDictionary<string, object> value, string name, int maxLength,
            bool allowEmpty, bool allowText)
        {
            object raw;
            if (!value.TryGetValue(name, out raw) || !(raw is string))
            {
                throw new InvalidDataException("Missing catalogue text: " + name);
            }
            string result = (string)raw;
            if (result.Length > maxLength || (!allowEmpty && string.IsNullOrWhiteSpace(result)))
            {
                throw new InvalidDataException("Invalid catalogue text length: " + name);
            }
            foreach (char character in result)
            {
                if (char.IsControl(character) &&
                    !(allowText && (character == '\n' || character == '\r' || character == '\t')))
                {
                    throw new InvalidDataException("Invalid catalogue control character: " + name);
                }
            }
            try
            {
                // The byte count is discarded; the call is made only so that unpaired surrogates
                // throw.
                StrictUtf8.GetByteCount(result);
            }
            catch (EncoderFallbackException exception)
            {
                throw new InvalidDataException("Invalid catalogue Unicode: " + name, exception);
            }
            return result;
        }
        /// <summary>
        /// Reads an array of strings, wrapping each element in a one-key dictionary so that
        /// ReadString's checks apply to it. Elements must be non-blank, single-line and unique by
        /// ordinal comparison, and the array length must fall between min and max.
        /// </summary>
        private static IList<string> ReadStringList(
            IDictionary<string, object> value, string name, int min, int max,
            int maxLength, bool optional)
        {
            object raw;
            if (!value.TryGetValue(name, out raw))
            {
                if (optional)
                {
                    return new ReadOnlyCollection<string>(new string[0]);
                }
                throw new InvalidDataException("Missing catalogue list: " + name);
            }
            object[] rows = raw as object[];
            if (rows == null || rows.Length < min || rows.Length > max)
            {
                throw new InvalidDataException("Invalid catalogue list: " + name);
            }
            List<string> result = new List<string>();
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (object row in rows)
            {
                Dictionary<string, object> item = new Dictionary<string, object>
                {
                    { name, row },
                };
                string text = ReadString(item, name, maxLength, false, false);
                if (!identities.Add(text))
                {
                    // This message is also used for duplicates in blockedAssets.
                    throw new InvalidDataException("Duplicate catalogue source reference.");
                }
                result.Add(text);
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Walks the raw text character by character, pushing a frame for each object or array.
        /// Inside an object, the first string after the opening brace or after a comma is the key.
        /// Keys are decoded with the serializer, so escaped and plain spellings of the same name
        /// compare equal. Brackets and commas inside strings are skipped because the string loop
        /// consumes them. Nesting deeper than 32 is rejected.
        /// </summary>
        private static void RejectLiteralDuplicateKeys(string document)
        {
            Stack<JsonFrame> stack = new Stack<JsonFrame>();
            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = MaximumFileBytes,
                RecursionLimit = 32,
            };
            for (int index = 0; index < document.Length; index++)
            {
                char value = document[index];
                if (value == '{')
                {
                    stack.Push(new JsonFrame { IsObject = true, ExpectKey = true });
                    if (stack.Count > 32)
                    {
                        throw new InvalidDataException("Catalogue nesting is too deep.");
                    }
                    continue;
                }
                if (value == '[')
                {
                    stack.Push(new JsonFrame());
                    if (stack.Count > 32)
                    {
                        throw new InvalidDataException("Catalogue nesting is too deep.");
                    }
                    continue;
                }
                // Unmatched closers are ignored here; the serializer reports malformed structure
                // afterwards.
                if (value == '}' || value == ']')
                {
                    if (stack.Count > 0)
                    {
                        stack.Pop();
                    }
                    continue;
                }
                // A comma inside an array frame does not mark a key, because arrays have none.
                if (value == ',' && stack.Count > 0 && stack.Peek().IsObject)
                {
                    stack.Peek().ExpectKey = true;
                    continue;
                }
                if (value != '"')
                {
                    continue;
                }
                int start = index;
                bool terminated = false;
                // A backslash skips the following character, so an escaped quote does not end the
                // string.
                for (index++; index < document.Length; index++)
                {
                    if (document[index] == '\\')
                    {
                        index++;
                    }
                    else if (document[index] == '"')
                    {
                        terminated = true;
                        break;
                    }
                }
                if (!terminated)
                {
                    throw new InvalidDataException("Unterminated catalogue JSON string.");
                }
                if (stack.Count > 0 && stack.Peek().IsObject && stack.Peek().ExpectKey)
                {
                    // The substring includes both quotes, so it deserializes as a JSON string
                    // literal.
                    string name = serializer.Deserialize<string>(
                        document.Substring(start, index - start + 1));
                    if (!stack.Peek().Keys.Add(name))
                    {
                        throw new InvalidDataException("Duplicate catalogue JSON field.");
                    }
                    stack.Peek().ExpectKey = false;
                }
            }
        }
        /// <summary>
        /// One frame per open bracket; Keys is used only in object frames, to catch repeated names
        /// at that level.
        /// </summary>
        private sealed class JsonFrame
        {
            internal bool IsObject;
            internal bool ExpectKey;
            internal readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
