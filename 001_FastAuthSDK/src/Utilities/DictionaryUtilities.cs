/*
 * Lookup helpers for optional values in string-keyed dictionaries, falling back to a caller
 * default when the dictionary is null or the key is absent. The int and bool variants build on the
 * string GetValue and separate three cases: missing key, present but empty, and present with text
 * to convert.
 */
using System.Collections.Generic;
namespace FastAuthSDK.Utilities
{
    public static class DictionaryUtilities
    {
        public static object GetValue(IDictionary<string, object> dictionary, string key, object _default = null)
        {
            if (dictionary != null && dictionary.ContainsKey(key)) {
                return dictionary[key];
            }
            return _default;
        }
        public static string GetValue(IDictionary<string, string> dictionary, string key, string _default = null)
        {
            if (dictionary != null && dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            return _default;
        }

        public static int? GetIntValue(IDictionary<string, string> dictionary, string key, int? _default = null)
        {
            // A missing key or a null dictionary returns the marker text, which maps to _default;
            // a key present with null or empty text gives null instead. For example, {"n": ""}
            // gives null, {} with default 5 gives 5, and {"n": "7"} gives 7.
            string stringValue = DictionaryUtilities.GetValue(dictionary, key, "KEY_NOT_FOUND");
            if (string.IsNullOrEmpty(stringValue))
            {
                return null;
            }
            else if ("KEY_NOT_FOUND".Equals(stringValue))
            {
                return _default;
            }
            else
            {
                // Non-numeric text throws FormatException from Convert.ToInt32, and a number
                // outside the int range throws OverflowException.
                return System.Convert.ToInt32(stringValue);
            }
        }

        public static bool? GetBooleanValue(IDictionary<string, string> dictionary, string key, bool? _default = null)
        {
            string stringValue = DictionaryUtilities.GetValue(dictionary, key, "KEY_NOT_FOUND");
            if (string.IsNullOrEmpty(stringValue))
            {
                return null;
            }
            else if ("KEY_NOT_FOUND".Equals(stringValue))
            {
                return _default;
            }
            else
            {
                // Convert.ToBoolean accepts only "true" or "false" in any letter case, with
                // surrounding spaces allowed. Anything else, such as "1", throws FormatException.
                return System.Convert.ToBoolean(stringValue);
            }
        }
    }
}
