/*
 * Reads values out of JSON text with Newtonsoft.Json, either one token picked by a path inside an
 * object or each element of an array as a string; blank input gives an empty result without
 * parsing.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AlreLix.Helpers
{
    public static class JsonFunctions
    {
        public static string GetJsonValue(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            // SelectToken takes a JSON path such as "a.b[0]". A missing token gives an empty
            // string, while text that is not a JSON object makes Parse throw.
            return JObject.Parse(json).SelectToken(key)?.ToString() ?? string.Empty;
        }

        public static List<string> GetJsonStringList(string jsonArray)
        {
            if (string.IsNullOrWhiteSpace(jsonArray))
            {
                return new List<string>();
            }

            return JArray.Parse(jsonArray).Select(token => token.ToString()).ToList();
        }
    }
}
