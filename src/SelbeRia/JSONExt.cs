/*
 * Adds extension methods that read typed values from a Newtonsoft JObject and build JArrays. The
 * readers return a fallback instead of throwing when a property is missing or has the wrong type:
 * null for objects and strings, an empty array or list, false, or 0. The CanAdd and
 * AddIfNotContains pairs treat two tokens as equal when their compact JSON text matches, which
 * lets callers build arrays without duplicates.
 */
using System.Collections.Generic;
using System.Linq;


namespace SelbeRia
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class JSONExt
    {


        /// <summary>
        /// Returns a JSON object property, or null if it does not exist.
        /// </summary>
        public static JObject GetJObject(this JObject jo, string propName)
        {
            // Stays null when the property is missing or holds anything other than an object, such
            // as an array or a number.
            JObject ret = null;
            JProperty jprop = jo.Property(propName);
            if (jprop != null && jprop.Value != null)
                if (jprop.Value as JObject != null)
                    ret = jprop.Value as JObject;
            return ret;
        }

        /// <summary>
        /// Copies the tokens one by one into a new array, so an empty sequence gives an empty
        /// JArray.
        /// </summary>
        public static JArray ToJArray(this IEnumerable<JToken> list)
        {
            JArray retVal = new JArray();

            foreach (JToken t in list)
            {
                retVal.Add(t);
            }

            return retVal;
        }

        /// <summary>
        /// Enumerating the query here is what runs it. A source whose static type is IQueryable
        /// binds to this overload, not to the IEnumerable one.
        /// </summary>
        public static JArray ToJArray(this IQueryable<JToken> list)
        {
            JArray retVal = new JArray();

            foreach (JToken t in list)
            {
                retVal.Add(t);
            }

            return retVal;
        }

        /// <summary>
        /// Returns a JSON array property. Returns an empty array if it does not exist.
        /// </summary>
        public static JArray GetJArray(this JObject jo, string propName)
        {
            // When the property is missing or is not an array, this fresh array is detached from
            // jo, so adding items to it does not change jo.
            JArray ret = new JArray();
            JProperty jprop = jo.Property(propName);
            if (jprop != null && jprop.Value != null)
                if (jprop.Value as JArray != null)
                    ret = jprop.Value as JArray;
            return ret;
        }

        /// <summary>
        /// Returns a JSON array property as string list.
        /// </summary>
        public static List<string> GetStringList(this JObject jo, string propName)
        {
            List<string> ret = new List<string>();
            JProperty jprop = jo.Property(propName);
            if (jprop != null && jprop.Value != null)
            {
                JArray ja = jprop.Value as JArray;
                if(ja != null)
                {
                    foreach (JToken jt in ja)
                    {
                        // A string item gives its raw text, and any other token gives its JSON
                        // text. For example, ["a", 1] becomes "a" and "1".
                        ret.Add(jt.ToString());
                    }
                }
                
            }
            return ret;
        }

        public static bool GetBoolean(this JObject jo, string propName)
        {
            bool ret = false;
            JProperty jprop = jo.Property(propName);
            // TryParse ignores case, so both a JSON true (text "True") and the string "true" give
            // true. Text such as "yes" gives false.
            if (jprop != null && jprop.Value != null)
                bool.TryParse(jprop.Value.ToString(), out ret);
            return ret;
        }

        public static string GetString(this JObject jo, string propName)
        {
            string ret = null;
            JProperty jprop = jo.Property(propName);
            if (jprop != null && jprop.Value != null)
                ret = jprop.Value.ToString();
            return ret;
        }


        public static int GetInt(this JObject jo, string propName)
        {
            int ret = 0;
            JProperty jprop = jo.Property(propName);
            if (jprop != null && jprop.Value != null)
                int.TryParse(jprop.Value.ToString(), out ret);
            return ret;
        }

        public static string GetString(this JToken j)
        {
            string ret = null;
            // Value<string>() converts a scalar token, so a number 5 comes back as "5".
            if (j != null && j.Value<string>() != null)
            {
                ret = j.Value<string>();
            }
            return ret;
        }

        public static bool CanAdd(this JArray ja, JObject jo)
        {
            // The comparison uses compact text, so the same keys in a different order count as
            // different, as {"a":1,"b":2} does against {"b":2,"a":1}. Each call scans the whole
            // array, so adding n items this way costs about n² comparisons.
            return !ja.Any(x => x.ToString(Formatting.None) == jo.ToString(Formatting.None));
        }

        /// <summary>
        /// Chosen at compile time for JObject arguments, and it checks duplicates the same way as
        /// the JToken overload.
        /// </summary>
        public static void AddIfNotContains(this JArray ja, JObject jo)
        {
            if (ja.CanAdd(jo))
            {
                ja.Add(jo);
            }
        }

        public static bool CanAdd(this JArray ja, JToken jt)
        {
            return !ja.Any(x => x.ToString(Formatting.None) == jt.ToString(Formatting.None));
        }

        public static void AddIfNotContains(this JArray ja, JToken jt)
        {
            if (ja.CanAdd(jt))
            {
                ja.Add(jt);
            }
        }
    }
}
