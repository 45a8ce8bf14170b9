/*
 * Describes one numbered stage of an adventure, read from a data table chosen by the adventure's
 * group, category and adventure numbers. Static fields cache one table at a time, so MakeDungeons
 * and each constructor reuse it while those three numbers stay the same. Monsters are rolled once
 * per dungeon on first access and cached; items are rerolled on every read.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

public class Dungeon {
	const string RESOURCE_DATA = "Adventures/dungeons";
	public const int START_NO = 1;
	static ResourceStrings resource_datas;

	#region 公開 変数
	public int no;
	public ResourceHash hash;
	#endregion 公開 変数

	public Adventure adventure;

	System.Random _rand;
	List<Status> _monsters;
	
	#region constructor

	public Dungeon(Adventure adventure, int lno)
	{
		this.adventure = adventure;
		no = lno;
		Init();
	}


	#endregion constructor

	#region 公開メソッド プロパティ
	static int resource_group_no = -1;
	static int resource_category_no = -1;
	static int resource_adventure_no = -1;
	
	public bool is_boss
	{
		get {
			// Finds the last dungeon with any monster and reports whether it is this one. Reading
			// monsters here rolls and caches each later dungeon's monsters.
			for(int i = this.adventure.dungeons.Count - 1;0 <= i;i--){
				if(0 < this.adventure.dungeons[i].monsters.Count){
					return i == no - 1;
				}
			}
			return false;
		}
	}

	public bool is_goal
	{
		get {
			return no == this.adventure.dungeons.Count;
		}
	}

	public string name {
		get {
			return hash["name"];
		}
	}

	public int tile
	{
		get {
			return hash.Int("tile");
		}
	}

	public int monster_lv {
		get {
			var monster_lv = hash.Int("lv");
			// A lv of 0 falls back to the adventure's level; otherwise the table level is scaled
			// by the adventure terms.
			if (monster_lv == 0) {
				return adventure.monster_lv;
			} else {
				return adventure.CalcTerm("monster_lv", monster_lv);
			}
		}
	}

	public int rand {
		get {
			if (_rand == null) {
				// The seed is fixed per dungeon: group 2, category 3, adventure 4, dungeon 5 gives
				// 203045.
				_rand = new System.Random(adventure.category.group.no * 100000 + adventure.category.no * 1000 + adventure.no * 10 + no);
			}
			return Mathf.Abs(_rand.Next());
		}
	}

	public List<Status> monsters {
		get {
			if (_monsters == null) {
				var mpowers = hash.Hash("mpowers");
				_monsters = new List<Status>();
				var mnum = hash.Int("mnum");
				var status_nos = new SortedDictionary<int, List<int>>();
				var status_pers = new SortedDictionary<int, List<int>>();

				// Keys are "position_statusNumber" with a percent value, and entries at 0 or below
				// are dropped. The sorted dictionaries keep positions in ascending order.
				var mons = hash.HashEnumerator("mons");
				while (mons.MoveNext()) {
					var kv_mon = mons.Current;
					var per = int.Parse(kv_mon.Value);
					if (per <= 0)
						continue;
					var param = kv_mon.Key.Split('_');
					var pos_no = int.Parse(param[0]);
					var status_no = int.Parse(param[1]);
					List<int> nos = null;
					List<int> pers = null;
					if (!status_nos.TryGetValue(pos_no, out nos)) {
						nos = new List<int>();
						pers = new List<int>();
						status_nos[pos_no] = nos;
						status_pers[pos_no] = pers;
					}
					pers = status_pers[pos_no];
					nos.Add(status_no);
					pers.Add(per);
				}


				// mnum is only tested for zero; one monster is made for each position.
				if (mnum != 0 && 0 < status_nos.Count) {
					foreach (int i in status_nos.Keys) {
						int k = 0;
						// Cycles through the position's candidates, rolling each against its
						// percent until one hits. Example: with [a 30, b 50], it rolls a, then b,
						// then a again.
						while (true) {
							var per = status_pers[i][k];
							if (UnityEngine.Random.Range(0, 100) < per) {
								var status = new Status(status_nos[i][k], true);
								status.exp = status.Level2Exp(monster_lv);
								// Scales a stat by the mpowers factor under "param_statusNumber"
								// and floors the result; stats without a factor pass through.
								status.local_hook_status += (Status hstatus, string param, int val) => {
									if(mpowers.ContainsKey(param + "_" + status.no)){
										var per_tmp = mpowers.Float(param + "_" + status.no);
										return Mathf.FloorToInt(val * per_tmp);
									}
									return val;
								};
								status.Reset();
								_monsters.Add(status);
								break;
							} else {
								k++;
								k %= status_nos[i].Count;
							}
						}
					}
				}
			}
			return _monsters;
		}
	}

	public int[] items {
		get {
			int[] its = hash.IntArray("items");
			for (int i = 0; i < its.Length; i++) {
				// Rerolls the slot to a random item type until its result has values.
				while (ItemResult.Hash((Item.ItemType)its[i], 0, 0).Hash("vals").Count == 0) {
					its[i] = UnityEngine.Random.Range(0, (int)Item.ItemType.End);
				}
			}
			return its;
		}
	}

	public int tvec {
		get {
			return hash.Int("tvec");
		}
	}

	#endregion 公開メソッド プロパティ

	#region 非公開メソッド
	static ResourceStrings GetResources(int group_no, int category_no, int adventure_no)
	{
		// Reloads when any of the three numbers differs. For example, group 1, category 2,
		// adventure 3 loads "Adventures/dungeons1_2_3".
		if (resource_datas == null || resource_group_no != group_no || resource_category_no != category_no || resource_adventure_no != adventure_no) {
			resource_datas = new ResourceStrings(RESOURCE_DATA + group_no + "_" + category_no + "_" + adventure_no);
			resource_group_no = group_no;
			resource_category_no = category_no;
			resource_adventure_no = adventure_no;
		}
		return resource_datas;
	}
	
	protected virtual void Init()
	{
		var datas = GetResources(adventure.category.group.no, adventure.category.no, adventure.no);
		// Dungeon numbers start at 1 and table rows at 0.
		hash = datas.Hash(no - 1);
	}

	public static List<Dungeon> MakeDungeons(Adventure adventure)
	{
		var datas = GetResources(adventure.category.group.no, adventure.category.no, adventure.no);
		var list_ = new List<Dungeon>();
		for (var i = 0; i < datas.Length; i++) {
			var itm = new Dungeon(adventure, i + 1);
			list_.Add(itm);
		}
		return list_;
	}
	#endregion 非公開メソッド
}
