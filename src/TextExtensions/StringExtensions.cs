using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

using ResourceStrings;

namespace TextExtensions
{
    static class StringExtensions
    {
        public static bool MatchesWildcard(this string value, string pattern)
        {
            // The pattern is passed through Regex.Escape before the two replacements, so any other
            // regex metacharacters in it match literally.
            string regexPattern = StringTable.GetString(~122609799 ^ -122606054) + Regex.Escape(pattern).Replace(StringTable.GetString(375831191 - -1332965345 ^ 1708792592), StringTable.GetString(unchecked(-980877144 + -1572840893) ^ 1741253531)).Replace(StringTable.GetString(267439997 - 944147355 ^ -676695404), StringTable.GetString(-127285118 ^ -127272452)) + StringTable.GetString(~122609799 ^ -122605826);

            return Regex.IsMatch(value, regexPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A null array and an empty array both give an empty JArray, never null. Items are added
        /// in their input order.
        /// </summary>
        public static JArray ToJsonArray(this string[] values)
        {
            if (values == null || values.Length == 0)
                return new JArray();

            JArray result = new JArray();

            foreach(string item in values)
            {
                result.Add(item);
            }

            return result;
        }
    }
}
