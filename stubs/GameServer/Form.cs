// Stand-in for the game's log/term server (and Google Analytics collect): the posted form.
// GLog.Values.ChangeKeys flattens nested values into names such as `logs[0][vals][coin]` and
// `uids[0]`; FormNode turns them back into a tree. Both urlencoded bodies (what WWWForm sends
// for plain fields) and multipart/form-data bodies are read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GameServer
{
	public class FormNode
	{
		public string Value;
		readonly List<string> keys = new List<string>();
		readonly Dictionary<string, FormNode> children = new Dictionary<string, FormNode>();

		public bool HasChildren { get { return keys.Count > 0; } }

		public FormNode Child(string key)
		{
			FormNode n;
			return children.TryGetValue(key, out n) ? n : null;
		}

		FormNode GetOrAdd(string key)
		{
			FormNode n;
			if(!children.TryGetValue(key, out n)) {
				n = new FormNode();
				children[key] = n;
				keys.Add(key);
			}
			return n;
		}

		/// <summary>The value of a direct child, or null.</summary>
		public string Str(string key)
		{
			var n = Child(key);
			return n == null ? null : n.Value;
		}

		public int Int(string key, int def = 0)
		{
			int r;
			var s = Str(key);
			if(s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
			return def;
		}

		public long Long(string key, long def = 0)
		{
			long r;
			var s = Str(key);
			if(s != null && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return r;
			return def;
		}

		/// <summary>Children in order: numeric keys (list items) sorted by number, others as posted.</summary>
		public IEnumerable<KeyValuePair<string, FormNode>> Items()
		{
			int dummy;
			if(keys.All(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out dummy))) {
				return keys.OrderBy(k => int.Parse(k, CultureInfo.InvariantCulture)).Select(k => new KeyValuePair<string, FormNode>(k, children[k]));
			}
			return keys.Select(k => new KeyValuePair<string, FormNode>(k, children[k]));
		}

		/// <summary>The values of a list such as uids[0], uids[1]... (or a single plain value).</summary>
		public List<string> List(string key)
		{
			var list = new List<string>();
			var n = Child(key);
			if(n == null) return list;
			if(n.Value != null) list.Add(n.Value);
			foreach(var kv in n.Items()) {
				if(kv.Value.Value != null) list.Add(kv.Value.Value);
			}
			return list;
		}

		public void Set(string name, string value)
		{
			var path = SplitName(name);
			var node = this;
			foreach(var seg in path) {
				node = node.GetOrAdd(seg == "" ? node.keys.Count.ToString(CultureInfo.InvariantCulture) : seg);
			}
			node.Value = value;
		}

		/// <summary>`a[b][c]` -> a, b, c.</summary>
		public static List<string> SplitName(string name)
		{
			var list = new List<string>();
			int br = name.IndexOf('[');
			if(br < 0 || !name.EndsWith("]")) {
				list.Add(name);
				return list;
			}
			list.Add(name.Substring(0, br));
			int pos = br;
			while(pos < name.Length && name[pos] == '[') {
				int end = name.IndexOf(']', pos);
				if(end < 0) break;
				list.Add(name.Substring(pos + 1, end - pos - 1));
				pos = end + 1;
			}
			return list;
		}

		/// <summary>Plain object form for JSON output.</summary>
		public object ToJson()
		{
			if(!HasChildren) return Value;
			var obj = new JsonObject();
			if(Value != null) obj[""] = Value;
			foreach(var kv in Items()) {
				obj[kv.Key] = kv.Value.ToJson();
			}
			return obj;
		}
	}

	public static class FormParser
	{
		/// <summary>Parses a request body into flat (name, value) pairs, in order.</summary>
		public static List<KeyValuePair<string, string>> Parse(byte[] body, string content_type)
		{
			content_type = content_type ?? string.Empty;
			if(content_type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) {
				return ParseMultipart(body, content_type);
			}
			return ParseUrlEncoded(Encoding.UTF8.GetString(body));
		}

		public static List<KeyValuePair<string, string>> ParseUrlEncoded(string text)
		{
			var list = new List<KeyValuePair<string, string>>();
			if(string.IsNullOrEmpty(text)) return list;
			foreach(var part in text.Split('&')) {
				if(part.Length == 0) continue;
				int eq = part.IndexOf('=');
				string name = eq < 0 ? part : part.Substring(0, eq);
				string value = eq < 0 ? string.Empty : part.Substring(eq + 1);
				list.Add(new KeyValuePair<string, string>(Unescape(name), Unescape(value)));
			}
			return list;
		}

		static string Unescape(string s)
		{
			return Uri.UnescapeDataString(s.Replace('+', ' '));
		}

		static List<KeyValuePair<string, string>> ParseMultipart(byte[] body, string content_type)
		{
			var list = new List<KeyValuePair<string, string>>();
			string boundary = null;
			foreach(var p in content_type.Split(';')) {
				var t = p.Trim();
				if(t.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase)) {
					boundary = t.Substring(9).Trim('"');
				}
			}
			if(boundary == null) return list;
			// Latin-1 keeps a byte per char, so binary parts survive the split.
			var latin1 = Encoding.GetEncoding(28591);
			var text = latin1.GetString(body);
			var parts = text.Split(new[] { "--" + boundary }, StringSplitOptions.None);
			foreach(var raw in parts) {
				var part = raw;
				if(part.StartsWith("\r\n")) part = part.Substring(2);
				if(part.StartsWith("--")) break;
				int hdr_end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if(hdr_end < 0) continue;
				var headers = part.Substring(0, hdr_end);
				var content = part.Substring(hdr_end + 4);
				if(content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
				string name = null;
				foreach(var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.None)) {
					if(!line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase)) continue;
					int ni = line.IndexOf("name=\"", StringComparison.OrdinalIgnoreCase);
					if(ni >= 0) {
						int ne = line.IndexOf('"', ni + 6);
						if(ne > ni) name = line.Substring(ni + 6, ne - ni - 6);
					}
				}
				if(name == null) continue;
				list.Add(new KeyValuePair<string, string>(
					Encoding.UTF8.GetString(latin1.GetBytes(name)),
					Encoding.UTF8.GetString(latin1.GetBytes(content))));
			}
			return list;
		}

		public static FormNode ToTree(List<KeyValuePair<string, string>> fields)
		{
			var root = new FormNode();
			foreach(var kv in fields) {
				root.Set(kv.Key, kv.Value);
			}
			return root;
		}
	}
}
