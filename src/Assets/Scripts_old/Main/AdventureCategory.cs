/*
 * A category within a group, mirroring Adventure one level up. Its row comes from the categorys
 * table of its group, using a saved copy first. Event overrides are fetched with adventure number
 * 0. Progress is saved under the key group_category. Played is true only when every listed quest
 * has been played. SetClear on the last category also clears the group.
 */
using UnityEngine;
using System.Collections.Generic;

public class AdventureCategory {
	const string RESOURCE_DATA = "Adventures/categorys";

	public AdventureGroup group;
	public int no;
	public ResourceHash hash;
	public ResourceHash term_hash;

	public AdventureCategory(AdventureGroup group, int lno)
	{
		this.group = group;
		no = lno;
		Init();

		term_hash = ServerData.CheckAdventure(group.no, no, 0);
	}

	/// <summary>
	/// This one-entry cache holds only the table for the last group asked for. For example, group 2
	/// tries the saved file categorys2.txt before the resource Adventures/categorys2.
	/// </summary>
	static int resource_group_no;
	static ResourceStrings resource_datas = null;
	protected static ResourceStrings GetResources(int group_no)
	{
		if (resource_datas == null || resource_group_no != group_no) {
			var txt = (string)SavePath.DeSerialize("categorys" + group_no + ".txt", "serverterms");
			if (txt != null) {
				resource_datas = ResourceStrings.Parse(txt);
			} else {
				resource_datas = new ResourceStrings(RESOURCE_DATA + group_no);
			}
			resource_group_no = group_no;
		}
		return resource_datas;
	}
	public string adventure_key
	{
		get {
			// For example, "2_3". Quest keys have a third part ("2_3_1"), so category and quest
			// states are saved under different keys.
			return group.no + "_" + no;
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

	#region プレイ済み
	public bool Played{
		get{
			// Only the quests that GetAdventures returns are checked, which means those up to the
			// first uncleared one. If none are listed, the result is true.
			foreach(var adventure in Adventure.GetAdventures(this)){
				if(!adventure.Played){
					return false;
				}
			}
			return true;
		}
	}
	#endregion プレイ済み

	#region クリアした
	public bool is_last
	{
		get {
			// Category numbers start at 1, so the last category is the one equal to the row count.
			return no == GetResources(group.no).Count;
		}
	}

	// 最後のカテゴリならグループもクリア
	public void SetClear()
	{
		state.cleard = true;
		if (is_last) {
			group.SetClear();
		}
	}
	#endregion クリアした

	#region protected method

	protected virtual void Init()
	{
		var datas = GetResources(group.no);
		hash = datas.Hash(no - 1);
	}
	#endregion protected method

	#region static variable and function
	public static List<AdventureCategory> GetAdventureCategorys(AdventureGroup group)
	{
		var list = new List<AdventureCategory>();
		var datas = GetResources(group.no);
		// Hidden categories are skipped, and the list ends after the first visible uncleared
		// category, the same rule Adventure.GetAdventures uses.
		for (var i = 0; i < datas.Count; i++) {
			var category = new AdventureCategory(group, i + 1);
			if(!category.can_show){
				continue;
			}
			list.Add(category);
			if (!category.Cleard)
				break;
		}
		return list;
	}
	#endregion static variable and function
}
