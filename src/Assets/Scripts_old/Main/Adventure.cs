/*
 * Models one quest inside a category. Its data row comes from a table for each group and category,
 * using a copy saved from the server if there is one, and its event overrides come from
 * ServerData.CheckAdventure. Progress (cleared, played, best score) lives in an AdventureState
 * that is loaded on first use under the key group_category_no and saved on every change. Clearing
 * the last quest clears its category, and the category then clears its group if it is last.
 * GetAdventures lists quests only up to the first visible uncleared one, so later quests stay
 * hidden until earlier ones are cleared.
 */
using UnityEngine;
using System.Collections.Generic;

public class Adventure {
	const string RESOURCE_DATA = "Adventures/adventures";

	public AdventureCategory category;
	public int no;
	public ResourceHash hash;
	public ResourceHash term_hash;
	protected List<Dungeon> _dungeons;

	public Adventure(AdventureCategory category, int lno)
	{
		this.category = category;
		no = lno;
		// Init runs before term_hash is assigned, so an Init override sees term_hash as null.
		Init();

		term_hash = ServerData.CheckAdventure(category.group.no, category.no, no);
	}

	/// <summary>
	/// This is a one-entry cache: only the table for the last requested (group, category) pair is
	/// kept, and asking for another pair reloads it. For example, group 2 and category 3 first try
	/// the saved file adventures2_3.txt in serverterms, then fall back to the resource
	/// Adventures/adventures2_3.
	/// </summary>
	static int resource_group_no;
	static int resource_category_no;
	static ResourceStrings resource_datas = null;
	protected static ResourceStrings GetResources(int group_no, int category_no)
	{
		if (resource_datas == null || resource_group_no != group_no || resource_category_no != category_no) {
			var txt = (string)SavePath.DeSerialize("adventures" + group_no + "_" + category_no + ".txt", "serverterms");
			if (txt != null) {
				resource_datas = ResourceStrings.Parse(txt);
			} else {
				resource_datas = new ResourceStrings(RESOURCE_DATA + group_no + "_" + category_no);
			}
			resource_group_no = group_no;
			resource_category_no = category_no;
		}
		return resource_datas;
	}

	public static string CreateAdventureKey(int group_no, int category_no, int adventure_no)
	{
		// For example, (1, 2, 3) gives "1_2_3", which is also the save key of this quest's
		// AdventureState.
		return group_no + "_" + category_no + "_" + adventure_no;
	}
	public string adventure_key
	{
		get {
			return CreateAdventureKey(category.group.no, category.no, no);
		}
	}
	public string name {
		get {
			return hash["name"];
		}
	}

	public virtual bool can_show
	{
		get {
			if (term_hash == null)
				return true;
			// A quest is visible unless its event data says "hide". With no event data at all, it
			// is shown.
			return term_hash["visible"] != "hide";
		}
	}

	public string limit_time
	{
		get {
			if (term_hash == null)
				return null;
			return term_hash["TIME_LIMIT"];
		}
	}

	public virtual List<Dungeon> dungeons {
		get {
			// The dungeons are built on first access and reused after that.
			if (_dungeons == null) {
				_dungeons = Dungeon.MakeDungeons(this);
			}
			return _dungeons;
		}
	}

	#region クエストの数値
	/// <summary>
	/// Only stamina and monster_lv go through the event adjustment. The other values are read
	/// straight from the data row.
	/// </summary>
	public int stamina { get { return CalcTerm("stamina", hash.Int("stamina")); } }
	public int monster_lv { get { return CalcTerm("monster_lv", hash.Int("monster_lv")); } }
	public int back_no { get { return hash.Int("back_no"); } }
	public float heart_per { get { return hash.Float("heart_per"); } }
	public float puzzle_time { get { return hash.Float("puzzle_time"); } }
	public float puzzle_plus_time { get { return hash.Float("puzzle_plus_time"); } }
	public float timer_plus { get { return hash.Float("timer_plus"); } }
	public ResourceHash blocks { get { return hash.Hash("blocks"); } }

	// 登場するモンスター番号
	public List<int> AllMonsterNos()
	{
		var nos = new List<int>();
		foreach (var dungeon in dungeons) {
			var mons = dungeon.hash.HashEnumerator("mons");
			while (mons.MoveNext()) {
				// Each mons key is split at underscores and the second part is read as the monster
				// number, so "m_12" gives 12. A number already seen in an earlier dungeon is not
				// added again, and the list keeps the order of first appearance.
				var no = int.Parse(mons.Current.Key.Split('_')[1]);
				if (!nos.Contains(no)) {
					nos.Add(no);
				}
			}
		}
		return nos;
	}
	#endregion クエストの数値

	#region 開催中のイベントの反映
	public int CalcTerm(string key, int val)
	{
		// The value is passed as both the base and the max.
		return ServerData.CalcTerm(term_hash, key, val, val);
	}
	public int CalcTerm(string key, int val, int max)
	{
		return ServerData.CalcTerm(term_hash, key, val, max);
	}
	public float CalcTerm(string key, float fval)
	{
		return ServerData.CalcTerm(term_hash, key, fval, fval);
	}
	public float CalcTerm(string key, float fval, float max)
	{
		return ServerData.CalcTerm(term_hash, key, fval, max);
	}
	#endregion 開催中のイベントの反映

	AdventureState _state;
	AdventureState state{
		get {
			if (_state == null) {
				_state = AdventureState.LoadOrNew(adventure_key);
			}
			return _state;
		}
	}

	public bool Cleard{
		get{
			return state.cleard;
		}
	}

	public int max_score{
		get{
			return state.max_score;
		}
	}

	#region プレイ済み
	public bool Played{
		get{
			return state.played;
		}
	}

	public void DungeonFinish()
	{
		state.played = true;
	}
	#endregion プレイ済み

	#region クリアした
	public bool is_last
	{
		get {
			// Quest numbers start at 1, so the last quest is the one whose number equals the row
			// count; with 5 rows, quest 5 is last.
			return no == GetResources(category.group.no, category.no).Count;
		}
	}

	// 最後のクエストならカテゴリもクリア
	public void SetClear(int score)
	{
		state.cleard = true;
		// The best score only rises: a best of 800 stays 800 after a score of 500. Each state
		// setter saves at once, so this path can write twice.
		if (state.max_score < score) {
			state.max_score = score;
		}
		if (is_last) {
			category.SetClear();
		}
	}
	#endregion クリアした

	#region protected method

	protected virtual void Init()
	{
		var datas = GetResources(category.group.no, category.no);
		// no starts at 1, while table rows start at 0.
		hash = datas.Hash(no - 1);
	}
	#endregion protected method

	#region static variable and function
	public static List<Adventure> GetAdventures(AdventureCategory category)
	{
		var list = new List<Adventure>();
		var datas = GetResources(category.group.no, category.no);
		// Hidden quests are skipped without ending the loop. The loop stops right after adding the
		// first visible uncleared quest. For example, if quest 1 is cleared, 2 is hidden, 3 is
		// uncleared and 4 exists, the result is [1, 3].
		for (var i = 0; i < datas.Count; i++) {
			var adventure = new Adventure(category, i + 1);
			if(!adventure.can_show){
				continue;
			}
			list.Add(adventure);
			if (!adventure.Cleard)
				break;
		}
		return list;
	}
	#endregion static variable and function
}
