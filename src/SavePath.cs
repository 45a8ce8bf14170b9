/*
 * Saves objects under Application.persistentDataPath, optionally in a subdirectory, as files named
 * name.<hex ticks>.bin so that several generations of one name can coexist. Serialize writes a new
 * generation with a BinaryFormatter through a stream wrapped by Crypter. DeSerialize tries the
 * generations newest first, keeps the first one that reads back non-null and deletes the others.
 * Files supplies the newest-first order from the hex timestamp, and Delete and List rely on the
 * same naming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Formatters.Binary;

public class SavePath
{
	public const string SALT = "saltsalt";
	public const string PASSWD = "passwd";

	private static string _dataPath = null;
	/// <summary>
	/// Captures the last dot-separated segment before .bin; for "save.8d1a2b.bin", time is
	/// "8d1a2b".
	/// </summary>
	private static Regex reg = new Regex(@"\.(?<time>[^\.]+)\.bin$");

	public static string dataPath {
		get {
			// Read once and reused for later calls.
			if (_dataPath == null) {
				_dataPath = UnityEngine.Application.persistentDataPath;
			}
			return _dataPath;
		}
	}

	public static string FileName(string filename, string dirname)
	{
		string name = filename + "." + Now + ".bin";
		string path = dataPath;
		if (dirname != null) {
			path = Path.Combine(path, dirname);
			// Errors while creating the directory are ignored; the later FileStream then fails and
			// Serialize returns false.
			try {
				if (!Directory.Exists(path)) {
					Directory.CreateDirectory(path);
				}
			} catch {
			}
		}
		return Path.Combine(path, name);
	}

	public static bool Serialize(string filename, object obj)
	{
		return Serialize(filename, obj, null);
	}

	public static bool Serialize(string filename, object obj, string dirname)
	{
		try {
			string name = FileName(filename, dirname);
			// CreateNew throws if the timestamped name already exists; Serialize logs the
			// exception and returns false.
			using (Stream fs = new FileStream(name, FileMode.CreateNew, FileAccess.Write)) {
				BinaryFormatter bf = new BinaryFormatter();
				Crypter crypter = new Crypter(SALT, PASSWD);
				using (Stream s = crypter.WrapEncrypt(fs)) {
					bf.Serialize(s, obj);
				}
			}

			return true;
		} catch (Exception e) {
			UnityEngine.Debug.LogError(e);
		}
		return false;
	}

	public static object DeSerialize(string filename)
	{
		return DeSerialize(filename, null);
	}

	public static object DeSerialize(string filename, string dirname)
	{
		string name = null;
		object ret = null;

		List<string> files = Files(filename, dirname);

		// ret stays null after a failed attempt, so the fallback below runs for each unreadable
		// file. A file that deserialises to null is also treated as failed.
		foreach (string fname in files) {
			Stream fs = null;
			try {
				fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
				fs.Seek(0, SeekOrigin.Begin);
				BinaryFormatter bf = new BinaryFormatter();
				Crypter crypter = new Crypter(SALT, PASSWD);
				using (Stream s = crypter.WrapDecrypt(fs)) {
					ret = bf.Deserialize(s);
				}
			} catch (Exception e) {
UnityEngine.Debug.Log(filename + ", " + dirname);
				UnityEngine.Debug.LogWarning(e);
			}
			if (ret == null) {
				// 先頭にIVを書く前の、固定IVで暗号化されたファイル
				try {
					// Retries on a fresh FileStream, passing the extra true argument to
					// WrapDecrypt.
					using (Stream s = new Crypter(SALT, PASSWD).WrapDecrypt(new FileStream(fname, FileMode.Open, FileAccess.Read), true)) {
						ret = new BinaryFormatter().Deserialize(s);
					}
				} catch {
				}
			}
			if (fs != null) {
				try {
					fs.Close();
				} catch {
				}
			}
			if (ret != null) {
				name = fname;
				break;
			}
		}

		// Cleanup happens only when some generation loaded; if every file fails, all of them are
		// left in place.
		if (name != null) {
			// 読み込んだもの以外のファイルは削除
			foreach (string fname in files) {
				if (fname != name) {
					File.Delete(fname);
				}
			}
		}

		return ret;
	}

	public static void Delete(string filename)
	{
		Delete(filename, null);
	}

	public static void Delete(string filename, string dirname)
	{
		List<string> files = Files(filename, dirname);
		foreach (string fname in files) {
			File.Delete(fname);
		}
	}

	private static string Now {
		get {
			// Ticks written in hex, e.g. 255 becomes "ff". Files parses this back with
			// Convert.ToInt64(..., 16) to order the generations.
			return Convert.ToString(DateTime.Now.Ticks, 16);
		}
	}

	public static List<string> Files(string filename, string dirname)
	{
		string path = dataPath;
		if (dirname != null) {
			path = Path.Combine(path, dirname);
		}
		SortedList<long, string> hs = new SortedList<long, string>();
		try {
			string[] files = Directory.GetFiles(path, filename + ".*.bin");
			foreach (string s in files) {
				Match m = reg.Match(s);
				// The wildcard name.*.bin also matches names like name.a.ff.bin, and this name
				// check rejects them. Two files with the same timestamp make Add throw, and the
				// catch then ends the scan with what was collected so far.
				if (m.Success && Path.GetFileName(s) == filename + m.Value) {
					hs.Add(Convert.ToInt64(m.Groups["time"].Value, 16), s);
				}
			}
		} catch {
		}

		List<string> rs = new List<string>();
		foreach (string s in hs.Values) {
			rs.Add(s);
		}
		// 新しいほうから順に
		rs.Reverse();

		return rs;
	}

	public static void AllClear()
	{
		Clear(null);
	}

	/// <summary>
	/// With null, deletes every subdirectory and every top-level file under the data path and
	/// ignores errors on single entries.
	/// </summary>
	public static void Clear(string dir)
	{
		string path = dataPath;
		if (dir != null) {
			path = Path.Combine(path, dir);
			if (Directory.Exists(path)) {
				try {
					Directory.Delete(path, true);
				} catch {
				}
			}
		} else {
			string[] dirs = Directory.GetDirectories(path);
			foreach (string s in dirs) {
				try {
					Directory.Delete(s, true);
				} catch {
				}
			}
			dirs = Directory.GetFiles(path);
			foreach (string s in dirs) {
				try {
					File.Delete(s);
				} catch {
				}
			}
		}
	}

	public static List<string> List(string dir)
	{
		string path = dataPath;
		path = Path.Combine(path, dir);
		List<string> ret = new List<string>();
		try {
			string[] paths = Directory.GetFiles(path);
			foreach (string s in paths) {
				string f = Path.GetFileName(s);
				Match m = reg.Match(f);
				if (m.Success) {
					// Keeps the part before the match, so "save.ff.bin" lists "save". A missing
					// directory yields an empty list.
					string fname = f.Substring(0, m.Index);
					if (!ret.Contains(fname)) {
						ret.Add(fname);
					}
				}
			}
		} catch {
		}

		return ret;
	}
}
