/*
 * A serializable progress record for one key, stored in the adventures folder through SavePath.
 * Every setter writes the whole record at once. LoadOrNew returns a new, unsaved record when
 * nothing is stored under the key or when the stored object is not an AdventureState, because the
 * as cast then gives null.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// クエストの進行状況。キーごとに保存する
/// </summary>
[System.Serializable]
public class AdventureState {
	const string PATH = "adventures";

	string adventure_key;
	bool _cleard;
	bool _played;
	int _max_score;

	public AdventureState(string adventure_key)
	{
		this.adventure_key = adventure_key;
	}

	public static AdventureState Load(string adventure_key)
	{
		return SavePath.DeSerialize(adventure_key, PATH) as AdventureState;
	}

	// 保存がなければ新しく作る
	public static AdventureState LoadOrNew(string adventure_key)
	{
		return Load(adventure_key) ?? new AdventureState(adventure_key);
	}

	public bool cleard {
		get {
			return _cleard;
		}
		set {
			_cleard = value;
			Save();
		}
	}

	public bool played {
		get {
			return _played;
		}
		set {
			_played = value;
			Save();
		}
	}

	public int max_score {
		get {
			return _max_score;
		}
		set {
			_max_score = value;
			Save();
		}
	}

	void Save()
	{
		SavePath.Serialize(adventure_key, this, PATH);
	}
}
