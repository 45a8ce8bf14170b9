// Stand-in for the game's log/term server (and Google Analytics collect): what the server keeps,
// built only from what it receives: csrf sessions, users, their monsters, exp and scores,
// friendships and friend requests, helper and invitation points. Kept in memory and, with
// --state DIR, in DIR/state.json (rewritten after every change, read at start).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GameServer
{
	public class Session
	{
		public string id;
		public string key;
		public string uid;			// bound user (empty before registration)
		public DateTime created;
		public DateTime last;
	}

	public class Monster
	{
		public long code;
		public int no;
		public long exp;
		public int lv;
		public int sp_lv;
		public int rnd;
		public int party_idx = -1;	// slot (idx) reported by the last "finish adventure" character log
		public DateTime party_time;	// time of that log
		public DateTime updated;
	}

	public class User
	{
		public string uid;
		public string ukey;
		public string name = string.Empty;
		public string invitation;
		public string invited_by;		// uid of the user whose invitation code this user gave
		public string retired_by;		// uid that reported this one as its old_uid (a reset)
		public DateTime created;
		public DateTime last_seen;
		public long exp;
		public string version;
		public JsonObject agent = new JsonObject();
		public Dictionary<long, Monster> monsters = new Dictionary<long, Monster>();
		// points waiting for friendorder.xml: friendtype 1 = helped a stranger, 2 = helped a friend
		public Dictionary<int, int> friend_points = new Dictionary<int, int>();
		public int invitation_points;	// people who gave this user's invitation code

		/// <summary>Player level from exp, as PlayerStatus computes it (Status.ExpToLevel, bias 1).</summary>
		public int lv {
			get {
				return (int)Math.Exp((double)0.322f * Math.Log(Math.Max(0, exp) + 1.0));
			}
		}

		/// <summary>Monsters that can be shown to others: codes 1..int.MaxValue, as ServerData's parser reads them.</summary>
		public IEnumerable<Monster> ShownMonsters(int max)
		{
			return monsters.Values
				.Where(m => 0 < m.code && m.code <= int.MaxValue)
				.OrderByDescending(m => m.party_idx >= 0 ? m.party_time : DateTime.MinValue)
				.ThenBy(m => m.party_idx >= 0 ? m.party_idx : int.MaxValue)
				.ThenByDescending(m => m.exp)
				.ThenBy(m => m.code)
				.Take(max);
		}
		public bool HasMonsters { get { return ShownMonsters(1).Any(); } }
	}

	/// <summary>Friend request or friendship between two users.</summary>
	public class Relation
	{
		public string from;			// who asked
		public string to;			// who was asked
		public int state;			// 1 = requested, 2 = friends
		public DateTime time;
		public List<string> notify = new List<string>();	// users still to be told of the request (frd_state 1, once) or that it was accepted (frd_state 2)
	}

	public class Score
	{
		public string uid;
		public int agroup;
		public int acat;
		public int adv;
		public int score;
		public int plays;
		public DateTime datetime;
		public string key { get { return agroup + "_" + acat + "_" + adv; } }
	}

	public class State
	{
		public const string TIME_FORMAT = "yyyy/MM/dd HH:mm:ss";

		public long next_uid = 100001;
		public Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		public Dictionary<string, User> users = new Dictionary<string, User>();
		public List<Relation> relations = new List<Relation>();
		public List<Score> scores = new List<Score>();

		static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
		static readonly Random random = new Random();

		public static string RandomHex(int bytes)
		{
			var buf = new byte[bytes];
			lock(rng) {
				rng.GetBytes(buf);
			}
			var sb = new StringBuilder();
			foreach(var b in buf) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		public static int RandomInt(int max)
		{
			lock(random) {
				return random.Next(max);
			}
		}

		public static string FormatTime(DateTime utc)
		{
			return utc.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
		}

		public static bool TryParseTime(string s, out DateTime utc)
		{
			return DateTime.TryParseExact((s ?? string.Empty).Trim(), TIME_FORMAT, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
		}

		#region users

		public User NewUser(string name, DateTime now)
		{
			var user = new User();
			while(users.ContainsKey(next_uid.ToString(CultureInfo.InvariantCulture))) next_uid++;
			user.uid = (next_uid++).ToString(CultureInfo.InvariantCulture);
			user.ukey = RandomHex(16);
			user.name = name ?? string.Empty;
			user.invitation = NewInvitation();
			user.created = now;
			user.last_seen = now;
			users[user.uid] = user;
			return user;
		}

		/// <summary>A uid the server does not know (its state was lost): take it over as a user.</summary>
		public User Adopt(string uid, DateTime now)
		{
			var user = new User();
			user.uid = uid;
			user.invitation = NewInvitation();
			user.created = now;
			user.last_seen = now;
			users[uid] = user;
			return user;
		}

		string NewInvitation()
		{
			const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
			while(true) {
				var sb = new StringBuilder();
				for(int ii = 0; ii < 8; ii++) sb.Append(chars[RandomInt(chars.Length)]);
				var code = sb.ToString();
				if(!users.Values.Any(u => u.invitation == code)) return code;
			}
		}

		public User Find(string uid)
		{
			User u;
			if(string.IsNullOrEmpty(uid)) return null;
			return users.TryGetValue(uid, out u) ? u : null;
		}

		public User FindByInvitation(string code)
		{
			if(string.IsNullOrEmpty(code)) return null;
			code = code.Trim().ToUpperInvariant();
			return users.Values.FirstOrDefault(u => u.invitation == code);
		}

		/// <summary>A name the game should not show (ng="t"): control characters or longer than 10.</summary>
		public static bool IsNgName(string name)
		{
			if(string.IsNullOrEmpty(name)) return false;
			if(name.Length > 10) return true;
			return name.Any(c => char.IsControl(c));
		}

		#endregion

		#region relations

		public Relation FindRelation(string a, string b)
		{
			return relations.FirstOrDefault(r => (r.from == a && r.to == b) || (r.from == b && r.to == a));
		}

		/// <summary>frd_state of other as seen by viewer: 0 none, 1 other asked viewer, 2 friends.</summary>
		public int FriendState(string viewer, string other)
		{
			if(viewer == null || other == null) return 0;
			var r = FindRelation(viewer, other);
			if(r == null) return 0;
			if(r.state == 2) return 2;
			if(r.state == 1 && r.from == other) return 1;
			return 0;
		}

		public bool AreFriends(string a, string b)
		{
			var r = FindRelation(a, b);
			return r != null && r.state == 2;
		}

		/// <summary>putfriend.xml: user `from` sets `state` towards `to`. Returns the resulting relation state.</summary>
		public int PutFriend(string from, string to, int state, DateTime time)
		{
			var r = FindRelation(from, to);
			if(state <= 0) {
				if(r != null) relations.Remove(r);
				return 0;
			}
			if(r != null && r.state == 2) {
				// already friends
				r.notify.Remove(from);
				return 2;
			}
			if(r != null && r.from == to) {
				// the other asked first: accepting (state 2) or asking back (state 1) makes friends
				r.state = 2;
				r.time = time;
				r.notify.Clear();
				r.notify.Add(to);
				if(state == 1) {
					r.notify.Add(from);
				}
				return 2;
			}
			if(r != null) {
				// asked again
				r.time = time;
				return r.state;
			}
			// nothing yet: a request (an acceptance of nothing stays a request the other must accept)
			r = new Relation();
			r.from = from;
			r.to = to;
			r.state = 1;
			r.time = time;
			r.notify.Add(to);
			relations.Add(r);
			return 1;
		}

		#endregion

		#region scores

		public Score FindScore(string uid, int g, int c, int a)
		{
			return scores.FirstOrDefault(s => s.uid == uid && s.agroup == g && s.acat == c && s.adv == a);
		}

		/// <summary>All scores of one adventure, best first (earlier wins a tie).</summary>
		public List<Score> Ranking(int g, int c, int a)
		{
			return scores.Where(s => s.agroup == g && s.acat == c && s.adv == a)
				.Where(s => users.ContainsKey(s.uid))
				.OrderByDescending(s => s.score)
				.ThenBy(s => s.datetime)
				.ThenBy(s => s.uid, StringComparer.Ordinal)
				.ToList();
		}

		#endregion

		#region sessions

		public void PruneSessions(DateTime now, TimeSpan ttl)
		{
			foreach(var id in sessions.Values.Where(s => now - s.last > ttl).Select(s => s.id).ToList()) {
				sessions.Remove(id);
			}
		}

		#endregion

		#region persistence

		public object ToJson()
		{
			var root = new JsonObject();
			root["next_uid"] = next_uid;
			root["sessions"] = sessions.Values.Select(s => {
				var o = new JsonObject();
				o["csr_id"] = s.id;
				o["csr_key"] = s.key;
				o["uid"] = s.uid;
				o["created"] = FormatTime(s.created);
				o["last"] = FormatTime(s.last);
				return (object)o;
			}).ToList();
			root["users"] = users.Values.Select(u => {
				var o = new JsonObject();
				o["uid"] = u.uid;
				o["ukey"] = u.ukey;
				o["name"] = u.name;
				o["invitation"] = u.invitation;
				o["invited_by"] = u.invited_by;
				o["retired_by"] = u.retired_by;
				o["created"] = FormatTime(u.created);
				o["last_seen"] = FormatTime(u.last_seen);
				o["exp"] = u.exp;
				o["lv"] = (long)u.lv;
				o["version"] = u.version;
				o["agent"] = u.agent;
				o["friend_points"] = u.friend_points.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => (object)(long)kv.Value);
				o["invitation_points"] = (long)u.invitation_points;
				o["monsters"] = u.monsters.Values.OrderBy(m => m.code).Select(m => {
					var mo = new JsonObject();
					mo["code"] = m.code;
					mo["no"] = (long)m.no;
					mo["exp"] = m.exp;
					mo["lv"] = (long)m.lv;
					mo["sp_lv"] = (long)m.sp_lv;
					mo["rnd"] = (long)m.rnd;
					mo["party_idx"] = (long)m.party_idx;
					mo["party_time"] = FormatTime(m.party_time);
					mo["updated"] = FormatTime(m.updated);
					return (object)mo;
				}).ToList();
				return (object)o;
			}).ToList();
			root["relations"] = relations.Select(r => {
				var o = new JsonObject();
				o["from"] = r.from;
				o["to"] = r.to;
				o["state"] = (long)r.state;
				o["time"] = FormatTime(r.time);
				o["notify"] = r.notify.Cast<object>().ToList();
				return (object)o;
			}).ToList();
			root["scores"] = scores.Select(s => {
				var o = new JsonObject();
				o["uid"] = s.uid;
				o["agroup"] = (long)s.agroup;
				o["acat"] = (long)s.acat;
				o["adv"] = (long)s.adv;
				o["score"] = (long)s.score;
				o["plays"] = (long)s.plays;
				o["datetime"] = FormatTime(s.datetime);
				return (object)o;
			}).ToList();
			return root;
		}

		static DateTime Time(JsonObject o, string key)
		{
			DateTime t;
			return TryParseTime(o.Str(key), out t) ? t : DateTime.MinValue;
		}

		public static State FromJson(JsonObject root)
		{
			var st = new State();
			st.next_uid = root.Long("next_uid", 100001);
			foreach(JsonObject o in root.List("sessions").OfType<JsonObject>()) {
				var s = new Session { id = o.Str("csr_id"), key = o.Str("csr_key"), uid = o.Str("uid"), created = Time(o, "created"), last = Time(o, "last") };
				if(!string.IsNullOrEmpty(s.id)) st.sessions[s.id] = s;
			}
			foreach(JsonObject o in root.List("users").OfType<JsonObject>()) {
				var u = new User {
					uid = o.Str("uid"), ukey = o.Str("ukey"), name = o.Str("name", string.Empty),
					invitation = o.Str("invitation"), invited_by = o.Str("invited_by"), retired_by = o.Str("retired_by"),
					created = Time(o, "created"), last_seen = Time(o, "last_seen"), exp = o.Long("exp"),
					version = o.Str("version"), agent = o.Obj("agent") ?? new JsonObject(),
					invitation_points = (int)o.Long("invitation_points"),
				};
				var fp = o.Obj("friend_points");
				if(fp != null) {
					foreach(var kv in fp) {
						int ft;
						if(int.TryParse(kv.Key, out ft)) u.friend_points[ft] = (int)fp.Long(kv.Key);
					}
				}
				foreach(JsonObject mo in o.List("monsters").OfType<JsonObject>()) {
					var m = new Monster {
						code = mo.Long("code"), no = (int)mo.Long("no"), exp = mo.Long("exp"), lv = (int)mo.Long("lv"),
						sp_lv = (int)mo.Long("sp_lv"), rnd = (int)mo.Long("rnd"), party_idx = (int)mo.Long("party_idx", -1),
						party_time = Time(mo, "party_time"), updated = Time(mo, "updated"),
					};
					u.monsters[m.code] = m;
				}
				if(!string.IsNullOrEmpty(u.uid)) st.users[u.uid] = u;
			}
			foreach(JsonObject o in root.List("relations").OfType<JsonObject>()) {
				var r = new Relation { from = o.Str("from"), to = o.Str("to"), state = (int)o.Long("state"), time = Time(o, "time") };
				r.notify.AddRange(o.List("notify").OfType<string>());
				st.relations.Add(r);
			}
			foreach(JsonObject o in root.List("scores").OfType<JsonObject>()) {
				st.scores.Add(new Score {
					uid = o.Str("uid"), agroup = (int)o.Long("agroup"), acat = (int)o.Long("acat"), adv = (int)o.Long("adv"),
					score = (int)o.Long("score"), plays = (int)o.Long("plays"), datetime = Time(o, "datetime"),
				});
			}
			return st;
		}

		public static State Load(string path)
		{
			if(path == null || !File.Exists(path)) return new State();
			var root = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
			return root == null ? new State() : FromJson(root);
		}

		public void Save(string path)
		{
			if(path == null) return;
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, Json.Write(ToJson(), true), new UTF8Encoding(false));
			if(File.Exists(path)) File.Delete(path);
			File.Move(tmp, path);
		}

		#endregion
	}
}
