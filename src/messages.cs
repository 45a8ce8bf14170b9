/*
 * Builds the list of in-game messages from "messages.txt" stored under "serverterms", keeping only
 * entries whose "calc" term ServerData.CheckTerm accepts, and drops saved acceptance numbers of
 * messages no longer in the file. Message reads its fields from its own hash, with zero or null
 * meaning absent. Present grants a message's rewards once: CalcPresent adds the amounts to the
 * player's totals and logs them through GLog as "economy" and "character" records, then Accept
 * records the number and saves.
 */
using UnityEngine;
using System;
using System.Collections.Generic;	//	C#の汎用ライブラリ
using System.Linq;

[System.Serializable]
public class Messages : List<Messages.Message>
{
	public Messages()
	{
		// When nothing is stored the list stays empty and the accepted numbers are left as they
		// are.
		var	resnow = (string) SavePath.DeSerialize("messages.txt", "serverterms");
		if(resnow != null) {
			var	all_nos = new List<int>();
			Clear();
			var	datas = ResourceStrings.Parse(resnow);
			foreach(ResourceHash data in datas) {
				var	message = new Message();
				foreach(KeyValuePair<string, string> kv in data) {
					message.Add(kv.Key, kv.Value);
				}
				// Every number is collected before the term check, so acceptance of a message
				// whose term is not active now is kept.
				all_nos.Add(message.no);
				if(ServerData.CheckTerm(data["calc"])) {
					Add(message);
				}
			}
			if(Data.accept_messages == null) {
				Data.accept_messages = new List<int>();
			}
			//	存在しないメッセージの受け取り記録は消す
			var	accepted = new List<int>();
			foreach(int accepted_no in Data.accept_messages) {
				if(all_nos.Contains(accepted_no)) {
					accepted.Add(accepted_no);
				}
			}
			Data.accept_messages = accepted;
		}
	}

	public class Message : ResourceHash
	{
		public Message()
		{
		}
		public int	no { get {
				return Int("no");
			}
		}
		public string	title { get {
				return this["title"];
			}
		}
		public string	note { get {
				return this["note"];
			}
		}
		//	プレゼント
		public int	crystal { get {
				return Int("crystal");
			}
		}
		public int	coin { get {
				return Int("coin");
			}
		}
		public int	friend { get {
				return Int("friend");
			}
		}
		public Status	monster { get {
				var	mns = Hash("monster");
				// A "monster" entry whose number is 0 means no monster; each read builds a new
				// Status.
				if(mns.Int("no") != 0) {
					return new Status(mns.Int("no"));
				}
				return null;
			}
		}
		//	イベント
		public Adventure	adventure { get {
				int	group_no = Int("event_group");
				int	category_no = Int("event_category");
				int	adventure_no = Int("event_adventure");
				
				// All three ids must be nonzero; a positive group uses the normal adventure types
				// and a negative one the server types, so group -2 gives a ServerAdventure.
				if(group_no != 0
				   && category_no != 0
				   && adventure_no != 0) {
					if(1 <= group_no) {
						//	等級 通常
						var	adventure_group = new AdventureGroup(group_no);
						var	adventure_category = new AdventureCategory(adventure_group, category_no);
						return new Adventure(adventure_category, adventure_no);
					} else {
						//	等級 サーバー
						var	adventure_group = new ServerAdventureGroup(group_no);
						var	adventure_category = new ServerAdventureCategory(adventure_group, category_no);
						return new ServerAdventure(adventure_category, adventure_no);
					}
				}
				return null;
			}
		}
		public int	rank { get {
				return Int("event_rank");
			}
		}
		public bool	is_present {
			get {
				return crystal != 0
						|| coin != 0
						|| friend != 0
						|| monster != null;
			}
		}
		public bool	is_event {
			get {
				return this.adventure != null;
			}
		}
		public bool	is_accepted {
			get {
				if(Data.accept_messages != null) {
					return Data.accept_messages.Contains(this.no);
				}
				return false;
			}
		}
		public void	Accept()
		{
			if(Data.accept_messages == null) {
				Data.accept_messages = new System.Collections.Generic.List<int>();
			}
			if(!Data.accept_messages.Contains(this.no)) {
				Data.accept_messages.Add(this.no);
				Data.Save();
			}
		}

		public string	Present()
		{
			// An accepted message gives an empty string and no reward, so calling this again
			// grants nothing twice.
			if(is_accepted) {
				return string.Empty;
			}
			string	res = CalcPresent("message", this.no, this.crystal, this.friend, this.coin, this.monster);
			this.Accept();
			return res;
		}

		//////////////////////////////////////////////////////////////////////////
		//	messagesをほしいわけではないので外に出して置く
		
		public static string	CalcPresent(string reason, int reason_no, int add_crystal, int add_friend, int add_coin, Status add_monster)
		{
			var	logtime = GLog.Values.utc;
			var	logs = new List<GLog.Values>();
			var	dic = GLog.Values.Hash("reason", reason);
			if(reason_no != 0) {
				dic.Add("reason_no", reason_no);
			}
			
			string	message = string.Empty;
			
			if(add_crystal != 0) {
				Data.crystal_num += add_crystal;
				dic.Add("plus_crystal", add_crystal);
				dic.Add("crystal", Data.crystal_num);
				message += "クリスタル " + add_crystal + "獲得!\n";
			}
			if(add_friend != 0) {
				Data.friend_point += add_friend;
				dic.Add("plus_friend", add_friend);
				dic.Add("friend", Data.friend_point);
				message += "フレンドポイント " + add_friend + "獲得!\n";
			}
			if(add_coin != 0) {
				Data.coin_num += add_coin;
				dic.Add("plus_coin", add_coin);
				dic.Add("coin", Data.coin_num);
				message += "コイン " + add_coin + "獲得!\n";
			}
			// The economy record is logged even when every amount is zero, and vals holds both
			// each added amount and the new total.
			logs.Add(GLog.Values.Hash(
				"type", "economy",
				"vals", dic,
				"time", logtime));
			
			if(add_monster != null) {
				Data.statuses.Add(add_monster);
				// dic is replaced so the character record gets its own vals.
				dic = GLog.Values.Hash(
					"code", add_monster.code,
					"no", add_monster.no,
					"exp", add_monster.exp,
					"lv", add_monster.lv,
					"reason", reason);
				if(reason_no != 0) {
					dic.Add("reason_no", reason_no);
				}
				logs.Add(GLog.Values.Hash(
					"type", "character",
					"vec", 1,
					"vals", dic,
					"time", logtime));
				message += "モンスター「" + add_monster.name + "」を獲得!\n";
			}
			
			var	new_values = new GLog.Values();
			new_values.path = "log.xml";
			new_values.Add("logs", logs);
			// No callback, so the batch is written to disk and posted by GLog's next send pass.
			new_values.Send();
			return message;			//	あんまり意味がない
		}
	}
}
