using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brameren
{
    /// <summary>
    /// A named group of values in a Dataset, such as "profile" or "msg_12" (type "msg", id "12").
    /// Values set through Set are marked modified and go to the server with the next sync; the
    /// typed Get calls convert what is stored and give the default when the key is missing.
    /// </summary>
    public class DataSection
    {
        public string name;
        public string id;
        public string type;
        public bool modified;
        public Dataset dataset;

        /// <summary>
        /// Missing keys are never added by reading: Get returns null, and only GetOrCreate inserts.
        /// </summary>
        readonly Dictionary<string, DataValue> values = new Dictionary<string, DataValue>();

        public DataSection(Dataset dataset)
        {
            this.dataset = dataset;
        }

        public DataValue Get(string key)
        {
            DataValue dv;
            values.TryGetValue(key, out dv);
            return dv;
        }

        public DataValue GetOrCreate(string key)
        {
            DataValue dv;
            // A new key gets a DataValue owned by this section, so a Set on an unknown key adds
            // it.
            if (!values.TryGetValue(key, out dv))
            {
                dv = new DataValue(this);
                values[key] = dv;
            }
            return dv;
        }

        /// <summary>
        /// True when the key is missing, holds nothing, or holds an empty text, list or object.
        /// </summary>
        public bool IsEmpty(string key)
        {
            DataValue dv = Get(key);
            if (dv == null || dv.value == null)
                return true;
            if (dv.value is string)
                return ((string)dv.value).Length == 0;
            // Objects and lists are both stored as List<ParseNode>, so this test covers both;
            // numbers are never empty, not even 0.
            if (dv.value is List<ParseNode>)
                return ((List<ParseNode>)dv.value).Count == 0;
            return false;
        }

        //
        // Typed reads
        //

        public bool Get(string key, out string v, string dv = null)
        {
            object o = Find(key);
            v = o == null ? dv : ToText(o);
            return o != null;
        }

        public bool Get(string key, out long v, long dv = 0)
        {
            object o = Find(key);
            v = o == null ? dv : ToLong(o, dv);
            return o != null;
        }

        public bool Get(string key, out int v, int dv = 0)
        {
            long l;
            bool found = Get(key, out l, dv);
            // The cast keeps the low 32 bits, so a stored 5000000000 reads back as 705032704.
            v = (int)l;
            return found;
        }

        public bool Get(string key, out double v, double dv = 0.0)
        {
            object o = Find(key);
            v = o == null ? dv : ToDouble(o, dv);
            return o != null;
        }

        public bool Get(string key, out float v, float dv = 0f)
        {
            double d;
            bool found = Get(key, out d, dv);
            // Narrowing to float drops precision beyond about seven digits.
            v = (float)d;
            return found;
        }

        //
        // Collection reads: the stored object's names and values, or the stored list's items, are
        // added to the collection given; false when the key holds no object or list.
        //

        public bool Get(string key, Dictionary<string, int> into)
        {
            return EachPair(key, (name, v) => into[name] = (int)ToLong(v, 0));
        }

        public bool Get(string key, Dictionary<string, string> into)
        {
            return EachPair(key, (name, v) => into[name] = ToText(v));
        }

        public bool Get(string key, Dictionary<int, string> into)
        {
            // int.Parse throws a FormatException when a name is not a whole number; nothing here
            // catches it.
            return EachPair(key, (name, v) => into[int.Parse(name, CultureInfo.InvariantCulture)] = ToText(v));
        }

        public bool Get(string key, List<int> into)
        {
            return EachItem(key, (v) => into.Add((int)ToLong(v, 0)));
        }

        public bool Get(string key, List<string> into)
        {
            return EachItem(key, (v) => into.Add(ToText(v)));
        }

        bool EachPair(string key, Action<string, object> cb)
        {
            List<ParseNode> nodes = Find(key) as List<ParseNode>;
            if (nodes == null)
                return false;
            // The bound i + 1 < Count makes sure the value node after a name exists, and ++i steps
            // over that value. For example, [Let "a", Int 1, Let "b", Int 2] gives cb("a", 1) and
            // then cb("b", 2); other nodes between pairs are passed over.
            for (int i = 0; i + 1 < nodes.Count; ++i)
            {
                if (nodes[i].token != ParseToken.Let)
                    continue;
                cb((string)nodes[i].value, nodes[i + 1].value);
                ++i;
            }
            return true;
        }

        bool EachItem(string key, Action<object> cb)
        {
            List<ParseNode> nodes = Find(key) as List<ParseNode>;
            if (nodes == null)
                return false;
            for (int i = 0; i < nodes.Count; ++i)
            {
                // Comma nodes separate items and are dropped; every other node, including nested
                // lists and objects, passes its value.
                if (nodes[i].token != ParseToken.Comma)
                    cb(nodes[i].value);
            }
            return true;
        }

        static string ToText(object o)
        {
            // Numbers are formatted with the invariant culture, so 1.5 gives "1.5" whatever the
            // device's locale.
            return (o as string) ?? Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        object Find(string key)
        {
            DataValue dv = Get(key);
            return dv == null ? null : dv.value;
        }

        static long ToLong(object o, long dv)
        {
            if (o is long)
                return (long)o;
            // Casting to long cuts the fraction toward zero: 2.9 gives 2 and -2.9 gives -2.
            if (o is double)
                return (long)(double)o;
            long l;
            // NumberStyles.Integer rejects "1.5", so such text falls through to the default.
            if (o is string && long.TryParse((string)o, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return l;
            return dv;
        }

        static double ToDouble(object o, double dv)
        {
            if (o is double)
                return (double)o;
            // A whole number widens to double, so an Int value also reads as a float.
            if (o is long)
                return (long)o;
            double d;
            if (o is string && double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            return dv;
        }

        //
        // Writes (marked for the next sync)
        //

        public void Set(string key, string v)
        {
            GetOrCreate(key).Set(DataType.Str, v);
        }

        public void Set(string key, long v)
        {
            GetOrCreate(key).Set(DataType.Int, v);
        }

        public void Set(string key, double v)
        {
            GetOrCreate(key).Set(DataType.Float, v);
        }

        public void Set(string key, bool v)
        {
            // Bools are stored as Int 1 or 0 and read back through the int or long Get.
            GetOrCreate(key).Set(DataType.Int, v ? 1L : 0L);
        }

        public void Set(string key, List<int> v)
        {
            var nodes = new List<ParseNode>(v.Count);
            foreach (int i in v)
            {
                // Each value is boxed as a long because WriteValue unboxes with (long), and
                // unboxing a boxed int that way would throw.
                nodes.Add(new ParseNode { token = ParseToken.Int, value = (long)i });
            }
            GetOrCreate(key).Set(DataType.List, nodes);
        }

        public void Set(string key, Dictionary<string, int> v)
        {
            // Each pair takes two nodes, a Let holding the name and an Int holding the value.
            var nodes = new List<ParseNode>(v.Count * 2);
            foreach (var kv in v)
            {
                nodes.Add(new ParseNode { token = ParseToken.Let, value = kv.Key });
                nodes.Add(new ParseNode { token = ParseToken.Int, value = (long)kv.Value });
            }
            // No Comma nodes are written; when the value is saved, Json puts the commas in itself.
            GetOrCreate(key).Set(DataType.Dictionary, nodes);
        }

        /// <summary>
        /// Calls cb with each key and value, in no set order.
        /// </summary>
        public void Each(Action<string, DataValue> cb)
        {
            foreach (var kv in values)
            {
                // cb must not add keys, for example through Set on a new key: changing the
                // dictionary during foreach throws InvalidOperationException.
                cb(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Writes the modified values as names and values of the object the caller has begun, and
        /// clears their marks.
        /// </summary>
        public void Save(Json json)
        {
            foreach (var kv in values)
            {
                // Values that have not changed are skipped, so a save carries only what changed
                // since the last one.
                if (!kv.Value.modified)
                    continue;
                Write(json, kv.Key);
                kv.Value.modified = false;
            }
            modified = false;
        }

        /// <summary>
        /// Writes one value as a name and a value of the object the caller has begun.
        /// </summary>
        public void Write(Json json, string key)
        {
            // The key must be present, since Get returns null for a missing key and dv.type would
            // then throw.
            DataValue dv = Get(key);
            json.Name(key);
            WriteValue(json, dv.type, dv.value);
        }

        static void WriteValue(Json json, DataType type, object v)
        {
            // A null is written as JSON null, whatever type the value is tagged with.
            if (v == null)
            {
                json.Verbatim("null");
                return;
            }
            switch (type)
            {
            // The casts below unbox, so the stored object must be exactly a long for Int and a
            // double for Float.
            case DataType.Int:
                json.Value((long)v);
                break;
            case DataType.Float:
                json.Value((double)v);
                break;
            case DataType.Str:
                // Strings go through EscapedValue, so quotes and control characters stay valid
                // JSON.
                json.EscapedValue((string)v);
                break;
            case DataType.List:
                json.BeginArray();
                WriteNodes(json, (List<ParseNode>)v);
                json.EndArray();
                break;
            // An object differs from a list only in its braces; both are written from the same
            // kind of node list.
            case DataType.Dictionary:
                json.BeginObject();
                WriteNodes(json, (List<ParseNode>)v);
                json.EndObject();
                break;
            }
        }

        static void WriteNodes(Json json, List<ParseNode> nodes)
        {
            for (int i = 0; i < nodes.Count; ++i)
            {
                ParseNode n = nodes[i];
                // Comma nodes match no case and write nothing, because Json adds the separators
                // itself.
                switch (n.token)
                {
                case ParseToken.Let:
                    // Name writes the key and its colon; the next node in the list supplies the
                    // value.
                    json.Name((string)n.value);
                    break;
                case ParseToken.Int:
                    WriteValue(json, DataType.Int, n.value);
                    break;
                case ParseToken.Float:
                    WriteValue(json, DataType.Float, n.value);
                    break;
                case ParseToken.Str:
                    WriteValue(json, DataType.Str, n.value);
                    break;
                case ParseToken.Sym:
                    // Sym text goes out as is, without quotes.
                    json.Verbatim((string)n.value);
                    break;
                case ParseToken.Bracket:
                    // Nested lists and objects recurse through WriteValue, which writes their own
                    // node lists.
                    WriteValue(json, DataType.List, n.value);
                    break;
                case ParseToken.Brace:
                    WriteValue(json, DataType.Dictionary, n.value);
                    break;
                }
            }
        }
    }
}
