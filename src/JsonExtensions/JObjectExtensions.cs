/*
 * Finds a property by name anywhere in a JSON object tree and returns it as a non-blank string or
 * as a nested object. Both lookups check the object's own properties first. Only when the name is
 * absent there do they descend depth-first into object-valued properties, in order, and they stop
 * at the first level where the name occurs; arrays are not searched. GetStringProperty returns
 * null for a missing, non-string or blank match and on any error.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using StringUtilities;


namespace JsonExtensions
{
    internal static class JObjectExtensions
    {
        public static string GetStringProperty(this JObject jObject, string name)
        {
            string result = null;

            try
            {
                var token = GetValueRecursion(jObject, name);

                string value = null;
                if ((token != null) && (token.Type == JTokenType.String))
                {
                    value = token.ToString();
                }


                if (!TextHelper.IsBlank(value))
                {
                    result = value;
                }

            }
            catch
            {

            }

            return result;
        }
        public static JObject GetObjectProperty(this JObject jObject, string name)
        {
            return GetObjectRecursion(jObject, name);
        }






        /// <summary>
        /// A match counts even when its value is not a string, and it ends the search. For
        /// {"a":1,"b":{"a":"x"}} the integer 1 is returned, so GetStringProperty yields null rather
        /// than "x".
        /// </summary>
        private static JToken GetValueRecursion(JObject jObject, string name)
        {
            JToken result = jObject.Properties().FirstOrDefault(x => x.Name == name)?.Value;

            if (result == null)
            {
                foreach (var prop in jObject.Properties())
                {
                    if (prop.Value is JObject)
                    {
                        result = GetValueRecursion(prop.Value as JObject, name);
                        if (result != null)
                        {
                            break;
                        }
                    }
                }
            }


            return result;
        }


        private static JObject GetObjectRecursion(JObject jObject, string name)
        {
            JToken jToken = jObject.Properties().FirstOrDefault(x => x.Name == name)?.Value;

            if (jToken != null && jToken.Type == JTokenType.Object)
            {
                return jToken as JObject;
            }


            // Descent happens only when the name is absent here. A present non-object value,
            // including a JSON null, makes the final cast return null without searching deeper.
            if (jToken == null)
            {
                foreach (var prop in jObject.Properties())
                {
                    if (prop.Value is JObject)
                    {
                        jToken = GetObjectRecursion(prop.Value as JObject, name);
                        if (jToken != null)
                        {
                            break;
                        }
                    }
                }
            }



            return jToken as JObject;
        }


    }
}
