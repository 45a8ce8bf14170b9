// Stand-in for the game's log/term server (and Google Analytics collect): a small JSON reader/writer
// for its state file and its debug endpoints. Values are Dictionary<string, object> (keys kept in
// insertion order by JsonObject), List<object>, string, long, double, bool and null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GameServer
{
	/// <summary>A JSON object that keeps its keys in insertion order.</summary>
	public class JsonObject : IEnumerable<KeyValuePair<string, object>>
	{
		readonly List<string> keys = new List<string>();
		readonly Dictionary<string, object> vals = new Dictionary<string, object>();

		public object this[string key] {
			get {
				object v;
				return vals.TryGetValue(key, out v) ? v : null;
			}
			set {
				if(!vals.ContainsKey(key)) {
					keys.Add(key);
				}
				vals[key] = value;
			}
		}
		public bool Has(string key) { return vals.ContainsKey(key); }
		public int Count { get { return keys.Count; } }

		public string Str(string key, string def = null)
		{
			var v = this[key];
			return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
		}
		public long Long(string key, long def = 0)
		{
			var v = this[key];
			if(v is long) return (long)v;
			if(v is double) return (long)(double)v;
			long r;
			if(v is string && long.TryParse((string)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
			return def;
		}
		public bool Bool(string key)
		{
			var v = this[key];
			return v is bool && (bool)v;
		}
		public List<object> List(string key)
		{
			return this[key] as List<object> ?? new List<object>();
		}
		public JsonObject Obj(string key)
		{
			return this[key] as JsonObject;
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			foreach(var k in keys) {
				yield return new KeyValuePair<string, object>(k, vals[k]);
			}
		}
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public static class Json
	{
		public static string Write(object value, bool pretty = false)
		{
			var sb = new StringBuilder();
			WriteValue(sb, value, pretty, 0);
			return sb.ToString();
		}

		static void Indent(StringBuilder sb, bool pretty, int depth)
		{
			if(pretty) {
				sb.Append('\n');
				sb.Append(' ', depth * 2);
			}
		}

		static void WriteValue(StringBuilder sb, object value, bool pretty, int depth)
		{
			if(value == null) {
				sb.Append("null");
			} else if(value is string) {
				WriteString(sb, (string)value);
			} else if(value is bool) {
				sb.Append((bool)value ? "true" : "false");
			} else if(value is int || value is long || value is short || value is byte) {
				sb.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
			} else if(value is double || value is float) {
				sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
			} else if(value is DateTime) {
				WriteString(sb, ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
			} else if(value is JsonObject) {
				var obj = (JsonObject)value;
				sb.Append('{');
				bool first = true;
				foreach(var kv in obj) {
					if(!first) sb.Append(',');
					first = false;
					Indent(sb, pretty, depth + 1);
					WriteString(sb, kv.Key);
					sb.Append(pretty ? ": " : ":");
					WriteValue(sb, kv.Value, pretty, depth + 1);
				}
				if(!first) Indent(sb, pretty, depth);
				sb.Append('}');
			} else if(value is IDictionary) {
				var dict = (IDictionary)value;
				var obj = new JsonObject();
				foreach(DictionaryEntry de in dict) {
					obj[Convert.ToString(de.Key, CultureInfo.InvariantCulture)] = de.Value;
				}
				WriteValue(sb, obj, pretty, depth);
			} else if(value is IEnumerable) {
				sb.Append('[');
				bool first = true;
				foreach(var item in (IEnumerable)value) {
					if(!first) sb.Append(',');
					first = false;
					Indent(sb, pretty, depth + 1);
					WriteValue(sb, item, pretty, depth + 1);
				}
				if(!first) Indent(sb, pretty, depth);
				sb.Append(']');
			} else {
				WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}

		static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach(char c in s) {
				switch(c) {
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				default:
					if(c < 0x20) {
						sb.Append("\\u").Append(((int)c).ToString("x4"));
					} else {
						sb.Append(c);
					}
					break;
				}
			}
			sb.Append('"');
		}

		public static object Parse(string text)
		{
			int pos = 0;
			var v = ParseValue(text, ref pos);
			SkipWs(text, ref pos);
			if(pos != text.Length) {
				throw new FormatException("JSON: trailing characters at " + pos);
			}
			return v;
		}

		static void SkipWs(string s, ref int pos)
		{
			while(pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
		}

		static object ParseValue(string s, ref int pos)
		{
			SkipWs(s, ref pos);
			if(pos >= s.Length) throw new FormatException("JSON: unexpected end");
			char c = s[pos];
			if(c == '{') {
				pos++;
				var obj = new JsonObject();
				SkipWs(s, ref pos);
				if(pos < s.Length && s[pos] == '}') { pos++; return obj; }
				while(true) {
					SkipWs(s, ref pos);
					var key = ParseString(s, ref pos);
					SkipWs(s, ref pos);
					Expect(s, ref pos, ':');
					obj[key] = ParseValue(s, ref pos);
					SkipWs(s, ref pos);
					if(pos < s.Length && s[pos] == ',') { pos++; continue; }
					Expect(s, ref pos, '}');
					return obj;
				}
			}
			if(c == '[') {
				pos++;
				var list = new List<object>();
				SkipWs(s, ref pos);
				if(pos < s.Length && s[pos] == ']') { pos++; return list; }
				while(true) {
					list.Add(ParseValue(s, ref pos));
					SkipWs(s, ref pos);
					if(pos < s.Length && s[pos] == ',') { pos++; continue; }
					Expect(s, ref pos, ']');
					return list;
				}
			}
			if(c == '"') return ParseString(s, ref pos);
			if(s.Length - pos >= 4 && string.CompareOrdinal(s, pos, "true", 0, 4) == 0) { pos += 4; return true; }
			if(s.Length - pos >= 5 && string.CompareOrdinal(s, pos, "false", 0, 5) == 0) { pos += 5; return false; }
			if(s.Length - pos >= 4 && string.CompareOrdinal(s, pos, "null", 0, 4) == 0) { pos += 4; return null; }
			int start = pos;
			while(pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
			if(start == pos) throw new FormatException("JSON: unexpected '" + c + "' at " + pos);
			var num = s.Substring(start, pos - start);
			long l;
			if(long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
			return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		static void Expect(string s, ref int pos, char c)
		{
			if(pos >= s.Length || s[pos] != c) throw new FormatException("JSON: expected '" + c + "' at " + pos);
			pos++;
		}

		static string ParseString(string s, ref int pos)
		{
			Expect(s, ref pos, '"');
			var sb = new StringBuilder();
			while(true) {
				if(pos >= s.Length) throw new FormatException("JSON: unterminated string");
				char c = s[pos++];
				if(c == '"') break;
				if(c != '\\') { sb.Append(c); continue; }
				if(pos >= s.Length) throw new FormatException("JSON: bad escape");
				char e = s[pos++];
				switch(e) {
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case 'b': sb.Append('\b'); break;
				case 'f': sb.Append('\f'); break;
				case 'u':
					sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
					pos += 4;
					break;
				default: sb.Append(e); break;
				}
			}
			return sb.ToString();
		}
	}
}
