/*
 * Holds the game's global player state in static fields and drives its lifecycle. Init loads a
 * save or falls back to Reset, which rebuilds a starting account, and Save writes a snapshot.
 * SerializableData is that snapshot: its constructor copies the Data fields, storing each party as
 * indices into the status list, and its deserialization callback copies them back into Data. Data
 * also tracks the running adventure and the index of the current dungeon in it, and scales values
 * by that adventure's terms.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Runtime.Serialization;

public class Data {
	public static PlayerStatus player;

	//ステータス
	public static Statuses statuses;

	//パーティ
	public static List<Party> partys;

	//0 選択しているパーティーのインデックス
	public static int party_idx = 0;

	//1 お知らせの既読管理
	public static List<int> accept_messages;

	//2 ログインボーナス
	public static DateTime one_date;
	public static int one_day_cnt = 0;
	public static int total_day_cnt = 0;

	public static string uid = null;
	public static string uname = null;
	public static string ukey = null;

	//招待,招待されたID
	public static string invitation_id = null;
	public static bool invitationed = false;

	private static PlayParty play_party = null;
	public static PlayParty party { get { return play_party; } }

	//cp数
	static int _coin_num;

	public static int coin_num {
		get {
			return _coin_num;
		}
		set {
			_coin_num = value;
		}
	}

	//クリスタル数
	static bool crystal_loaded;
	static int _crystal_num;

	/// <summary>
	/// Read only once: takes the larger of the saved file value and the PlayerPrefs value, so
	/// losing either copy keeps the other.
	/// </summary>
	public static int crystal_num {
		get {
			if (!crystal_loaded) {
				var __crystal_num = SavePath.DeSerialize("Crystal");
				if (__crystal_num != null) {
					_crystal_num = (int)__crystal_num;
				}
				var _crystal_num_tmp = PlayerPrefs.GetInt("Crystal", 0);
				if (_crystal_num < _crystal_num_tmp) {
					_crystal_num = _crystal_num_tmp;
				}
				crystal_loaded = true;
			}
			return _crystal_num;
		}
		// Writes both stores so that the next first read agrees.
		set {
			var _tmp_crystal = _crystal_num;
			_crystal_num = value;
			SavePath.Serialize("Crystal", _crystal_num);
			PlayerPrefs.SetInt("Crystal", _crystal_num);
		}
	}

	//フレンドポイント数
	static int _friend_point;
	public static int friend_point {
		get {
			return _friend_point;
		}
		set {
			_friend_point = value;
		}
	}

	public static BookStatuses bookstatuses = null;
	private static bool inited = false;

	public static Adventure adventure = null;
	public static int dungeon_seek = 0;

	static Data ()
	{
		statuses = new Statuses();
		partys = new List<Party>();
		bookstatuses = new BookStatuses();
	}

	static object save_guard = new object();
	public static void Init()
	{
		if (!inited) {
			// Load only reports whether a snapshot existed. The Data fields are assigned by
			// SerializableData.Init when the snapshot's deserialization callback runs.
			if (!Load()) {
				Reset();
			} else {
				var logs = new List<GLog.Values>();
				var vals = GLog.Values.Hash(new object[]{"coin",coin_num,"crystal",crystal_num,"friend",friend_point,"reason","load"});
				logs.Add(GLog.Values.Hash(new object[]{"type","economy","vals",vals,"time",GLog.Values.utc}));
				var values = new GLog.Values();
				values.path = "log.xml";
				values.Add("logs",logs);
				values.Send();

				if (bookstatuses == null) {
					bookstatuses = new BookStatuses();
				}
				bookstatuses.Load();
				// An empty book is seeded from every owned status, marked as owned, and then
				// saved.
				if (bookstatuses.Count == 0) {
					foreach (var item in statuses) {
						bookstatuses.Add(item, true);
					}
					bookstatuses.Save();
				}
			}
			inited = true;
		}
	}

	public static void Reset()
	{
		// Wipes the saved files; Save below writes the defaults back.
		SavePath.AllClear();
		player = new PlayerStatus();
		accept_messages = new List<int>();
		one_date = DateTime.UtcNow;
		one_day_cnt = 0;
		total_day_cnt = 0;

		// Kept so the init log below can record the identity being replaced.
		var old_uid = uid;
		uid = null;
		uname = null;
		ukey = null;
		invitation_id = null;
		invitationed = false;

		statuses.Clear();
		partys.Clear();
		ServerData.ResetFlags();
		LayoutCharacterSort.Reset();
		bookstatuses.Reset();

		// Five starting characters. The first party is filled from statuses[0] up to
		// Party.CHARACTER_NUM, which needs at most five slots.
		statuses.Add(new Status(95));
		statuses.Add(new Status(3));
		statuses.Add(new Status(14));
		statuses.Add(new Status(286));
		statuses.Add(new Status(6));
		foreach(var item in statuses){
			item.shown = true;
		}
		var party = new Party();
		for(int i = 0;i < Party.CHARACTER_NUM;i++){
			party.Add(statuses[i]);
		}
		party_idx = 0;
		partys.Add(party);
		// Pads to six parties so any party_idx from 0 to 5 has a party.
		while(partys.Count < 6){
			partys.Add(new Party());
		}


		coin_num = 500;
		// An existing crystal count of 2 or more is kept.
		if (crystal_num < 2) {
			crystal_num = 2;
		}
		friend_point = 200;

		Save();

		GLog.Instance.Reset();
		ServerData.Reset();
		var logs = new List<GLog.Values>();
		var vals = GLog.Values.Hash(new object[]{"coin",coin_num,"crystal",crystal_num,"friend",friend_point,"reason","init"});
		if(!string.IsNullOrEmpty(old_uid)){
			vals.Add("old_uid", old_uid);
		}
		logs.Add(GLog.Values.Hash(new object[]{"type","economy","vals",vals,"time",GLog.Values.utc}));
		var _vals = new GLog.Values();
		_vals.path = "log.xml";
		_vals.Add("logs",logs);
		_vals.Send();

		logs = new List<GLog.Values>();
		foreach(var status in statuses){
			vals = GLog.Values.Hash(new object[]{
				"code", status.code,
				"no", status.no,
				"exp", status.exp,
				"lv", status.lv,
				"reason", "init"
			});
			logs.Add(GLog.Values.Hash(new object[]{"type","character", "vec", 1, "vals", vals, "time",GLog.Values.utc}));
		}
		_vals = new GLog.Values();
		_vals.path = "log.xml";
		_vals.Add("logs",logs);
		_vals.Send();
	}


	public static void SetAdventure(Adventure aadventure)
	{
		adventure = aadventure;
		// A new adventure starts at its first dungeon.
		dungeon_seek = 0;
	}

	public static void UnsetAdventure()
	{
		adventure = null;
	}

	public static void SetPlayParty(int party_idx)
	{
		Data.party_idx = party_idx;
		// The play copy is built from the party as it is at this moment.
		play_party = new PlayParty(partys[party_idx]);
	}

	public static Dungeon CurrentDungeon()
	{
		// Needs an adventure to be set. Returns null once the index passes the last dungeon, which
		// NextDungeon reaches after the goal.
		if (adventure.dungeons.Count <= dungeon_seek)
			return null;
		return adventure.dungeons[dungeon_seek];
	}

	public static Dungeon NextDungeon()
	{
		dungeon_seek++;
		return CurrentDungeon();
	}

	#region 開催中のクエストに合わせた数値を得る
	public static int CalcTermAdventure(string key, int val)
	{
		// Without a running adventure, the value passes through unchanged.
		if (adventure == null)
			return val;
		return adventure.CalcTerm(key, val);
	}

	public static int CalcTermAdventure(string key, int val, int max)
	{
		if (adventure == null)
			return val;
		return adventure.CalcTerm(key, val, max);
	}

	public static float CalcTermAdventure(string key, float fval)
	{
		if (adventure == null)
			return fval;
		return adventure.CalcTerm(key, fval);
	}

	public static float CalcTermAdventure(string key, float fval, float max)
	{
		if (adventure == null)
			return fval;
		return adventure.CalcTerm(key, fval, max);
	}
	#endregion 開催中のクエストに合わせた数値を得る

	#region セーブ
	public static void Save()
	{
		new RunThread(new RunThread.NonParameterizedAction(()=>{
			// The snapshot is built and written under save_guard so that overlapping saves do not
			// write the files at the same time.
			lock (save_guard) {
				Debug.Log("Save");
				var sdata = new SerializableData();
				
				SavePath.Serialize("data", sdata);
				bookstatuses.Save();
			}
		}));
	}
	#endregion セーブ

	#region ロード
	public static bool Load()
	{
		var sdata = (SerializableData)SavePath.DeSerialize("data");
		if (sdata == null)
			return false;
		return true;
	}
	#endregion ロード

	/**
	 * 編成済のパーティーを得る。
	 */
	public static int GetPartyIndex(Status status)
	{
		// Returns the first party that holds the status, or -1.
		for (int i = 0; i < partys.Count; i++) {
			if (0 <= partys[i].GetCharacterIndex(status))
				return i;
		}
		return -1;
	}

}


