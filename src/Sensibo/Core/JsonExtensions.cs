/*
 * Null-safe reads of one key of an object parsed by MiniJson. A null object, a missing key or a
 * value of another shape gives null (StrList an empty list), so the models read optional sections
 * without checks of their own.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.Sensibo.Core
{
    internal static class JsonExtensions
    {
        private static object Get(Dictionary<string, object> json, string key)
        {
            object value;
            return json != null && json.TryGetValue(key, out value) ? value : null;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> json, string key)
        {
            return Get(json, key) as Dictionary<string, object>;
        }

        public static List<object> Arr(Dictionary<string, object> json, string key)
        {
            return Get(json, key) as List<object>;
        }

        public static string Str(Dictionary<string, object> json, string key)
        {
            return Get(json, key) as string;
        }

        public static bool? Bool(Dictionary<string, object> json, string key)
        {
            return Get(json, key) as bool?;
        }

        public static double? Num(Dictionary<string, object> json, string key)
        {
            return Get(json, key) as double?;
        }

        public static List<string> StrList(Dictionary<string, object> json, string key)
        {
            var items = Arr(json, key);
            return items == null ? new List<string>() : items.OfType<string>().ToList();
        }
    }
}
