// Stand-in for the game's log/term server (GLog's SERVER_URL, POST /lineglog/<name>.xml) and for
// Google Analytics' collect endpoint (POST /collect). HTTP on 127.0.0.1 with HttpListener.
// Every answer is computed from the request and the state the server kept from earlier requests.
//
// Transport, as GLog expects it:
// - csrf.xml hands out <csrf csr_id csr_key/>; every other call must carry the csr_id field and the
//   csr_key header of a live session, or gets 403 (GLog then clears its csrf and re-handshakes).
// - answers are XML (<response>...</response>), gzipped when the request accepts gzip, and with
//   --encrypt encrypted as GLog's Crypter reads it (application/glog-encrypted).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace GameServer
{
	public class Server
	{
		public const string PREFIX = "/lineglog/";	// the path of the game's SERVER_URL
		const int HELPER_NUM = 10;		// users answered by helper.xml
		const int RANK_TOP_NUM = 20;	// top users answered by rank.xml (mytype 0)
		const int RANK_AROUND_NUM = 5;	// users above and below the player (mytype 1)
		const int SHOWN_MONSTER_NUM = 5;	// monsters shown per user (a party)

		static readonly string[] TEXT_EXTS = { ".txt", ".tsv", ".csv", ".xml", ".css", ".json", ".html", ".htm" };
		static readonly UTF8Encoding UTF8 = new UTF8Encoding(false);

		readonly Options opt;
		readonly HttpListener listener = new HttpListener();
		State state;
		readonly string state_path;
		readonly string hits_path;
		readonly string logs_path;
		readonly List<JsonObject> hits = new List<JsonObject>();
		readonly List<JsonObject> logs = new List<JsonObject>();
		int request_count;
		volatile bool stopping;

		public Server(Options opt)
		{
			this.opt = opt;
			if(opt.state_dir != null) {
				Directory.CreateDirectory(opt.state_dir);
				state_path = Path.Combine(opt.state_dir, "state.json");
			}
			state = State.Load(state_path);
			Directory.CreateDirectory(opt.log_dir);
			hits_path = Path.Combine(opt.log_dir, "collect.log");
			logs_path = Path.Combine(opt.log_dir, "logs.log");
			listener.Prefixes.Add("http://127.0.0.1:" + opt.port + "/");
		}

		public void Start()
		{
			listener.Start();
			Console.WriteLine("GameServer listening on http://127.0.0.1:" + opt.port + PREFIX
				+ " (terms " + opt.terms_dir + ", files " + opt.files_dir
				+ ", state " + (state_path ?? "memory only") + ", logs " + opt.log_dir + ")");
		}

		public void Stop()
		{
			if(stopping) return;
			stopping = true;
			try {
				listener.Stop();
			} catch(Exception) {
			}
		}

		public void Run()
		{
			while(!stopping) {
				HttpListenerContext ctx;
				try {
					ctx = listener.GetContext();
				} catch(Exception) {
					break;
				}
				try {
					Handle(ctx);
				} catch(Exception e) {
					Console.WriteLine("error: " + e);
				}
			}
			try {
				listener.Close();
			} catch(Exception) {
			}
			SaveState();
		}

		void SaveState()
		{
			try {
				state.Save(state_path);
			} catch(Exception e) {
				Console.WriteLine("cannot save state: " + e.Message);
			}
		}

		#region http

		class Reply
		{
			public int status = 200;
			public byte[] body = new byte[0];
			public string content_type = "text/plain; charset=utf-8";
			public string note = string.Empty;
			public bool changed;		// state changed: save it
			public bool quit;
		}

		/// <summary>A game call: the form, its user and session.</summary>
		class Call
		{
			public string name;
			public FormNode form;
			public HttpListenerRequest request;
			public Session session;
			public User user;
			public DateTime now;
			public string uid { get { return user == null ? null : user.uid; } }
		}

		void Handle(HttpListenerContext ctx)
		{
			var req = ctx.Request;
			var started = DateTime.UtcNow;
			request_count++;
			byte[] body;
			using(var ms = new MemoryStream()) {
				req.InputStream.CopyTo(ms);
				body = ms.ToArray();
			}
			var path = req.Url.AbsolutePath;
			Reply reply;
			string who = string.Empty;
			try {
				if(path.StartsWith(PREFIX, StringComparison.Ordinal)) {
					reply = GameCall(req, path.Substring(PREFIX.Length), body, started, out who);
				} else if(path == "/collect") {
					reply = Collect(req, body, started);
				} else if(path == "/_hits" && req.HttpMethod == "GET") {
					reply = JsonReply(HitsJson());
				} else if(path == "/_state" && req.HttpMethod == "GET") {
					reply = JsonReply(state.ToJson());
				} else if(path == "/_quit" && req.HttpMethod == "POST") {
					reply = TextReply(200, "bye\n");
					reply.quit = true;
				} else {
					reply = TextReply(404, "not found\n");
				}
			} catch(Exception e) {
				reply = TextReply(500, e.Message + "\n");
				reply.note = e.GetType().Name + ": " + e.Message;
				Console.WriteLine("error: " + e);
			}
			if(reply.changed) {
				SaveState();
			}
			var res = ctx.Response;
			try {
				res.StatusCode = reply.status;
				res.ContentType = reply.content_type;
				foreach(var h in reply_headers) {
					res.AddHeader(h.Key, h.Value);
				}
				res.ContentLength64 = reply.body.Length;
				res.OutputStream.Write(reply.body, 0, reply.body.Length);
				res.OutputStream.Close();
			} catch(Exception e) {
				reply.note += " (write failed: " + e.Message + ")";
			} finally {
				reply_headers.Clear();
			}
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss} {1} {2} {3}{4}{5} ({6} ms)",
				started.ToLocalTime(), req.HttpMethod, path, reply.status,
				string.IsNullOrEmpty(who) ? string.Empty : " uid=" + who,
				string.IsNullOrEmpty(reply.note) ? string.Empty : " " + reply.note,
				(int)(DateTime.UtcNow - started).TotalMilliseconds));
			if(reply.quit) {
				Stop();
			}
		}

		readonly List<KeyValuePair<string, string>> reply_headers = new List<KeyValuePair<string, string>>();

		static Reply TextReply(int status, string text)
		{
			return new Reply { status = status, body = UTF8.GetBytes(text) };
		}

		static Reply JsonReply(object obj)
		{
			return new Reply { body = UTF8.GetBytes(Json.Write(obj, true) + "\n"), content_type = "application/json; charset=utf-8" };
		}

		static byte[] Gzip(byte[] data)
		{
			using(var ms = new MemoryStream()) {
				using(var gz = new GZipStream(ms, CompressionMode.Compress, true)) {
					gz.Write(data, 0, data.Length);
				}
				return ms.ToArray();
			}
		}

		/// <summary>As GLog's Crypter: Rijndael 256-bit key and block, CBC, PKCS7, key/IV from Rfc2898 (1000 rounds).</summary>
		static byte[] Encrypt(byte[] data, string salt, string passwd)
		{
			using(var rijndael = new RijndaelManaged()) {
				rijndael.Padding = PaddingMode.PKCS7;
				rijndael.Mode = CipherMode.CBC;
				rijndael.KeySize = 256;
				rijndael.BlockSize = 256;
				var kd = new Rfc2898DeriveBytes(passwd, Encoding.UTF8.GetBytes(salt));
				kd.IterationCount = 1000;
				rijndael.Key = kd.GetBytes(rijndael.KeySize / 8);
				rijndael.IV = kd.GetBytes(rijndael.BlockSize / 8);
				using(var enc = rijndael.CreateEncryptor()) {
					return enc.TransformFinalBlock(data, 0, data.Length);
				}
			}
		}

		#endregion

		#region game calls

		delegate void Body(XmlWriter w, Call call, Reply reply);

		Reply GameCall(HttpListenerRequest req, string name, byte[] body, DateTime now, out string who)
		{
			who = string.Empty;
			Body handler;
			switch(name) {
			case "csrf.xml": handler = CsrfXml; break;
			case "user.xml": handler = UserXml; break;
			case "username.xml": handler = UserNameXml; break;
			case "term.xml": handler = TermXml; break;
			case "friend.xml": handler = FriendXml; break;
			case "friendorder.xml": handler = FriendOrderXml; break;
			case "putfriend.xml": handler = PutFriendXml; break;
			case "helper.xml": handler = HelperXml; break;
			case "rank.xml": handler = RankXml; break;
			case "file.xml": handler = FileXml; break;
			case "log.xml": handler = LogXml; break;
			default:
				return TextReply(404, "unknown call " + name + "\n");
			}
			if(req.HttpMethod != "POST") {
				return TextReply(405, "POST only\n");
			}
			var call = new Call {
				name = name,
				form = FormParser.ToTree(FormParser.Parse(body, req.ContentType)),
				request = req,
				now = now,
			};
			who = call.form.Str("uid") ?? string.Empty;

			var reply = new Reply();
			if(name != "csrf.xml") {
				string reason = CheckCsrf(call);
				if(reason != null) {
					var denied = XmlReply(w => {
						w.WriteStartElement("error");
						w.WriteAttributeString("status", "403");
						w.WriteAttributeString("reason", reason);
						w.WriteEndElement();
					});
					denied.status = 403;
					denied.note = "csrf: " + reason;
					denied.changed = reason == "expired";
					return denied;
				}
				reply.changed = true;	// session and last_seen moved
				TouchUser(call);
			}

			var xml = XmlBytes(w => handler(w, call, reply));
			if(call.user != null) who = call.user.uid;
			if(opt.encrypt) {
				// GLog decrypts with the csrf it holds while reading this answer: the one it sent.
				string csr_id = call.form.Str("csr_id") ?? string.Empty;
				string csr_key = req.Headers["csr_key"] ?? string.Empty;
				xml = Encrypt(xml, csr_id + "saltsalt", csr_key + "passwd");
				reply.content_type = "application/glog-encrypted";
			} else {
				reply.content_type = "text/xml; charset=utf-8";
			}
			var accept = req.Headers["Accept-Encoding"] ?? string.Empty;
			if(opt.gzip && accept.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0) {
				xml = Gzip(xml);
				reply_headers.Add(new KeyValuePair<string, string>("Content-Encoding", "gzip"));
			}
			reply.body = xml;
			return reply;
		}

		static byte[] XmlBytes(Action<XmlWriter> content)
		{
			var settings = new XmlWriterSettings {
				Encoding = UTF8,
				Indent = true,
				IndentChars = "\t",
				NewLineHandling = NewLineHandling.Entitize,
			};
			using(var ms = new MemoryStream()) {
				using(var w = XmlWriter.Create(ms, settings)) {
					w.WriteStartDocument();
					w.WriteStartElement("response");
					content(w);
					w.WriteEndElement();
					w.WriteEndDocument();
				}
				return ms.ToArray();
			}
		}

		static Reply XmlReply(Action<XmlWriter> content)
		{
			return new Reply { body = XmlBytes(content), content_type = "text/xml; charset=utf-8" };
		}

		/// <summary>null when the csr_id field and csr_key header name a live session of this user.</summary>
		string CheckCsrf(Call call)
		{
			var id = call.form.Str("csr_id");
			var key = call.request.Headers["csr_key"];
			if(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) {
				return "missing";
			}
			Session session;
			if(!state.sessions.TryGetValue(id, out session) || session.key != key) {
				return "unknown";
			}
			if(TimeSpan.FromSeconds(opt.csrf_ttl) < call.now - session.last) {
				state.sessions.Remove(id);
				return "expired";
			}
			var uid = call.form.Str("uid");
			if(!string.IsNullOrEmpty(uid)) {
				if(!string.IsNullOrEmpty(session.uid) && session.uid != uid) {
					return "other user";
				}
				session.uid = uid;
			}
			session.last = call.now;
			call.session = session;
			return null;
		}

		/// <summary>The calling user (taken over when the server does not know the uid), with its agent and version.</summary>
		void TouchUser(Call call)
		{
			var uid = call.form.Str("uid");
			if(string.IsNullOrEmpty(uid)) {
				return;
			}
			var user = state.Find(uid) ?? state.Adopt(uid, call.now);
			user.last_seen = call.now;
			var version = call.form.Str("version");
			if(version != null) {
				user.version = version;
			}
			var agent = call.form.Child("agent");
			if(agent != null && agent.HasChildren) {
				foreach(var kv in agent.Items()) {
					user.agent[kv.Key] = kv.Value.Value;
				}
			}
			call.user = user;
		}

		// csrf.xml: uid? -> <csrf csr_id csr_key/>
		void CsrfXml(XmlWriter w, Call call, Reply reply)
		{
			state.PruneSessions(call.now, TimeSpan.FromSeconds(opt.csrf_ttl));
			var session = new Session {
				id = State.RandomHex(8),
				key = State.RandomHex(16),
				uid = call.form.Str("uid") ?? string.Empty,
				created = call.now,
				last = call.now,
			};
			state.sessions[session.id] = session;
			TouchUser(call);
			reply.changed = true;
			w.WriteStartElement("csrf");
			w.WriteAttributeString("csr_id", session.id);
			w.WriteAttributeString("csr_key", session.key);
			w.WriteEndElement();
			reply.note = "csr_id=" + session.id;
		}

		// user.xml: usr_name?, invitation? -> <user uid usr_name invitation ukey/>
		void UserXml(XmlWriter w, Call call, Reply reply)
		{
			var user = state.NewUser((call.form.Str("usr_name") ?? string.Empty).Trim(), call.now);
			Invite(user, call.form.Str("invitation"));
			call.user = user;
			call.session.uid = user.uid;
			w.WriteStartElement("user");
			w.WriteAttributeString("uid", user.uid);
			w.WriteAttributeString("usr_name", user.name);
			w.WriteAttributeString("invitation", user.invitation);
			w.WriteAttributeString("ukey", user.ukey);
			w.WriteEndElement();
			reply.note = "registered " + user.uid + (user.name.Length > 0 ? " \"" + user.name + "\"" : string.Empty);
		}

		/// <summary>user gave an invitation code: its owner gets an invitation point (once per user).</summary>
		void Invite(User user, string code)
		{
			var inviter = state.FindByInvitation(code);
			if(inviter == null || inviter == user || user.invited_by != null) {
				return;
			}
			user.invited_by = inviter.uid;
			inviter.invitation_points++;
		}

		// username.xml: usr_name, ukey -> <username uid usr_name result="ok|ng"/>
		void UserNameXml(XmlWriter w, Call call, Reply reply)
		{
			var user = call.user;
			var name = (call.form.Str("usr_name") ?? string.Empty).Trim();
			var ukey = call.form.Str("ukey") ?? string.Empty;
			string result = "ok";
			if(user == null) {
				result = "ng";
			} else if(string.IsNullOrEmpty(user.ukey)) {
				// a user taken over: the first ukey it shows is its key
				user.ukey = ukey;
			} else if(user.ukey != ukey) {
				result = "ng";
			}
			if(result == "ok" && name.Length == 0) {
				result = "ng";
			}
			if(result == "ok") {
				user.name = name;
			}
			w.WriteStartElement("username");
			w.WriteAttributeString("uid", user == null ? string.Empty : user.uid);
			w.WriteAttributeString("usr_name", user == null ? string.Empty : user.name);
			w.WriteAttributeString("result", result);
			w.WriteEndElement();
			reply.note = "rename " + result + " \"" + name + "\"";
		}

		// term.xml: last_modified? -> <file src utc [type="base64"]>content</file>* (files changed after last_modified)
		void TermXml(XmlWriter w, Call call, Reply reply)
		{
			var raw = call.form.Str("last_modified");
			DateTime since;
			bool has_since = TryParseClientDate(raw, out since);
			int count = 0;
			if(Directory.Exists(opt.terms_dir)) {
				var root = Path.GetFullPath(opt.terms_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				foreach(var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
					var rel = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
					if(rel.Split('/').Any(seg => seg.StartsWith(".", StringComparison.Ordinal))) {
						continue;
					}
					var mtime = File.GetLastWriteTimeUtc(file);
					mtime = new DateTime(mtime.Ticks - mtime.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
					if(has_since && mtime <= since) {
						continue;
					}
					WriteFile(w, rel, File.ReadAllBytes(file), mtime);
					count++;
				}
			}
			reply.note = count + " file(s)" + (has_since ? " after " + State.FormatTime(since) : raw == null ? string.Empty : " (last_modified \"" + raw + "\" unreadable)");
		}

		static void WriteFile(XmlWriter w, string src, byte[] bytes, DateTime? utc)
		{
			w.WriteStartElement("file");
			w.WriteAttributeString("src", src);
			if(utc.HasValue) {
				w.WriteAttributeString("utc", State.FormatTime(utc.Value));
			}
			string text = null;
			if(TEXT_EXTS.Contains(Path.GetExtension(src).ToLowerInvariant())) {
				text = AsXmlText(bytes);
			}
			if(text == null) {
				w.WriteAttributeString("type", "base64");
				w.WriteString(Convert.ToBase64String(bytes));
			} else {
				w.WriteString(text);
			}
			w.WriteEndElement();
		}

		/// <summary>The bytes as text when they are UTF-8 that XML can carry, else null.</summary>
		static string AsXmlText(byte[] bytes)
		{
			try {
				var text = new UTF8Encoding(false, true).GetString(bytes);
				if(text.Length > 0 && text[0] == '\uFEFF') {
					text = text.Substring(1);
				}
				XmlConvert.VerifyXmlChars(text);
				return text;
			} catch(Exception) {
				return null;
			}
		}

		/// <summary>
		/// last_modified is the game's DateTime.ToString() of the newest utc it got, so in the player's
		/// culture: try the usual ones.
		/// </summary>
		static bool TryParseClientDate(string s, out DateTime dt)
		{
			dt = DateTime.MinValue;
			if(string.IsNullOrEmpty(s)) return false;
			if(State.TryParseTime(s, out dt)) return true;
			foreach(var name in new[] { "", "en-US", "ja-JP", "en-GB", "de-DE", "fr-FR" }) {
				CultureInfo ci;
				try {
					ci = CultureInfo.GetCultureInfo(name);
				} catch(Exception) {
					continue;
				}
				if(DateTime.TryParse(s, ci, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt)) return true;
			}
			return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt);
		}

		/// <summary>&lt;user uid name [ng="t"] datetime exp frd_state [rank val mytype]&gt;&lt;monster code no rnd exp sp_lv lv/&gt;*&lt;/user&gt;</summary>
		void WriteUser(XmlWriter w, User user, User viewer, DateTime? datetime = null, Action<XmlWriter> extra = null)
		{
			w.WriteStartElement("user");
			w.WriteAttributeString("uid", user.uid);
			w.WriteAttributeString("name", user.name ?? string.Empty);
			if(State.IsNgName(user.name)) {
				w.WriteAttributeString("ng", "t");
			}
			w.WriteAttributeString("datetime", State.FormatTime(datetime ?? user.last_seen));
			w.WriteAttributeString("exp", user.exp.ToString(CultureInfo.InvariantCulture));
			w.WriteAttributeString("frd_state", state.FriendState(viewer == null ? null : viewer.uid, user.uid).ToString(CultureInfo.InvariantCulture));
			if(extra != null) {
				extra(w);
			}
			foreach(var m in user.ShownMonsters(SHOWN_MONSTER_NUM)) {
				w.WriteStartElement("monster");
				w.WriteAttributeString("code", m.code.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("no", m.no.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("rnd", m.rnd.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("exp", m.exp.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("sp_lv", m.sp_lv.ToString(CultureInfo.InvariantCulture));
				w.WriteAttributeString("lv", m.lv.ToString(CultureInfo.InvariantCulture));
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}

		// friend.xml: uids[] -> <user ...>* for the known ones
		void FriendXml(XmlWriter w, Call call, Reply reply)
		{
			int count = 0;
			foreach(var uid in call.form.List("uids").Distinct()) {
				var user = state.Find(uid);
				if(user == null) {
					continue;
				}
				WriteUser(w, user, call.user);
				count++;
			}
			reply.note = count + " user(s)";
		}

		// friendorder.xml -> <user frd_state="1"> (asking me), <user frd_state="2"> (accepted my request),
		//                    <point friendtype queuetype count/> (helper and invitation points since last time)
		void FriendOrderXml(XmlWriter w, Call call, Reply reply)
		{
			var me = call.user;
			if(me == null) {
				return;
			}
			int orders = 0, accepted = 0;
			foreach(var r in state.relations.Where(r => r.state == 1 && r.to == me.uid && r.notify.Contains(me.uid)).ToList()) {
				var other = state.Find(r.from);
				if(other == null) continue;
				WriteUser(w, other, me);
				orders++;
				// a request is handed over once: the game keeps it until it is accepted or declined
				r.notify.Remove(me.uid);
				reply.changed = true;
			}
			foreach(var r in state.relations.Where(r => r.state == 2 && r.notify.Contains(me.uid)).ToList()) {
				var other = state.Find(r.from == me.uid ? r.to : r.from);
				if(other == null) continue;
				WriteUser(w, other, me);
				accepted++;
				if(other.HasMonsters) {
					// the game adds a friend only when it sees monsters; until then it is told again
					r.notify.Remove(me.uid);
				}
			}
			var points = new List<string>();
			foreach(var kv in me.friend_points.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key).ToList()) {
				WritePoint(w, kv.Key, 0, kv.Value);
				points.Add("friendtype" + kv.Key + "=" + kv.Value);
			}
			me.friend_points.Clear();
			if(me.invitation_points > 0) {
				WritePoint(w, 0, 1, me.invitation_points);
				points.Add("invitation=" + me.invitation_points);
				me.invitation_points = 0;
			}
			reply.note = orders + " order(s), " + accepted + " accepted" + (points.Count > 0 ? ", points " + string.Join(" ", points) : string.Empty);
		}

		static void WritePoint(XmlWriter w, int friendtype, int queuetype, int count)
		{
			w.WriteStartElement("point");
			w.WriteAttributeString("friendtype", friendtype.ToString(CultureInfo.InvariantCulture));
			w.WriteAttributeString("queuetype", queuetype.ToString(CultureInfo.InvariantCulture));
			w.WriteAttributeString("count", count.ToString(CultureInfo.InvariantCulture));
			w.WriteEndElement();
		}

		// putfriend.xml: uid_to, state (1 ask, 2 accept/friend, 0 remove), time -> <friend uid_to state/>
		void PutFriendXml(XmlWriter w, Call call, Reply reply)
		{
			var me = call.user;
			var to = state.Find(call.form.Str("uid_to"));
			int asked = call.form.Int("state", -1);
			int result = 0;
			if(me != null && to != null && to != me && asked >= 0) {
				DateTime time;
				if(!State.TryParseTime(call.form.Str("time"), out time)) {
					time = call.now;
				}
				result = state.PutFriend(me.uid, to.uid, asked, time);
			}
			w.WriteStartElement("friend");
			w.WriteAttributeString("uid_to", to == null ? string.Empty : to.uid);
			w.WriteAttributeString("state", result.ToString(CultureInfo.InvariantCulture));
			w.WriteEndElement();
			reply.note = "to " + (to == null ? "(unknown)" : to.uid) + " state " + asked + " -> " + result;
		}

		// helper.xml: exp, uids[] (friends and orders, left out) -> <user ...>* of others with monsters, nearest exp first
		void HelperXml(XmlWriter w, Call call, Reply reply)
		{
			var me = call.user;
			long exp = call.form.Long("exp");
			var except = new HashSet<string>(call.form.List("uids"));
			if(me != null) except.Add(me.uid);
			var helpers = state.users.Values
				.Where(u => !except.Contains(u.uid))
				.Where(u => u.retired_by == null)
				.Where(u => me == null || !state.AreFriends(me.uid, u.uid))
				.Where(u => u.HasMonsters)
				.OrderBy(u => Math.Abs(u.exp - exp))
				.ThenByDescending(u => u.last_seen)
				.ThenBy(u => u.uid, StringComparer.Ordinal)
				.Take(HELPER_NUM)
				.ToList();
			foreach(var u in helpers) {
				WriteUser(w, u, me);
			}
			reply.note = helpers.Count + " helper(s) near exp " + exp;
		}

		// rank.xml: agroup, acat, adv -> <rank rank val datetime agroup acat adv/>* (the player's ranks)
		//   and, for one adventure, <user ... rank val mytype datetime>* (mytype 0 top, 1 around the player)
		void RankXml(XmlWriter w, Call call, Reply reply)
		{
			var me = call.user;
			int g = call.form.Int("agroup"), c = call.form.Int("acat"), a = call.form.Int("adv");
			int own = 0;
			if(me != null) {
				foreach(var s in state.scores.Where(s => s.uid == me.uid).OrderBy(s => s.agroup).ThenBy(s => s.acat).ThenBy(s => s.adv).ToList()) {
					var list = state.Ranking(s.agroup, s.acat, s.adv);
					w.WriteStartElement("rank");
					w.WriteAttributeString("rank", (list.IndexOf(s) + 1).ToString(CultureInfo.InvariantCulture));
					w.WriteAttributeString("val", s.score.ToString(CultureInfo.InvariantCulture));
					w.WriteAttributeString("datetime", State.FormatTime(s.datetime));
					w.WriteAttributeString("agroup", s.agroup.ToString(CultureInfo.InvariantCulture));
					w.WriteAttributeString("acat", s.acat.ToString(CultureInfo.InvariantCulture));
					w.WriteAttributeString("adv", s.adv.ToString(CultureInfo.InvariantCulture));
					w.WriteEndElement();
					own++;
				}
			}
			reply.note = own + " own rank(s)";
			if(g == 0 && c == 0 && a == 0) {
				return;
			}
			var ranking = state.Ranking(g, c, a);
			int tops = Math.Min(RANK_TOP_NUM, ranking.Count);
			for(int ii = 0; ii < tops; ii++) {
				WriteRankUser(w, ranking, ii, 0, me);
			}
			int around = 0;
			if(me != null) {
				int mine = ranking.FindIndex(s => s.uid == me.uid);
				if(mine >= 0) {
					int from = Math.Max(0, mine - RANK_AROUND_NUM);
					int to = Math.Min(ranking.Count, mine + RANK_AROUND_NUM + 1);
					for(int ii = from; ii < to; ii++) {
						WriteRankUser(w, ranking, ii, 1, me);
						around++;
					}
				}
			}
			reply.note += ", " + g + "_" + c + "_" + a + ": " + tops + " top, " + around + " around";
		}

		void WriteRankUser(XmlWriter w, List<Score> ranking, int index, int mytype, User me)
		{
			var s = ranking[index];
			WriteUser(w, state.Find(s.uid), me, s.datetime, x => {
				x.WriteAttributeString("rank", (index + 1).ToString(CultureInfo.InvariantCulture));
				x.WriteAttributeString("val", s.score.ToString(CultureInfo.InvariantCulture));
				x.WriteAttributeString("mytype", mytype.ToString(CultureInfo.InvariantCulture));
			});
		}

		// file.xml: files[] (mis/N.png, mds/N.png, bks/N.png) -> <file src type="base64">...</file>* for the files it has
		void FileXml(XmlWriter w, Call call, Reply reply)
		{
			var asked = call.form.List("files").Distinct().ToList();
			int count = 0;
			var root = Path.GetFullPath(opt.files_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			foreach(var src in asked) {
				if(string.IsNullOrEmpty(src) || src.StartsWith("/") || src.Contains("\\") || src.Split('/').Any(seg => seg == ".." || seg == "." || seg == "")) {
					continue;
				}
				var full = Path.GetFullPath(Path.Combine(root, src.Replace('/', Path.DirectorySeparatorChar)));
				if(!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full)) {
					continue;
				}
				w.WriteStartElement("file");
				w.WriteAttributeString("src", src);
				w.WriteAttributeString("type", "base64");
				w.WriteString(Convert.ToBase64String(File.ReadAllBytes(full)));
				w.WriteEndElement();
				count++;
			}
			reply.note = count + " of " + asked.Count + " file(s)";
		}

		// log.xml: logs[i][type] (economy/character/action), logs[i][vec], logs[i][time], logs[i][vals][...] -> <log received/>
		void LogXml(XmlWriter w, Call call, Reply reply)
		{
			var me = call.user;
			int received = 0;
			var types = new List<string>();
			var node = call.form.Child("logs");
			if(node != null) {
				foreach(var kv in node.Items()) {
					var entry = kv.Value;
					var type = entry.Str("type") ?? string.Empty;
					var vals = entry.Child("vals") ?? new FormNode();
					DateTime time;
					if(!State.TryParseTime(entry.Str("time"), out time)) {
						time = call.now;
					}
					RecordLog(call, entry, type, vals);
					if(me != null) {
						switch(type) {
						case "character": CharacterLog(me, vals, entry.Str("vec"), time); break;
						case "action": ActionLog(me, vals, time); break;
						case "economy": EconomyLog(me, vals); break;
						}
					}
					types.Add(type);
					received++;
				}
			}
			w.WriteStartElement("log");
			w.WriteAttributeString("received", received.ToString(CultureInfo.InvariantCulture));
			w.WriteEndElement();
			reply.note = received + " log(s) " + string.Join(",", types.Distinct());
		}

		void RecordLog(Call call, FormNode entry, string type, FormNode vals)
		{
			var o = new JsonObject();
			o["received"] = State.FormatTime(call.now);
			o["uid"] = call.uid;
			o["type"] = type;
			o["vec"] = entry.Str("vec");
			o["time"] = entry.Str("time");
			o["vals"] = vals.HasChildren ? vals.ToJson() : new JsonObject();
			logs.Add(o);
			Append(logs_path, o);
		}

		static void Append(string path, JsonObject o)
		{
			try {
				File.AppendAllText(path, Json.Write(o) + "\n", UTF8);
			} catch(Exception e) {
				Console.WriteLine("cannot append to " + path + ": " + e.Message);
			}
		}

		/// <summary>
		/// character: vec 1 gained, 0 changed, -1 gone; code, no, exp, lv, sp_lv?, idx (party slot after an adventure).
		/// A log with `helper` is the helper's monster: it gives that user a friend point (friendtype 2 with friend=1, else 1).
		/// </summary>
		void CharacterLog(User me, FormNode vals, string vec, DateTime time)
		{
			var helper_uid = vals.Str("helper");
			if(!string.IsNullOrEmpty(helper_uid)) {
				var helper = state.Find(helper_uid);
				if(helper != null && helper != me) {
					int type = vals.Str("friend") == "1" ? 2 : 1;
					int count;
					helper.friend_points.TryGetValue(type, out count);
					helper.friend_points[type] = count + 1;
				}
				return;
			}
			long code = vals.Long("code");
			if(code == 0) {
				return;
			}
			if((vec ?? string.Empty).Trim() == "-1") {
				me.monsters.Remove(code);
				return;
			}
			Monster m;
			if(!me.monsters.TryGetValue(code, out m)) {
				m = new Monster { code = code, rnd = State.RandomInt(10000) };
				me.monsters[code] = m;
			}
			m.no = vals.Int("no", m.no);
			m.exp = vals.Long("exp", m.exp);
			m.lv = vals.Int("lv", m.lv);
			m.sp_lv = vals.Int("sp_lv", m.sp_lv);
			if(vals.Str("idx") != null) {
				m.party_idx = vals.Int("idx");
				m.party_time = time;
			}
			m.updated = time;
		}

		/// <summary>action: agroup, acat, adv, dgn, play, exp (the player's), score (best kept for rank.xml).</summary>
		void ActionLog(User me, FormNode vals, DateTime time)
		{
			if(vals.Str("exp") != null) {
				me.exp = vals.Long("exp", me.exp);
			}
			if(vals.Str("agroup") == null || vals.Str("acat") == null || vals.Str("adv") == null || vals.Str("score") == null) {
				return;
			}
			int g = vals.Int("agroup"), c = vals.Int("acat"), a = vals.Int("adv");
			long score = Math.Max(int.MinValue, Math.Min(int.MaxValue, vals.Long("score")));
			var s = state.FindScore(me.uid, g, c, a);
			if(s == null) {
				s = new Score { uid = me.uid, agroup = g, acat = c, adv = a, score = (int)score, datetime = time };
				state.scores.Add(s);
			} else if(s.score < score) {
				s.score = (int)score;
				s.datetime = time;
			}
			s.plays += Math.Max(1, vals.Int("play", 1));
		}

		/// <summary>economy: coin, crystal, friend, plus_*, reason; exp when given; old_uid (a reset: the old user retires); invitation (a code given).</summary>
		void EconomyLog(User me, FormNode vals)
		{
			if(vals.Str("exp") != null) {
				me.exp = vals.Long("exp", me.exp);
			}
			var old = state.Find(vals.Str("old_uid"));
			if(old != null && old != me && old.retired_by == null) {
				old.retired_by = me.uid;
			}
			if(vals.Str("invitation") != null) {
				Invite(me, vals.Str("invitation"));
			}
		}

		#endregion

		#region analytics and debug

		// POST /collect (Measurement Protocol form; GET with a query works too): recorded, 200.
		Reply Collect(HttpListenerRequest req, byte[] body, DateTime now)
		{
			var fields = new List<KeyValuePair<string, string>>();
			if(!string.IsNullOrEmpty(req.Url.Query)) {
				fields.AddRange(FormParser.ParseUrlEncoded(req.Url.Query.TrimStart('?')));
			}
			if(req.HttpMethod == "POST") {
				fields.AddRange(FormParser.Parse(body, req.ContentType));
			}
			var hit = new JsonObject();
			hit["received"] = State.FormatTime(now);
			var f = new JsonObject();
			foreach(var kv in fields) {
				f[kv.Key] = kv.Value;
			}
			hit["fields"] = f;
			hits.Add(hit);
			Append(hits_path, hit);
			// The real Measurement Protocol collect endpoint answers with a small transparent GIF
			// image; this stub answers 200 with an empty plain-text body.
			var reply = TextReply(200, string.Empty);
			reply.note = "hit t=" + (f.Str("t") ?? "?") + (f.Has("dp") ? " dp=" + f.Str("dp") : string.Empty) + (f.Has("ec") ? " ec=" + f.Str("ec") : string.Empty);
			return reply;
		}

		object HitsJson()
		{
			var o = new JsonObject();
			o["requests"] = (long)request_count;
			o["hits"] = hits.Cast<object>().ToList();
			o["logs"] = logs.Cast<object>().ToList();
			return o;
		}

		#endregion
	}
}
