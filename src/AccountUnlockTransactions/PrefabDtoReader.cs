using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Reads fields of the JSON trees that JavaScriptSerializer and StrictJson return. A missing
    /// or mistyped field throws InvalidDataException; nothing falls back to a default.
    /// </summary>
    internal static class PrefabDtoReader
    {
        internal static object GetRequiredField(Dictionary<string, object> container, string key)
        {
            object value;
            if (container == null || !container.TryGetValue(key, out value) || value == null)
                throw new InvalidDataException("Missing prefab field " + key + ".");
            return value;
        }

        /// <summary>
        /// An empty string is allowed: a save's name can be empty.
        /// </summary>
        internal static string GetText(Dictionary<string, object> container, string key)
        {
            string value = GetRequiredField(container, key) as string;
            if (value == null)
                throw new InvalidDataException("Prefab field " + key + " must be text.");
            return value;
        }

        /// <summary>
        /// A whole number from 0 to int.MaxValue; the parsers return int or long for it.
        /// </summary>
        internal static int GetCount(Dictionary<string, object> container, string key)
        {
            object value = GetRequiredField(container, key);
            if (!(value is int) && !(value is long))
                throw new InvalidDataException("Prefab field " + key + " must be a whole number.");
            long count = System.Convert.ToInt64(value);
            if (count < 0 || count > int.MaxValue)
                throw new InvalidDataException("Prefab field " + key + " is out of range.");
            return (int)count;
        }

        /// <summary>
        /// A missing flag is an error, not false.
        /// </summary>
        internal static bool GetBool(Dictionary<string, object> container, string key)
        {
            object value = GetRequiredField(container, key);
            if (!(value is bool))
                throw new InvalidDataException("Prefab field " + key + " must be true or false.");
            return (bool)value;
        }

        /// <summary>
        /// Returns the same instance: callers add "_ExactJson" to it and read it back later.
        /// </summary>
        internal static Dictionary<string, object> ExpectDictionary(object value)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null)
                throw new InvalidDataException("A prefab JSON object was expected.");
            return result;
        }

        internal static IList<object> ExpectRows(object value)
        {
            IList<object> result = value as object[];
            if (result == null)
                throw new InvalidDataException("A prefab JSON array was expected.");
            return result;
        }

        /// <summary>
        /// A field holding exact JSON text, which is written and hashed byte for byte and never
        /// serialized again.
        /// </summary>
        internal static string GetOpaqueJson(Dictionary<string, object> container, string key)
        {
            string value = GetText(container, key);
            if (value.Length == 0)
                throw new InvalidDataException("Prefab field " + key + " holds no JSON text.");
            return value;
        }

        /// <summary>
        /// 64 lowercase hex digits; the value is returned unchanged.
        /// </summary>
        internal static string ValidateHash(string value)
        {
            if (!Regex.IsMatch(value ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("A SHA-256 digest of 64 lowercase hex digits is required.");
            return value;
        }
    }
}