[Serializable]
public class SerializableData : IDeserializationCallback {
	
	public Statuses statuses;

	/// <summary>
	/// Each inner list has Party.CHARACTER_NUM entries, each an index into statuses or -1 for an
	/// empty slot.
	/// </summary>
	public List<List<int>> partys;

	public PlayerStatus player;

	//1 お知らせの既読管理
	public List<int> accept_messages;

	//2 ログインボーナス
	public DateTime one_date;
	public int one_day_cnt = 0;
	public int total_day_cnt = 0;

	public string uid = null;
	public string uname = null;
	public string ukey = null;

	//招待,招待されたID
	public string invitation_id = null;
	public bool invitationed = false;

	int coin_num;
	int friend_point;

	public SerializableData()
	{
		statuses = Data.statuses;			
		partys = new List<List<int>>();
		foreach (var party in Data.partys) {
			var idxs = new List<int>();
			for (int j = 0; j < Party.CHARACTER_NUM; j++) {
				var idx = -1;
				if(party[j] != null){
					// IndexOf gives -1 when the character is not in the saved list.
					idx = this.statuses.IndexOf(party[j]);
				}
				idxs.Add(idx);
			}
			partys.Add(idxs);
		}

		coin_num = Data.coin_num;
		friend_point = Data.friend_point;

		accept_messages = Data.accept_messages;
		one_date = Data.one_date;
		one_day_cnt = Data.one_day_cnt;
		total_day_cnt = Data.total_day_cnt;
		player = Data.player;
		
		uid = Data.uid;
		uname = Data.uname;
		ukey = Data.ukey;
		invitation_id = Data.invitation_id;
		invitationed = Data.invitationed;
	}

	#region IDeserializationCallback 実装
	/// <summary>
	/// Runs after the object graph is rebuilt, so statuses is already filled when parties are
	/// resolved from indices.
	/// </summary>
	void IDeserializationCallback.OnDeserialization (System.Object sender)
	{
		Init();
	}
	#endregion IDeserializationCallback 実装

	protected void Init()
	{
		Data.statuses = statuses;
		Data.partys = new List<Party>();
		foreach (var idxs in partys) {
			var party = new Party();
			for (int j = 0; j < Party.CHARACTER_NUM; j++) {
				// Empty slots (-1) are skipped rather than added.
				if (0 <= idxs[j]) {
					party.Add(statuses[idxs[j]]);
				}
			}
			Data.partys.Add(party);
		}
		Data.coin_num = coin_num;
		Data.friend_point = friend_point;
		Data.accept_messages = accept_messages;
		Data.one_date = one_date;
		Data.one_day_cnt = one_day_cnt;
		Data.total_day_cnt = total_day_cnt;
		Data.player = player;
		Data.uid = uid;
		Data.uname = uname;
		Data.ukey = ukey;
		Data.invitation_id = invitation_id;
		Data.invitationed = invitationed;
	}
}
