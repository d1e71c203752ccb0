// Stand-in for SimpleJSON, a single-file JSON library that no package registry serves: a small
// JSON tree with the members the add-in and its ribbon call (parse, index, add, print).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[string key] { get { return null; } set { } }
        public virtual JSONNode this[int index] { get { return null; } set { } }
        public virtual int Count => 0;
        public virtual IEnumerable<JSONNode> Children => Enumerable.Empty<JSONNode>();
        public bool IsObject => this is JSONObject;
        public virtual string Value => ToString();
        public bool AsBool => Value == "true" || (bool.TryParse(Value, out var b) && b);
        public int AsInt => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)d : 0;

        public virtual void Add(string key, JSONNode item) { }
        public virtual void Add(JSONNode item) => Add(null, item);

        public override string ToString() => ToString(null);
        /// <summary>
        /// Here the indent is a string repeated once per depth, with null meaning compact output,
        /// while SimpleJSON's ToString overload takes an int number of spaces.
        /// </summary>
        public string ToString(string indent) { var sb = new StringBuilder(); Write(sb, indent, 0); return sb.ToString(); }
        internal abstract void Write(StringBuilder sb, string indent, int depth);

        public static implicit operator JSONNode(string s) => s == null ? null : new JSONString(s);
        public static implicit operator JSONNode(bool b) => new JSONValue(b ? "true" : "false");
        public static implicit operator JSONNode(double d) => new JSONValue(d.ToString("R", CultureInfo.InvariantCulture));
        public static implicit operator JSONNode(float f) => new JSONValue(f.ToString("R", CultureInfo.InvariantCulture));
        public static implicit operator JSONNode(int i) => new JSONValue(i.ToString(CultureInfo.InvariantCulture));
        public static implicit operator string(JSONNode n) => n?.Value;

        public static JSONNode Parse(string json)
        {
            int i = 0;
            var node = ParseValue(json, ref i);
            return node;
        }

        private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static JSONNode ParseValue(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) return null;
            switch (s[i])
            {
                case '{':
                    var obj = new JSONObject();
                    i++;
                    for (Skip(s, ref i); s[i] != '}'; Skip(s, ref i))
                    {
                        if (s[i] == ',') { i++; continue; }
                        var key = ParseString(s, ref i);
                        Skip(s, ref i);
                        i++; // ':'
                        obj.Add(key, ParseValue(s, ref i));
                    }
                    i++;
                    return obj;
                case '[':
                    var arr = new JSONArray();
                    i++;
                    for (Skip(s, ref i); s[i] != ']'; Skip(s, ref i))
                    {
                        if (s[i] == ',') { i++; continue; }
                        arr.Add(ParseValue(s, ref i));
                    }
                    i++;
                    return arr;
                case '"':
                    return new JSONString(ParseString(s, ref i));
                default:
                    int start = i;
                    while (i < s.Length && ",]} \t\r\n".IndexOf(s[i]) < 0) i++;
                    var word = s.Substring(start, i - start);
                    // Unlike SimpleJSON, which gives a JSONNull node for the literal null, this
                    // stub returns C# null, so callers see null rather than a node.
                    return word == "null" ? null : new JSONValue(word);
            }
        }

        private static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            for (i++; s[i] != '"'; i++)
            {
                if (s[i] != '\\') { sb.Append(s[i]); continue; }
                char c = s[++i];
                if (c == 'u') { sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                else sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c);
            }
            i++;
            return sb.ToString();
        }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        internal static void NewLine(StringBuilder sb, string indent, int depth)
        {
            if (indent == null) return;
            sb.Append('\n');
            for (int d = 0; d < depth; d++) sb.Append(indent);
        }
    }

    /// <summary>A number, true or false, kept as its JSON text.</summary>
    public class JSONValue : JSONNode
    {
        private readonly string text;
        public JSONValue(string text) { this.text = text; }
        public override string Value => text;
        internal override void Write(StringBuilder sb, string indent, int depth) => sb.Append(text);
    }

    public class JSONString : JSONNode
    {
        private readonly string text;
        public JSONString(string text) { this.text = text; }
        public override string Value => text;
        internal override void Write(StringBuilder sb, string indent, int depth) => Quote(sb, text);
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> items = new List<JSONNode>();

        public override JSONNode this[int index]
        {
            // An index outside the list gives null in this stub, while SimpleJSON returns a
            // lazy-creator node that adds itself to the array when it is assigned.
            get { return index >= 0 && index < items.Count ? items[index] : null; }
            // An index outside the list throws here, from List's indexer, while SimpleJSON appends
            // the value instead.
            set { items[index] = value; }
        }

        public override int Count => items.Count;
        public override IEnumerable<JSONNode> Children => items;
        public override void Add(string key, JSONNode item) => items.Add(item);

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                NewLine(sb, indent, depth + 1);
                if (items[i] == null) sb.Append("null"); else items[i].Write(sb, indent, depth + 1);
            }
            if (items.Count > 0) NewLine(sb, indent, depth);
            sb.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, JSONNode> values = new Dictionary<string, JSONNode>();

        public override JSONNode this[string key]
        {
            // A missing key gives null in this stub, while SimpleJSON returns a lazy-creator node
            // that adds the key when it is assigned.
            get { return values.TryGetValue(key, out var v) ? v : null; }
            set { Add(key, value); }
        }

        public override int Count => keys.Count;
        public override IEnumerable<JSONNode> Children => keys.Select(k => values[k]);
        public IEnumerable<string> Keys => keys;

        /// <summary>Adds the key, or replaces its value where it is there already.</summary>
        public override void Add(string key, JSONNode item)
        {
            key = key ?? Guid.NewGuid().ToString();
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = item;
        }

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            sb.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                NewLine(sb, indent, depth + 1);
                Quote(sb, keys[i]);
                sb.Append(indent == null ? ":" : ": ");
                var v = values[keys[i]];
                if (v == null) sb.Append("null"); else v.Write(sb, indent, depth + 1);
            }
            if (keys.Count > 0) NewLine(sb, indent, depth);
            sb.Append('}');
        }
    }
}
