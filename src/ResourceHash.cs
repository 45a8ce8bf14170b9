/*
 * Wraps a string-to-string dictionary and parses its values on demand as numbers, percentages,
 * comma lists and key:value maps. Parsed floats, ints and int arrays are memoised in three caches
 * that are created lazily. Every write through the indexer discards all three caches, so later
 * reads parse again. ToString writes the same key:value,key:value form that Hash and
 * HashEnumerator read back.
 */
using System.Collections;
using System.Collections.Generic;

public class ResourceHash : Dictionary<string,string>
{
	private Dictionary<string,float> cache_floats;
	private Dictionary<string,int> cache_ints;
	private Dictionary<string,int[]> cache_int_arrays;

	public ResourceHash()
	{
	}

	public int idx = -1;

	/// <summary>
	/// Hides the base indexer so that a missing key reads as null instead of throwing. The caches
	/// are keyed only by name, so setting any key drops every cache.
	/// </summary>
	public new string this[string key]
	{
		get {
			string val = null;

			if (this.TryGetValue(key, out val)) {
				return val;
			}
			return null;
		}
		set {
			base[key] = value;
			cache_floats = null;
			cache_ints = null;
			cache_int_arrays = null;
		}
	}

	/// <summary>
	/// Any failure is swallowed and returns 0 without caching, so the next call tries again. A
	/// missing key also returns 0, because float.Parse throws on the null value.
	/// </summary>
	public float Float(string key)
	{
		try {
			float fval = 0;

			if (cache_floats == null) {
				cache_floats = new Dictionary<string,float>();
			}
			if (cache_floats.TryGetValue(key, out fval)) {
				return fval;
			}
			fval = float.Parse(this[key]);
			cache_floats[key] = fval;

			return fval;
		} catch {
		}
		return 0;
	}

	public int Int(string key)
	{
		try {
			int val = 0;

			if (cache_ints == null) {
				cache_ints = new Dictionary<string,int>();
			}
			if (cache_ints.TryGetValue(key, out val)) {
				return val;
			}
			val = int.Parse(this[key]);
			cache_ints[key] = val;

			return val;
		} catch {
		}
		return 0;
	}

	/// <summary>
	/// Example: the value "50%" with src_val 80 gives 50*80/100 = 40. The value "12" ignores
	/// src_val and gives 12. A value without % that is not an integer, such as "1.5", returns 0.
	/// </summary>
	public float Per(string key, float src_val)
	{
		string str = this[key];
		if (str == null) {
			return 0;
		}

		int n = str.LastIndexOf('%');
		if (n == -1) {
			try {
				return int.Parse(str);
			} catch {
			}
			return 0;
		}
		float val = 0;
		try {
			val = float.Parse(str.Substring(0, n));
			return val * src_val / 100;
		} catch {
		}
		return 0;
	}

	/// <summary>
	/// This reader has no guard, so a missing key or a value outside 0–255 throws.
	/// </summary>
	public int Byte(string key)
	{
		return byte.Parse(this[key]);
	}

	public int[] IntArray(string key)
	{
		int[] vals = null;

		if (cache_int_arrays == null) {
			cache_int_arrays = new Dictionary<string,int[]>();
		}
		if (cache_int_arrays.TryGetValue(key, out vals)) {
			return vals;
		}
		// Empty pieces are skipped, so "1,,2," yields [1,2]. A missing key or a non-integer piece
		// throws and nothing is cached. Later calls return the same cached array instance.
		List<int> ret = new List<int>();
		string[] ss = this[key].Split(',');
		foreach (string s in ss) {
			if (s != string.Empty) {
				ret.Add(int.Parse(s));
			}
		}
		vals = ret.ToArray();
		cache_int_arrays[key] = vals;

		return vals;
	}

	public string[] Array(string key)
	{
		return this[key].Split(',');
	}

	/// <summary>
	/// Pieces without ':' are dropped, and "a:1:x" becomes a→1. A repeated key makes Add throw.
	/// </summary>
	public ResourceHash Hash(string key)
	{
		ResourceHash ret = new ResourceHash();
		string[] ss = this[key].Split(',');
		foreach (string s in ss) {
			string[] hs = s.Split(':');
			if (2 <= hs.Length) {
				ret.Add(hs[0], hs[1]);
			}
		}
		return ret;
	}

	/// <summary>
	/// Parses the same way as Hash, but lazily and with repeated keys allowed. Because this is an
	/// iterator, a missing key throws only on the first MoveNext.
	/// </summary>
	public IEnumerator<KeyValuePair<string,string>> HashEnumerator(string key)
	{
		string[] vals = this[key].Split(',');
		foreach (string val in vals) {
			string[] hs = val.Split(':');
			if (2 <= hs.Length) {
				yield return new KeyValuePair<string, string>(hs[0], hs[1]);
			}
		}
	}

	public override string ToString()
	{
		System.Text.StringBuilder buf = new System.Text.StringBuilder();
		foreach (KeyValuePair<string,string> pair in this) {
			buf.Append(pair.Key);
			buf.Append(":");
			buf.Append(pair.Value);
			buf.Append(",");
		}
		// Removes the trailing comma. An empty hash gives an empty string.
		if (buf.Length > 0)
			buf.Remove(buf.Length - 1, 1);
		return buf.ToString();
	}
}
