/*
 * Keeps the client's cache of server-provided content and the social data fetched from the server.
 * Term files arrive in one term.xml response and are written into the serverterms save directory.
 * Term entries there are matched by adventure numbers and merged into one hash of stat modifiers,
 * which TermText and CalcTerm turn into display text and adjusted values. A finished term load
 * chains into friend orders, which in turn reload the friend list. Friend, order and helper
 * responses each queue the monster images they need through IndividualFiles, and the *_state
 * properties report progress from the request objects kept in static fields.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

public class ServerData {
	public const string SERVER_TERMS_PATH = "serverterms";
	public const string SERVER_IMG_PATH = "Imgs";

	/// <summary>
	/// Display labels for the term keys TermText knows; keys not listed here, such as TIME_LIMIT
	/// and the *_unit entries, are left out of the text.
	/// </summary>
	static Dictionary<string, string> term_texts;

	public static GLog.Values term_values;
	static ResourceStrings term_resource_datas;
	/// <summary>
	/// Filled from the point elements of friendorder.xml: invitation points keyed by queuetype,
	/// friend points keyed by friendtype; both are rebuilt on every successful friend order
	/// response and stay null before the first one.
	/// </summary>
	public static Dictionary<int, int> server_invitationpoints;
	public static Dictionary<int, int> server_friendpoints;

	static ServerData() {
		term_texts = new Dictionary<string, string>();
		term_texts.Add("stamina", "スタミナ");
		term_texts.Add("sper", "ドロップ率");
		term_texts.Add("exp", "経験値");
		term_texts.Add("max_hp", "MAX HP");
		term_texts.Add("hp", "HP");
		term_texts.Add("atk", "攻撃力");
		term_texts.Add("def", "防御力");
		term_texts.Add("luk", "運");
		term_texts.Add("sp", "初期SP");
		term_texts.Add("max_sp", "MAX SP");
		term_texts.Add("cost", "コスト");
		term_texts.Add("monster_lv", "敵LV");
		term_texts.Add("crystal", "クリスタル");
		term_texts.Add("friend", "フレンドポイント");
	}

	// アプリ終了時にキャッシュをクリア
	public static void Reset() {
		// Only the serverterms directory is wiped; the friend lists, helpers, rankings and the
		// serverflags directory are left as they are, and the request fields are nulled so, for
		// example, helper_state reports None again.
		SavePath.Clear(SERVER_TERMS_PATH);
		term_values = null;
		term_resource_datas = null;

		friend_values = null;
		friend_imgs_values = null;

		friendorder_values = null;
		friendorder_imgs_values = null;

		helpers = null;
		helper_values = null;
		helper_imgs_values = null;
	}

	#region Term
	/// <summary>
	/// 期間限定アドベンチャー取得
	/// </summary>
	public static void LoadTerm() {
		// The newest file timestamp saved by term_loaded is sent as last_modified when present; on
		// a first run nothing is cached and the field is left out. The request is kept in
		// term_values so its state can be read while it runs.
		var hash = GLog.Values.Hash();
		var obj = SavePath.DeSerialize("last_modified", SERVER_TERMS_PATH);
		if (obj != null) {
			hash.Add("last_modified", (DateTime)obj);
		}
		hash.path = "term.xml";
		hash.Send(term_loaded);
		term_values = hash;
	}
	/// <summary>
	/// Runs when term.xml answers; a null document leaves every cache untouched. Each file element
	/// is written into serverterms under its src name, and the latest utc among them becomes the
	/// new last_modified, starting from the saved value or 2000/01/01.
	/// </summary>
	private static void term_loaded(XmlDocument doc) {
		Debug.Log("term_state:"+term_values.state);
		if (doc == null) {
			return;
		}
		var last_dt = DateTime.Parse("2000/01/01");
		var obj = SavePath.DeSerialize("last_modified", SERVER_TERMS_PATH);
		if (obj != null) {
			last_dt = (DateTime)obj;
		}
		var elem = doc.GetElementById("exists");
		if (elem != null) {
			var texts = elem.InnerText;
			var src_strs = texts.Split(';');
		}
		foreach (XmlElement elem2 in doc.GetElementsByTagName("file")) {
			var content = elem2.InnerText;
			var src = elem2.GetAttribute("src");
			// A src with a .. segment would point outside the serverterms directory, so such
			// entries are skipped and their utc does not count.
			if (HasParentSegment(src)) {
				continue;
			}
			var type = elem2.GetAttribute("type");
			// base64 files are stored as raw bytes, which TermFile later turns into textures for
			// image extensions; anything else is stored as the text itself.
			if (type == "base64") {
				var bytes = Convert.FromBase64String(content);
				SavePath.Serialize(src, bytes, SERVER_TERMS_PATH);
			}
			else {
				SavePath.Serialize(src, content, SERVER_TERMS_PATH);
			}
			var str_utc = elem2.GetAttribute("utc");
			var dt = DateTime.Parse(str_utc);
			// Only a later timestamp replaces last_dt, so files arriving out of order cannot move
			// it backwards.
			if (last_dt.Ticks<dt.Ticks) {
				last_dt = dt;
			}
		}
		SavePath.Serialize("last_modified", last_dt, SERVER_TERMS_PATH);

		// 戦闘アドベンチャー情報更新
		term_resource_datas = null;
		// The cached adventure terms are rebuilt from the freshly written file so CheckAdventure
		// sees the new data; if the file is absent the cache stays null and CheckAdventure tries
		// the read again later.
		var data = (string)SavePath.DeSerialize("term_adventures.txt", SERVER_TERMS_PATH);
		if (data != null) {
			term_resource_datas = ResourceStrings.Parse(data);
		}
		// ステータスもクリア
		// ステータスタームは自動反映なので
		Status.ClearResourceStrings();
		PSkill.ClearResourceStrings();
		Skill.ClearResourceStrings();

		// フレンドデータの更新
		if (!string.IsNullOrEmpty(GLog.uid)) {
			// Friend orders need a user id; without one the chain stops here and
			// approval_exist_state keeps its previous value.
			LoadFriendOrders();
		}
	}
	/// <summary>
	/// Splits on both separators, so "a/../b" and "a\.." count, while "..a" or a null or empty name
	/// do not.
	/// </summary>
	private static bool HasParentSegment(string name) {
		if (string.IsNullOrEmpty(name)) {
			return false;
		}
		foreach (var segment in name.Split('/', '\\')) {
			if (segment == "..") {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Returns the note of every infos.txt entry whose calc expression is currently active, in file
	/// order; an empty list when the file is not cached.
	/// </summary>
	public static List<string> GetInformations() {
		var texts = new List<string>();
		var data = (string)SavePath.DeSerialize("infos.txt", SERVER_TERMS_PATH);
		if (data != null) {
			var rs = ResourceStrings.Parse(data);
			foreach (var hash in rs) {
				if (CheckTerm(hash["calc"])) {
					texts.Add(hash["note"]);
				}
			}
		}
		return texts;
	}
	/// <summary>
	/// Lazily reads term_adventures.txt, keeps entries whose group matches and whose category and
	/// adventure match or are 0, then merges them with CalcTerm. With category_no 0 only category-0
	/// entries count, whatever their adventure; with adventure_no 0 only entries without an
	/// adventure. Example for (1,2,3): entries (1,0,0), (1,2,0) and (1,2,3) are kept, (1,2,4) and
	/// (1,5,0) are not. Returns null when nothing is cached or nothing matches.
	/// </summary>
	public static ResourceHash CheckAdventure(int group_no, int category_no, int adventure_no) {
		if (term_resource_datas == null) {
			var data = (string)SavePath.DeSerialize("term_adventures.txt", SERVER_TERMS_PATH);
			if (data != null) {
				term_resource_datas = ResourceStrings.Parse(data);
			}
			if (term_resource_datas == null) {
				return null;
			}
		}
		var selects = new List<ResourceHash>();
		foreach (var hash in term_resource_datas) {
			if (hash.Int("group")!=group_no) {
				continue;
			}
			if (category_no==0) {
				// group_noは指定しているのでその中で最初にあてはめる
				if (hash.Int("category")!=0) {
					continue;
				}
			}
			else {
				// グループ番号と、サーバーから送られたカテゴリー番号と。
				var hash_cno = hash.Int("category");
				if (hash_cno != category_no && hash_cno!=0) {
					continue;
				}
				// カテゴリ番号が指定されているためアドベンチャー番号で区別しないといけない
				// cno==0は割り当て完了
				if (adventure_no == 0) {
					// すでにカテゴリは割り当て済み。
					// アドベンチャーが0以外なら何もしない。
					if (hash.Int("adventure") != 0) {
						continue;	// 指定アドベンチャーなら有効とする
					}
				} else {
					// アドベンチャー番号が指定されているため
					// この値が一致するもののみ取り扱う
					var hash_ano = hash.Int("adventure");
					if (hash_ano != adventure_no && hash_ano != 0) {
						continue;
					}
				}
			}
			selects.Add(hash);
		}
		if (selects.Count == 0) {
			return null;
		}
		var term = CalcTerm(selects);
		return term;
	}
	public static bool CheckTerm(string calc) {
		// A fresh parser is used and its end time reset before Check, so no end time carries over
		// from earlier checks.
		var parser = new ServerParser();
		parser.ResetTimeEnd();
		bool isActive = parser.Check(calc);
		return isActive;
	}
	/// <summary>
	/// ターム群から吐き出しを反映
	/// </summary>
	public static ResourceHash CalcTerm(List<ResourceHash> selects) {
		// Merges active entries into one hash. The earliest end among timed entries is kept as
		// TIME_LIMIT; an entry's vals overwrite existing keys only when it has no end or sets a
		// new earliest end, while new keys are always added. Example: A ends at 10:00 with atk
		// 120, then B ends at 12:00 with atk 150 and def 110; the result holds TIME_LIMIT 10:00,
		// atk 120 and def 110.
		var parser = new ServerParser();
		var term = new ResourceHash();
		foreach (var hash in selects) {
			// Reset before every Check so the end time read below belongs to this entry alone.
			parser.ResetTimeEnd();
			bool isActive = parser.Check(hash["calc"]);
			if (isActive == false) {
				continue;
			}

			// 制限時間
			// 有効項目の最小時間
			bool isChange=false;
			DateTime dt = parser.SecondToEnd();
			// Matching ServerParser.c_dt means the entry has no end, so its values always apply
			// and TIME_LIMIT is not touched.
			if(dt == ServerParser.c_dt) {
				// 終わらないなら反映
				isChange = true;
			}
			else {
				string str_time;
				if (term.TryGetValue("TIME_LIMIT", out str_time)) {
					// 格納されている日付より、
					// いまチェックするものの日付のほうが早いなら格納するなど
					// いずれにしても最短日時が格納されるように
					if(dt < DateTime.Parse(str_time)) {
						term["TIME_LIMIT"] = dt.ToString();
						isChange = true;
					}
				} else {
					term["TIME_LIMIT"] = dt.ToString();
					isChange = true;
				}
			}
			foreach (var kv in hash.Hash("vals")) {
				if (term.ContainsKey(kv.Key)) {
					if (isChange) {
						term[kv.Key] = kv.Value;
					}
				} else {
					term[kv.Key] = kv.Value;
				}
			}
		}
		return term;
	}
	/// <summary>
	/// 置き換え項目をメッセージ表示用テキストにしてStringで返す。
	/// </summary>
	/// <returns>The text.</returns>
	/// <param name="term">Term.</param>
	public static string TermText(ResourceHash term) {
		// Builds a comma-separated list of changes for keys that have a label. Keys whose _unit is
		// % hold a percentage of the base: 120 shows +20%, 80 shows -20% and 100 is left out.
		// Other keys hold a flat offset: 5 shows +5, -3 shows -3 and 0 is left out. The result is
		// empty when nothing differs.
		if (term == null) {
			return string.Empty;
		}
		var sb = new StringBuilder();
		foreach(var set in term) {
			string name = null;
			if (term_texts.TryGetValue(set.Key, out name)) {
				if(term[set.Key+"_unit"]=="%") {
					var val = int.Parse(set.Value);
					if (val == 100) {
						continue;
					}
					if (sb.Length!=0) {
						sb.Append(", ");
					}
					sb.Append(name);
					sb.Append(":");
					if (100 < val) {
						sb.Append("+");
						sb.Append(val - 100);
						sb.Append("%");
					}
					else {
						sb.Append("-");
						sb.Append(100 - val);
						sb.Append("%");
					}
				}
				else {
					// 整数ユニット、コスト、モンスターレベルの適応
					var val = int.Parse(set.Value);
					if(val == 0) {
						continue;
					}
					if (sb.Length!=0) {
						sb.Append(", ");
					}
					sb.Append(name);
					sb.Append(":");
					if (0 < val) {
						sb.Append("+");
						sb.Append(val);
					}
					else {
						sb.Append("-");
						sb.Append(-val);
					}
				}
			}
		}
		return sb.ToString();
	}
	/// <summary>
	/// 制限時間のあるものなら終わりまでの時間を返す
	/// 終了日時(UTCで保存しているので現地時間に変換してあります)
	/// </summary>
	public static string LimitText(string term_time) {
		// Counts whole minutes until the end time, truncated: 90 minutes gives 1 hour, 3000
		// minutes gives 2 days, and anything under 1 minute, including a time already past,
		// returns the fixed near-end text.
		if(term_time == null) {
			return string.Empty;
		}
		int rest_minutes = (int)(DateTime.Parse(term_time) - DateTime.Now).TotalMinutes;
		if(rest_minutes < 1) {
			return "終わりそう";
		}
		if(rest_minutes < 60) {
			return "あと" + rest_minutes + "分";
		}
		if(rest_minutes < 1440) {
			return "あと" + (rest_minutes / 60) + "時間";
		}
		return "あと" + (rest_minutes / 1440) + "日";
	}

	/// <summary>
	/// 数値項目が存在すれば計算した結果を返します
	/// </summary>
	public static float CalcTerm(ResourceHash term_vals, string key, float val, float max) {
		// Without the key the value comes back unchanged. A % key scales max, not val: 120 with
		// max 50 gives 50 * 1.2 + 1 = 61, cut to an integer. Any other key adds a flat offset: val
		// 10 with -3 gives 7.
		if (term_vals == null || !term_vals.ContainsKey(key)) {
			return val;
		}
		var pow = term_vals.Int(key);
		if (term_vals[key+"_unit"] == "%") {
			var fpow = pow * 0.01f;
			return (int)(max * fpow + 1f);
		}
		return (val + (float)pow);
	}
	public static int CalcTerm(ResourceHash term_vals, string key, int val, int max) {
		// Runs the float overload on the converted values and rounds its result up to an integer.
		return Mathf.CeilToInt(CalcTerm(term_vals, key, (float)val, (float)max));
	}
	public static object TermFile(Uri uri, ref string fragment) {
		// The URI's absolute path is the key looked up under serverterms. Image extensions are
		// decoded into a Texture2D from the stored bytes; other files come back as stored, and a
		// file not in the cache gives null.
		var path = uri.AbsolutePath;
		var obj = SavePath.DeSerialize(path, SERVER_TERMS_PATH);
		if (obj == null) {
			return null;
		}
		var ext = System.IO.Path.GetExtension(path);
		switch (ext.ToLower()) {
		case ".jpg":
		case ".jpeg":
		case ".png":
			return Bytes2Texture((byte[])obj);
		}
		return obj;
	}
	public static Texture2D Bytes2Texture(byte[] bufs) {
		// The 16x16 size is only a starting point; LoadImage resizes the texture to the decoded
		// image.
		var tex = new Texture2D(16, 16, TextureFormat.ARGB32, false);
		tex.LoadImage(bufs);
		tex.mipMapBias = -1;
		return tex;
	}
	#endregion

	// フレンド情報
	#region Friend
	public static GLog.Values.State friend_state {
		get {
			// With no user id or no friends there is nothing to fetch, so this reports Loaded.
			// Once friend.xml has loaded, the image download state is reported instead; until
			// then, the request's own state.
			if(string.IsNullOrEmpty(GLog.uid) || Data.player.friends.Count==0) {
				return GLog.Values.State.Loaded;
			}
			if(friend_values == null) {
				return GLog.Values.State.None;
			}
			if(friend_values.state == GLog.Values.State.Loaded && friend_imgs_values!=null) {
				return friend_imgs_values.state;
			}
			return friend_values.state;
		}
	} static GLog.Values friend_values;
	static GLog.Values friend_imgs_values;
	public static void LoadFriends() {
		// Without a user id the friend list is just emptied and no request is sent.
		if(string.IsNullOrEmpty(GLog.uid)){
			friends[0] = new List<OtherUser>();
			return;
		}
		var hash = GLog.Values.Hash();
		hash.Add("uids", Data.player.friends);
		hash.path = "friend.xml";
		hash.Send(friends_loaded);
		friend_values = hash;
	}
	private static void friends_loaded(XmlDocument doc) {
		if (doc == null) {
			return;
		}
		// The friend list is rebuilt from the response, then the icon and detail images of every
		// monster those friends carry are queued; the images load in the background and
		// friend_state follows them.
		friends[0] = new List<OtherUser>();
		foreach (XmlElement user in doc.GetElementsByTagName("user")) {
			var ou = OtherUser.Parse(user);
			get_friends(FriendOrder.Friend).Add(ou);
		}
		var server_files = new IndividualFiles();
		foreach (var user in get_friends(FriendOrder.Friend)) {
			foreach (var status in user.statuses) {
				server_files.AddMonster(status.no);
			}
		}
		Debug.Log("friend_loaded");
		friend_imgs_values = server_files.Load((success) => {
			// 受け取ったら特に通知もしません。
			// 利用者は_imgs_stateを参照して参照すると良い
		});
	}
	public static void AddFriend(OtherUser user) {
		// The uid check keeps a user already in the player's friend uids from being added to
		// either list again.
		if (!Data.player.friends.Contains(user.uid)) {
			get_friends(FriendOrder.Friend).Add(user);
			Data.player.friends.Add(user.uid);
		}
	}
	public static void RemoveFriend(OtherUser user) {
		// Only the in-memory list changes; the player's saved friend uids still hold the user.
		get_friends(FriendOrder.Friend).Remove(user);
	}
	#endregion

	#region FriendOrder
	/// <summary>
	/// The values double as indexes into friends: Friend is 0, Order is 1.
	/// </summary>
	public enum FriendOrder {Friend, Order};
	public static GLog.Values.State friendorder_state {
		get {
			if(approval_exist_state == 1) {
				return GLog.Values.State.Loading;
			}
			if(approval_exist_state == 2) {
				return GLog.Values.State.Loaded;
			}
			if(approval_exist_state == 3) {
				return GLog.Values.State.Error;
			}
			return GLog.Values.State.None;
		}
	}

	static GLog.Values friendorder_values;
	static GLog.Values friendorder_imgs_values;
	// approval_exist_state:1==Load 2==Completed 3==Error
	static int approval_exist_state=0;
	public static void LoadFriendOrders() {
		// Without a user id the order state goes straight to Error and nothing is requested.
		if(string.IsNullOrEmpty(GLog.uid)){
			approval_exist_state = 3;
			return;
		}
		approval_exist_state = 1;
		var hash = GLog.Values.Hash();
		hash.path = "friendorder.xml";
		hash.Send(friendorder_loaded);
		friendorder_values = hash;
	}
	/// <summary>
	/// Handles friendorder.xml; a null response skips straight to the follow-up checks below. The
	/// first pass turns non-friends with frd_state 2 and at least one monster code into friends and
	/// drops them from pending approvals. The second pass lists frd_state 1 requests from
	/// non-friends as incoming orders, and for users who are already friends posts putfriend.xml
	/// with the Friend state.
	/// </summary>
	private static void friendorder_loaded(XmlDocument doc) {
		if (doc != null) {
			// The order list is rebuilt from scratch, so RemoveFriendOrder in the first pass
			// mainly clears the uid from approval_friends.
			friends[1] = new List<OtherUser>();
			bool isChanged = false;
			foreach (XmlElement user in doc.GetElementsByTagName("user")) {
				var ou = OtherUser.Parse(user);
				if (ou.is_friend == false) {
					if(ou.frd_state == 2 && 0 < ou.status_codes.Count) {
						// こちらの申請がフレンド申請になっていれば成立しているという感じ
						// ただ、コードがない場合はそのまま
						AddFriend(ou);
						RemoveFriendOrder(ou);
						isChanged = true;
					}
				}
			}
			foreach(XmlElement user in doc.GetElementsByTagName("user")) {
				// Each user is parsed again, so users promoted in the first pass now read as
				// friends through is_friend; their frd_state of 2 keeps them out of this pass
				// anyway.
				var ou = OtherUser.Parse(user);
				if(ou.frd_state == 1) {
					if (ou.is_friend == false) {
						// フレンド申請受信中。反映が必要
						if (0 < ou.status_codes.Count) {
							get_friends(FriendOrder.Order).Add(ou);
							// スタミナ画面にはここの情報を基に表示する
							if (!Data.player.approval_friends.Contains(ou.uid)) {
								Data.player.approval_friends.Add(ou.uid);
								isChanged = true;
							}
						}
					}
					else {
						// フレンドだが現在のフレンド状態と違う
						var hash = GLog.Values.Hash("uid_to", ou.uid, "state", (int)GLog.friend_state.Friend, "time", GLog.Values.utc);
						hash.path = "putfriend.xml";
						hash.Send();
					}
				}
			}

			// ポイント
			server_invitationpoints = new Dictionary<int,int>();
			server_friendpoints = new Dictionary<int,int>();
			// A point element with a non-zero queuetype counts as invitation points keyed by
			// queuetype, otherwise as friend points keyed by friendtype; a repeated key keeps the
			// last count.
			foreach (XmlElement user in doc.GetElementsByTagName("point")) {
				var points = new Dictionary<string, int>();
				var friendtype = int.Parse(user.GetAttribute("friendtype"));
				var queuetype = int.Parse(user.GetAttribute("queuetype"));
				var count = int.Parse(user.GetAttribute("count"));
				if (queuetype != 0) {
					server_invitationpoints[queuetype] = count;
				}
				else {
					server_friendpoints[friendtype] = count;
				}
			}
			if (isChanged) {
				// スマートフォン容量のため保存は必要に応じて極力省く
				Data.Save();
			}
		}

		// フレンドオーダーはフレンドより情報が古い可能性があるので
		// 一旦フレンド再取得

		// すでにフレンドになっているかチェック
		var existUids = new List<string>();
		// Uids still in approval_friends but missing from the rebuilt order list are fetched from
		// friend.xml; those that turn out not to be friends are put back on the order list by
		// exist_friendorder_loaded.
		foreach (var approval_uid in Data.player.approval_friends) {
			bool find = false;
			foreach (var user in get_friends(FriendOrder.Order)) {
				if (user.uid == approval_uid) {
					find = true;
					break;
				}
			}
			if (!find) {
				existUids.Add(approval_uid);
			}
		}
		if (0 < existUids.Count) {
			var hash = GLog.Values.Hash();
			hash.Add("uids",existUids);
			hash.path = "friend.xml";
			hash.Send(exist_friendorder_loaded);

		}else {
			// Nothing is left to check, so the order state becomes Completed without an image
			// download.
			approval_exist_state = 2;
		}

		// ついでにフレンド申請受け入れ済みの相手の情報を取得
		LoadFriends();
	}
	/// <summary>
	/// On success the non-friends returned are added as incoming orders with frd_state 1 and images
	/// for the whole order list are queued; the state becomes Completed when that download ends,
	/// whether or not it succeeded, or at once when no image is missing. A null response sets
	/// Error.
	/// </summary>
	private static void exist_friendorder_loaded(XmlDocument doc) {
		if (doc != null) {
			foreach (XmlElement user in doc.GetElementsByTagName("user")) {
				var ou = OtherUser.Parse(user);
				if(ou.is_friend == false) {
					ou.frd_state = 1;
					get_friends(FriendOrder.Order).Add(ou);
				}
			}
			// ここでファイルチェック
			var server_files = new IndividualFiles();
			foreach (var user in get_friends(FriendOrder.Order)) {
				foreach (var status in user.statuses) {
					server_files.AddMonster(status.no);
				}
			}
			friendorder_imgs_values = server_files.Load((success) => {
				approval_exist_state = 2;
			});
		}
		else {
			approval_exist_state = 3;
		}
	}
	/// <summary>
	/// フレンド申請を削除する。
	/// </summary>
	/// <param name="user"></param>
	public static void RemoveFriendOrder (OtherUser user) {
		// Removes the user from both the in-memory order list and the player's pending approval
		// uids.
		get_friends(FriendOrder.Order).Remove(user);
		Data.player.approval_friends.Remove(user.uid);
	}
	#endregion

	#region Talk For Add News
	public static List<OtherUser> get_friends(FriendOrder order) {
		// Returns the live list, so callers that add or remove change the shared lists directly.
		return friends[(int)order];
	}
	/// <summary>
	/// Index 0 holds friends and index 1 incoming orders; both start empty so get_friends works
	/// before any load.
	/// </summary>
	static List<OtherUser>[] friends = new List<OtherUser>[2]{new List<OtherUser>(), new List<OtherUser>()};
	#endregion

	#region Helper
	public static GLog.Values.State helper_state {
		get {
			// Same pattern as friend_state: None before LoadHelpers, then the request state, then
			// the image download state once helper.xml has loaded.
			if (helper_values == null) {
				return GLog.Values.State.None;
			}
			if (helper_values.state == GLog.Values.State.Loaded && helper_imgs_values != null) {
				return helper_imgs_values.state;
			}
			return helper_values.state;
		}
	} static GLog.Values helper_values;
	static GLog.Values helper_imgs_values;
	public static List<OtherUser> helpers;
	public static void LoadHelpers() {
		// Sends the player's exp along with the uids of pending approvals and friends.
		var hash = GLog.Values.Hash();
		hash.Add("exp", Data.player.exp);
		var uids = new List<string>();
		uids.AddRange(Data.player.approval_friends);
		uids.AddRange(Data.player.friends);
		hash.Add("uids", uids);
		hash.path = "helper.xml";
		hash.Send(helper_loaded);
		helper_values = hash;
	}
	private static void helper_loaded(XmlDocument doc) {
		if (doc == null) {
			return;
		}
		// The helper list is replaced only on a successful response; a failed one keeps the
		// previous list.
		helpers = new List<OtherUser>();
		foreach (XmlElement elem in doc.GetElementsByTagName("user")) {
			var ou = OtherUser.Parse(elem);
			helpers.Add(ou);
		}
		var server_files = new IndividualFiles();
		foreach (var user in helpers) {
			foreach (var status in user.statuses) {
				server_files.AddMonster(status.no);
			}
		}
		Debug.Log("helper_loaded");
		helper_imgs_values = server_files.Load((success) => {
			// 受け取ったら特に通知もしません。
			// 利用者は_imgs_stateを参照して参照すると良い
		});
	}
	public static List<OtherUser> get_helpers() {
		var list = new List<OtherUser>();
		// Offers only non-friends that carry at least one monster; an empty list before any helper
		// response.
		if(helpers == null) {
			return list;
		}
		foreach (var ou in helpers) {
			if (ou.is_friend == false) {
				if(0 < ou.statuses.Count) {
					list.Add(ou);
				}
			}
		}
		return list;
	}
	#endregion

	#region Ranking
	public class Ranking {
		public long rank;
		public int val;
		public int mytype;
		public DateTime datetime;
	}
	public class RankUser : OtherUser {
		public Ranking ranking;
		/// <summary>
		/// Adds rank, val, mytype and datetime from the same user element; each must be present and
		/// numeric, since Parse throws on the empty string GetAttribute returns for a missing
		/// attribute.
		/// </summary>
		public override void parse(XmlNode node) {
			base.parse(node);
			var elem = (XmlElement)node;
			ranking = new Ranking();
			ranking.rank = long.Parse(elem.GetAttribute("rank"));
			ranking.val = int.Parse(elem.GetAttribute("val"));
			ranking.mytype = int.Parse(elem.GetAttribute("mytype"));
			ranking.datetime = GLog.Values.utc2local(elem.GetAttribute("datetime"));
		}
	}
	public static GLog.Values.State ranking_state {
		get {
			if (ranking_values == null) {
				return GLog.Values.State.None;
			}
			return ranking_values.state;
		}
	} public static GLog.Values ranking_values;
	public static Dictionary<string, Ranking> rankings;
	/// <summary>
	/// set all rank to no group,catigory,adv
	/// </summary>
	public static void LoadRanking(int group_no, int category_no, int adventure_no, rank_loaded_func func) {
		// The callback receives the requested numbers back along with the users, so one handler
		// can serve several requests; after a failed request it gets a null list.
		var hash = GLog.Values.Hash("agroup", group_no, "acat", category_no, "adv", adventure_no);
		var uids = new List<string>();
		hash.path = "rank.xml";
		hash.Send(doc => {
			var list = rank_loaded(doc);
			if (func != null) {
				func(group_no, category_no, adventure_no, list);
			}
		});
		ranking_values = hash;
	}
	public delegate void rank_loaded_func(int group_no, int category_no, int adventure_no, List<RankUser> users);
	private static List<RankUser> rank_loaded(XmlDocument doc) {
		if (doc == null) {
			return null;
		}
		// Rankings are replaced on each successful response, keyed by Adventure.CreateAdventureKey
		// of each rank element's group, category and adventure numbers; a repeated key keeps the
		// last element.
		rankings = new Dictionary<string, Ranking>();
		foreach (XmlElement rank in doc.GetElementsByTagName("rank")) {
			var r = new Ranking();
			r.rank = long.Parse(rank.GetAttribute("rank"));
			r.val = int.Parse(rank.GetAttribute("val"));
			r.datetime = GLog.Values.utc2local(rank.GetAttribute("datetime"));
			var key = Adventure.CreateAdventureKey(
						int.Parse(rank.GetAttribute("agroup")),
						int.Parse(rank.GetAttribute("acat")),
						int.Parse(rank.GetAttribute("adv")));
			rankings[key] = r;
		}
		var list = new List<RankUser>();
		foreach (XmlElement user in doc.GetElementsByTagName("user")) {
			var ru = new RankUser();
			ru.parse(user);
			list.Add(ru);
		}
		return list;
	}
	#endregion

	#region Flag
	public static object LoadFlag(string filename) {
		// Flags live in their own serverflags directory, which Reset leaves alone; only ResetFlags
		// clears it.
		return SavePath.DeSerialize(filename, "serverflags");
	}
	public static bool SaveFlag(string filename, object obj) {
		return SavePath.Serialize(filename, obj, "serverflags");
	}
	public static void ResetFlags() {
		SavePath.Clear("serverflags");
	}
	#endregion
	
	#region OtherUser
	public class OtherUser {
		public string uid;
		public string uname;
		public int exp;
		public DateTime datetime;
		public int frd_state;			// 1==me to you 2==you to me 3==chained フレンドオーダブル

		public List<Status> statuses = new List<Status>();
		public List<long> status_codes = new List<long>();
		public List<int> status_rnds = new List<int>();

		public bool is_friend {
			get {
				// Read live from the player's friend uids, so it changes as soon as AddFriend
				// runs.
				return Data.player.friends.Contains(uid);
			}
		}
		public string name {
			get {
				// A blank name, including one cleared by the ng flag in parse, falls back to the
				// uid.
				if (string.IsNullOrEmpty(uname)) {
					return "ID: " + uid;
				}
				return uname;
			}
		}
		public long sec {
			// 現在時刻変換
			get {
				// Whole seconds elapsed since datetime, which parse has already converted to local
				// time; a user without a datetime attribute keeps DateTime.MinValue and so gets a
				// very large value.
				return (DateTime.Now - datetime)
					.Ticks / TimeSpan.TicksPerMillisecond / 1000;
			}
		}
		/// <summary>
		/// SPに応じてランダムに表示されるステータスを返す
		/// 個人毎に表示が変わるひとアイテムです
		/// 孤独をいやすモンスターみたいなもんです
		/// </summary>
		/// <value>The rnd status.</value>
		public Status rnd_status {get{
				// 1:20のSPにしたときに、半分の10くらいを割らないと動かないのはバランス的にNG
				if (statuses.Count == 0) {
					return null;
				}
				// 所持数と乱数値調整を足して括ります
				var rnd = Data.player.stamina;
				// Stamina plus the absolute value of each rnd picks the monster: stamina 7 with
				// rnds 3 and -4 gives 14, and with three monsters that is index 14 % 3 = 2.
				foreach (var srnd in status_rnds) {
					rnd += Mathf.Abs(srnd);
				}
				return statuses[rnd % statuses.Count];
			}
		}
		public string last_play {get{
				// Hours and days are divided as integers before rounding, so they are truncated:
				// 7199 seconds shows 1 hour and 47 hours shows 1 day.
				if (sec < 3600) {
					return "ちょっと前";
				}
				if (sec < 86400) {
					return "" + Mathf.RoundToInt((float)(sec / 3600)) + "時間前";
				}
				return "" + Mathf.RoundToInt((float)(sec / 86400)) + "日前";
			}
		}
		public void Add(Status status, int code, int rnd) {
			// statuses, status_codes and status_rnds are parallel lists; adding to all three
			// together keeps their indexes aligned, which GetStatusCode relies on.
			statuses.Add(status);
			status_codes.Add(code);
			status_rnds.Add(rnd);
		}
		public long GetStatusCode(Status status) {
			// Returns the code at the first index whose status equals the argument, or 0 when none
			// does.
			for(int i=0; i < statuses.Count; i++) {
				if(statuses[i]==status) {
					return status_codes[i];
				}
			}
			return 0;
		}
		public static OtherUser Parse(XmlNode node) {
			var user = new OtherUser();
			user.parse(node);
			return user;
		}
		public virtual void parse(XmlNode node) {
			var elem = (XmlElement)node;
			uid = elem.GetAttribute("uid");
			uname = elem.GetAttribute("name");
			// An ng value of t blanks the name, so name shows the uid instead.
			if (elem.GetAttribute("ng") == "t") {
				uname = string.Empty;
			}
			if (elem.HasAttribute("datetime")) {
				datetime = GLog.Values.utc2local(elem.GetAttribute("datetime"));
			}
			if (elem.HasAttribute("exp")) {
				int.TryParse(elem.GetAttribute("exp"), out exp);
			}
			if (!string.IsNullOrEmpty(elem.GetAttribute("frd_state"))) {
				int.TryParse(elem.GetAttribute("frd_state"), out frd_state);
			}
			foreach (XmlElement status_elem in elem.GetElementsByTagName("monster")) {
				// Monsters with code 0 are skipped; code must be an integer because int.Parse
				// reads it before the TryParse below.
				if (int.Parse(status_elem.GetAttribute("code")) == 0) {
					continue;
				}
				var status = new Status(int.Parse(status_elem.GetAttribute("no")));
				int code = 0;
				int.TryParse(status_elem.GetAttribute("code"), out code);
				int rnd = 0;
				int.TryParse(status_elem.GetAttribute("rnd"), out rnd);
				Add(status, code, rnd);
				// A missing exp or sp_lv reads as 0, since TryParse leaves 0 when it fails.
				int exp = 0;
				int.TryParse(status_elem.GetAttribute("exp"), out exp);
				status.exp = exp;
				exp = 0;
				int.TryParse(status_elem.GetAttribute("sp_lv"), out exp);
				status.sp_lv = exp;
			}
		}
	}
	#endregion

	/// <summary>
	/// Collects the image files a set of users needs and downloads those not yet cached under Imgs
	/// in one file.xml request.
	/// </summary>
	public class IndividualFiles : List<string> {
		GLog.Values values;
		public IndividualFiles() {

		}
		public void AddMonster(int no) {
			// Monster numbers up to the default resource count plus one are skipped, as their
			// images are not fetched from the server; every other monster needs both an icon and a
			// detail image.
			if(no <= Status.GetDefaultResourceLength() + 1) {
				return;
			}
			Add("mis/"+no+".png");
			Add("mds/"+no+".png");
		}
		public void Add(string file) {
			// Skips names already queued or already present in the cache.
			if (!Contains(file) && Get(file)==null) {// ベース以上のものは保存しない
				base.Add(file);
			}
		}
		// 保存ディレクトリから受け取る
		public static object Get(string file) {
			// Names are escaped before use as cache keys, so mis/12.png is stored as the single
			// name mis%2F12.png; Load escapes each src the same way when saving.
			file = Uri.EscapeDataString(file);
			return SavePath.DeSerialize(file, SERVER_IMG_PATH);
		}
		public static object GetMonsterIcon(int no) {
			return Get("mis/"+no + ".png");
		}
		public static object GetMonsterDetail(int no) {
			return Get("mds/" + no + ".png");
		}
		public delegate void LoadedFunc(bool success);
		public GLog.Values Load(LoadedFunc func) {
			// これだけファイルをとってこい（保存はこの時に追加ファイル組みをバイナリセーブ）
			if (Count == 0) {
				// Nothing is missing, so the callback runs at once with true and no request is
				// made; the state properties then report the main request's state.
				if (func != null) {
					func(true);
				}
				return null;
			}
			values = GLog.Values.Hash("files", this);
			values.path = "file.xml";
			values.Send((XmlDocument doc) => { 
				// A failed request reports false; otherwise each file is written to disk inside a
				// RunThread delegate, and the callback gets true once every file is saved.
				if (doc == null) {
					if (func != null) {
						func(false);
					}
					return;
				}
				new RunThread(delegate() { 
					foreach (XmlElement term_file in doc.GetElementsByTagName("file")) {
						var data = term_file.InnerText;
						var src = term_file.GetAttribute("src");
						src = Uri.EscapeDataString(src);
						var type = term_file.GetAttribute("type");
						if (type == "base64") {
							var bytes = Convert.FromBase64String(data);
							SavePath.Serialize(src, bytes, SERVER_IMG_PATH);
						}
						else {
							SavePath.Serialize(src, data, SERVER_IMG_PATH);
						}
					}
					if (func != null) {
						func(true);
					}
				});
			});
			return values;
		}
	}
}
