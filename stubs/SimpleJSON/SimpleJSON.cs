// SimpleJSON: a small replacement of the SimpleJSON library, written from its callers in src/.
// It has only the members they use; the parsing is handed on to Newtonsoft.Json, and a
// JSONNode wraps one JToken of the parsed tree.
//
// As the callers expect: a missing key (or an index out of range) gives a node that == null,
// whose Value is "", whose numbers are 0, whose AsBool is false and whose (string) cast is null;
// reading from it again gives another missing node, so a["b"]["c"] never throws.

using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            // Dates stay strings: the callers parse timestamps from Value themselves.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(aJSON)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JSONNode.Wrap(JToken.ReadFrom(reader));
            }
        }
    }

    public class JSONNode
    {
        // The wrapped token; null for a missing key.
        protected readonly JToken token;

        protected JSONNode(JToken aToken)
        {
            token = aToken;
        }

        internal static JSONNode Wrap(JToken aToken)
        {
            if (aToken is JArray)
            {
                return new JSONArray((JArray)aToken);
            }
            return new JSONNode(aToken);
        }

        // A missing key and a JSON null both count as null.
        private bool IsNull
        {
            get { return token == null || token.Type == JTokenType.Null; }
        }

        public JSONNode this[string aKey]
        {
            get
            {
                JObject obj = token as JObject;
                JToken child;
                if (obj != null && obj.TryGetValue(aKey, out child))
                {
                    return Wrap(child);
                }
                return new JSONNode(null);
            }
            set
            {
                // As in SimpleJSON, only an object takes a value by key; other nodes ignore it.
                JObject obj = token as JObject;
                if (obj != null)
                {
                    obj[aKey] = ToToken(value);
                }
            }
        }

        public JSONNode this[int aIndex]
        {
            get
            {
                JArray array = token as JArray;
                if (array != null && aIndex >= 0 && aIndex < array.Count)
                {
                    return Wrap(array[aIndex]);
                }
                return new JSONNode(null);
            }
            set
            {
                // An index outside the array appends, as in SimpleJSON.
                JArray array = token as JArray;
                if (array == null)
                {
                    return;
                }
                if (aIndex >= 0 && aIndex < array.Count)
                {
                    array[aIndex] = ToToken(value);
                }
                else
                {
                    array.Add(ToToken(value));
                }
            }
        }

        public int Count
        {
            get
            {
                JContainer container = token as JContainer;
                return container != null ? container.Count : 0;
            }
        }

        public bool ContainsKey(string aKey)
        {
            JObject obj = token as JObject;
            return obj != null && obj.ContainsKey(aKey);
        }

        // The text of a string, number or bool; "" for a missing key, null, object or array.
        public string Value
        {
            get
            {
                if (IsNull)
                {
                    return "";
                }
                switch (token.Type)
                {
                    case JTokenType.String:
                        return (string)token;
                    case JTokenType.Boolean:
                        return (bool)token ? "true" : "false";
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
                    default:
                        return "";
                }
            }
        }

        public int AsInt
        {
            get { return (int)AsDouble; }
        }

        public float AsFloat
        {
            get { return (float)AsDouble; }
        }

        // A bool, a number other than 0, or a string reading as either; false otherwise.
        public bool AsBool
        {
            get
            {
                if (token != null && token.Type == JTokenType.Boolean)
                {
                    return (bool)token;
                }
                bool result;
                if (token != null && token.Type == JTokenType.String && bool.TryParse((string)token, out result))
                {
                    return result;
                }
                return AsDouble != 0;
            }
        }

        // The node itself for an array. A missing key gives an empty array, so a foreach over it
        // runs no times; any other node gives null.
        public virtual JSONArray AsArray
        {
            get { return token == null ? new JSONArray(new JArray()) : null; }
        }

        // A number, or a string holding one (invariant culture); 0 otherwise.
        private double AsDouble
        {
            get
            {
                if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
                {
                    return Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture);
                }
                double result;
                if (token != null && token.Type == JTokenType.String
                    && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                return 0;
            }
        }

        private static JToken ToToken(JSONNode aNode)
        {
            if (ReferenceEquals(aNode, null) || aNode.token == null)
            {
                return JValue.CreateNull();
            }
            return aNode.token;
        }

        // The node as JSON text; "" for a missing key.
        public override string ToString()
        {
            return token == null ? "" : token.ToString(Formatting.None);
        }

        public static implicit operator JSONNode(string s)
        {
            return new JSONNode(s == null ? JValue.CreateNull() : new JValue(s));
        }

        public static implicit operator string(JSONNode d)
        {
            return (d == null) ? null : d.Value;
        }

        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            bool aIsNull = ReferenceEquals(a, null) || a.IsNull;
            bool bIsNull = ReferenceEquals(b, null) || (b is JSONNode && ((JSONNode)b).IsNull);
            if (aIsNull || bIsNull)
            {
                return aIsNull && bIsNull;
            }
            return a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        // Two nodes are equal when they wrap the same token of the tree.
        public override bool Equals(object obj)
        {
            JSONNode other = obj as JSONNode;
            return !ReferenceEquals(other, null) && ReferenceEquals(token, other.token);
        }

        public override int GetHashCode()
        {
            return token == null ? 0 : token.GetHashCode();
        }
    }

    public class JSONArray : JSONNode
    {
        internal JSONArray(JArray aArray) : base(aArray)
        {
        }

        public override JSONArray AsArray
        {
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (JToken item in (JArray)token)
            {
                yield return Wrap(item);
            }
        }
    }
}
