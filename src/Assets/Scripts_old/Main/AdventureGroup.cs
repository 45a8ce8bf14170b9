/*
 * Describes one numbered adventure group: its row in a group table, its server-side term record
 * and its locally saved clear state. A static builder lists the groups a player may see. Table
 * rows are cached per event type. Groups are numbered from 1, while table rows start at 0.
 */
using UnityEngine;
using System.Collections.Generic;

public class AdventureGroup {
	const string RESOURCE_DATA = "Adventures/groups";

	public const int START_NO = 1;
	public int no;
	public ResourceHash hash;
	public ResourceHash term_hash;

	public AdventureGroup(int lno)
	{
		no = lno;
		Init();

		// A null term record means the server sent no terms for this group. can_show then returns
		// true, and limit_time returns null.
		term_hash = ServerData.CheckAdventure(no, 0, 0);
	}

	static int resource_event_type;
	static ResourceStrings resource_datas = null;
	/// <summary>
	/// Keeps one parsed table and reloads it only when event_type changes. A downloaded
	/// "serverterms" copy is preferred over the bundled resource.
	/// </summary>
	protected static ResourceStrings GetResources(int event_type)
	{
		if (resource_datas == null || resource_event_type != event_type) {
			string dataname = "groups.txt";
			if (event_type == 1) {
				dataname = "event_" + dataname;
			}
			var txt = (string)SavePath.DeSerialize(dataname, "serverterms");
			if (txt != null) {
				resource_datas = ResourceStrings.Parse(txt);
			} else {
				resource_datas = new ResourceStrings(RESOURCE_DATA);
			}
			resource_event_type = event_type;
		}
		return resource_datas;
	}
	public string adventure_key
	{
		get {
			return no + string.Empty;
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
	/// <summary>
	/// Loaded once on first access; a group with no saved state gets a fresh one.
	/// </summary>
	AdventureState state{
		get {			
			if (_state == null) {
				_state = AdventureState.Load(adventure_key);
				if (_state == null) {
					_state = new AdventureState(adventure_key);
				}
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
			// Stays true when the group has no categories.
			bool played = true;
			var categorys = AdventureCategory.GetAdventureCategorys(this);
			foreach(var category in categorys){
				if(!category.Played){
					played = false;
					break;
				}
			}
			return played;
		}
	}
	#endregion プレイ済み

	#region クリアした

	public void SetClear()
	{
		state.cleard = true;
	}
	#endregion クリアした

	#region protected method

	protected virtual void Init()
	{
		var datas = GetResources(0);
		// Group numbers start at 1 and table rows at 0, so group 1 reads row 0.
		hash = datas.Hash(no - 1);
	}
	#endregion protected method

	#region static variable and function
	public static List<AdventureGroup> AdventureGroups()
	{
		var lv = Data.player.lv;
		var list = new List<AdventureGroup>();
		var datas = GetResources(0);
		// Hidden groups are skipped without ending the scan. The loop stops after the first
		// visible group that is not cleared. Example: groups 1 and 2 cleared, 3 not, gives the
		// list 1, 2, 3.
		for (var i = 0; i < datas.Count; i++) {
			var group = new AdventureGroup(i + 1);
			if(!group.can_show){
				continue;
			}
			list.Add(group);
			if (!group.Cleard)
				break;
		}
		return list;
	}
	#endregion static variable and function

}
