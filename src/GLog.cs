/*
 * Sends log records to a game server over HTTP, storing them on disk first so that any not
 * delivered are tried again later. Values is an ordered key/value record; Send posts it at once
 * when it has a callback, or serializes it as a numbered file in the "glogs" folder. The single
 * GLog component on the main camera runs the saves coroutine, which every put_server_time seconds,
 * or after ForceSendLog, posts stored records oldest first and deletes each one sent. Before a
 * record is posted, put_values_and_init obtains a CSRF id and key and a user id when missing;
 * replies may be gzipped and encrypted and are parsed as XML. Disk work runs on RunThread workers
 * under the guard lock while coroutines poll each frame until the worker ends.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System;
using System.Linq;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;

/// <summary>
/// サーバー送信と、送信失敗時の保存と再送信
/// </summary>
public class GLog : MonoBehaviour
{
	/// <summary>
	/// The base address comes from the GAME_SERVER_URL environment variable, with a fixed fallback;
	/// each request appends the record's path, such as "log.xml".
	/// </summary>
	private static readonly string SERVER_URL	= Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? "https://log1.logserver.example/lineglog/";
	private const string PATH			= "glogs";
	public enum friend_state { Friend = 2 }

	[System.Serializable]
	public class Values : IEnumerable<KeyValuePair<object, object>>
	{
		public enum State
		{
			None,
			Sended,
			Loading,
			Loaded,
			Error,
			/// <summary>
			/// NoLoad is an alias of None, so the state saves sets after a clean pass compares
			/// equal to None.
			/// </summary>
			NoLoad = None,
		}
		public string					path;
		public Callback					onload;
		public State					state;
		/// <summary>
		/// keys and vals are parallel lists kept in step by Add and the indexer; lookup is a linear
		/// IndexOf, and enumeration follows insertion order.
		/// </summary>
		private List<object>			keys = new List<object>();
		private List<object>			vals = new List<object>();

		public Values()
		{
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public static string	utc {
			get {
				return DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
			}
		}
		public static DateTime	utc2local(string utc_str)
		{
			var	utc_date = DateTime.Parse(utc_str);
			// Shifts the parsed time by the current difference between local time and UTC.
			return utc_date + (DateTime.Now - DateTime.UtcNow);
		}
		public object	this[object key] {
			get {
				int	ii = keys.IndexOf(key);
				if(0 <= ii) {
					return vals[ii];
				}
				// A missing key and a stored null both read as null.
				return null;
			}
			set {
				int	ii = keys.IndexOf(key);
				if(0 <= ii) {
					vals[ii] = value;
				} else {
					Add(key, value);
				}
			}
		}

		public delegate void	Callback(XmlDocument res);

		public IEnumerator<KeyValuePair<object, object>>	GetEnumerator()
		{
			int ii = 0;
			while(ii < keys.Count) {
				yield return new KeyValuePair<object,object>(keys[ii], vals[ii]);
				ii++;
			}
		}

		public void	Add(object key, object val)
		{
			int	ii = keys.IndexOf(key);
			if(0 <= ii) {
				vals[ii] = val;
			} else {
				keys.Add(key);
				vals.Add(val);
			}
		}
		public static Values	Hash(params object[] objects)
		{
			Values	rv = new Values();
			int	len = objects.Length;
			// An odd count drops the last item: 5 objects give len 4, so two pairs are added.
			len = len - (len % 2);
			for(int ii = 0; ii < len; ii += 2) {
				rv.Add(objects[ii].ToString(), objects[ii + 1]);
			}
			return rv;
		}
		public WWWForm	form {
			get {
				WWWForm	rt = new WWWForm();
				ChangeKeys(this, rt, null);
				return rt;
			}
		}
		/// <summary>
		/// Flattens nested records and lists into bracketed form field names: a record {logs:
		/// [{type: "economy"}]} becomes the field "logs[0][type]" = "economy". Values and
		/// List&lt;Values&gt; both match the checks below, so nesting recurses to any depth and
		/// leaves are sent as ToString.
		/// </summary>
		public static void	ChangeKeys(object values, WWWForm form, string head)
		{

			if(values is IEnumerable<KeyValuePair<object, object>>) {
				foreach(var kvp in ((IEnumerable<KeyValuePair<object, object>>)values)) {
					string	ss = null;
					if(head == null) {
						ss = kvp.Key.ToString();
					} else {
						ss = head + "[" + kvp.Key.ToString() + "]";
					}

					if(kvp.Value is IEnumerable<KeyValuePair<object, object>>
						|| kvp.Value is IList) {
						ChangeKeys(kvp.Value, form, ss);
					} else {
						form.AddField(ss, kvp.Value.ToString());
					}
				}
			} else if(values is IList) {
				int	ii = 0;
				foreach(var value in (IList)values) {
					string	ss = null;
					if(head == null) {
						ss = ii.ToString();
					} else {
						ss = head + "[" + ii.ToString() + "]";
					}
					if(value is IEnumerable<KeyValuePair<object, object>>
						|| value is IList) {
						ChangeKeys(value, form, ss);
					} else {
						form.AddField(ss, value.ToString());
					}
					ii++;
				}
			}
		}

		public void	Send()
		{
			// Without a callback the record goes to disk through add_save and is posted later by
			// saves.
			this.state = State.Sended;
			GLog.Instance.AddLog(this);
		}
		public void	Send(Callback onload)
		{
			this.state = State.Sended;
			this.onload = onload;
			GLog.Instance.AddLog(this);
		}
	}
	/// <summary>
	/// Highest log file number seen or written; shared by all workers and changed only inside the
	/// guard lock.
	/// </summary>
	private static int		log_no = 0;
	private bool	force_send_log = false;

	private object	guard = new object();

	public float					put_server_time = 60;
	private List<Values>	putting_values = new List<Values>();
	/// <summary>
	/// Caches the persisted "changeduname" flag; null means it has not been read from disk yet.
	/// </summary>
	private static object	_uname_changed = null;
	public static string	uid {
		get {
			return Data.uid;
		}
	}
	public static bool	uname_changed {
		get {
			if(_uname_changed != null) {
				return (bool)_uname_changed;
			} else {
				var	data = SavePath.DeSerialize("changeduname");
				if(data != null) {
					_uname_changed = data;
					return (bool)_uname_changed;
				}
			}
			return false;
		}
		set {
			_uname_changed = value;
			SavePath.Serialize("changeduname", value);
		}
	}
	public static string uname {
		get {
			return Data.uname;
		}
	}

	/// <summary>
	/// Empty or null means no session; put_values_and_init fetches new ones, and a 403 reply clears
	/// them.
	/// </summary>
	private static string	csrf_id = string.Empty;
	private static string	csrf_key = string.Empty;

	/// <summary>
	/// Seconds with no change in upload or download progress before a request is given up.
	/// </summary>
	private static float	timeout = 10;

	/// <summary>
	/// Clears the CSRF session and deletes every stored log not yet sent.
	/// </summary>
	public void	Reset()
	{
		csrf_id = string.Empty;
		csrf_key = string.Empty;
		lock(guard) {
			var	logpaths = SavePath.List(PATH);
			foreach(var logpath in logpaths) {
				SavePath.Delete(logpath, PATH);
			}
		}
	}

	/// <summary>
	/// Instance.
	/// </summary>
	public static GLog	Instance {
		get {
			// Finds or adds the component on the main camera, so a main camera must exist on first
			// use.
			if(me == null) {
				me = Camera.main.gameObject.GetComponent<GLog>();
				if(!me) {
					me = Camera.main.gameObject.AddComponent<GLog>();
				}
			}
			return me;
		}
	}
	private static GLog		me;
	/// <summary>
	/// Awake this instance.
	/// </summary>
	void Awake()
	{
		var datapath = SavePath.dataPath;

		// A second component destroys itself so only one saves loop runs.
		if(me && me != this) {
			Destroy(this);
		} else {
			me = this;
			this.StartCoroutine("saves");
		}
	}
	// Use this for initialization
	void Start ()
	{
	}

	IEnumerator	list_logs(SortedDictionary<int, string> nos)
	{
		// Fills nos sorted by number so callers walk oldest first; file names that are not
		// integers fail int.Parse and are skipped.
		RunThread	rt = new RunThread(()=>{
			lock(guard)	{
				var	logpaths = SavePath.List(PATH);
				foreach(var logpath in logpaths) {
					try {
						int	lno = int.Parse(logpath);
						nos[lno] = logpath;
						if(log_no < lno) {
							log_no = lno;
						}
					} catch(Exception eee) {
					}
				}
			}
		});
		while(rt.alive) {
			yield return 0;
		}
	}

	private Values.State	_log_state = Values.State.None;
	public Values.State	log_state {
		get {
			return _log_state;
		}
		protected set {
			_log_state = value;
		}
	}

	/// <summary>
	/// 送信されていないログを強制送信するよう設定
	/// </summary>
	public void	ForceSendLog()
	{
		force_send_log = true;
		// Shows Sended until saves picks the request up on its next frame.
		if(log_state == Values.State.None) {
			log_state = Values.State.Sended;
		}
	}

	public void	AddLog(Values values)
	{
		if(values.onload != null) {
			PutServer(values);
		} else {
			this.StartCoroutine("add_save", values);
		}
	}
	IEnumerator	add_save(Values values)
	{
		RunThread	rt = new RunThread(()=>{
			lock(guard) {
				// Incremented before writing, so with files 3 and 7 stored the new record becomes
				// file 8.
				log_no++;
				SavePath.Serialize(log_no.ToString(), values, PATH);
			}
		});
		while(rt.alive) {
			yield return 0;
		}
	}
	/// <summary>
	/// 保存されたログの送信
	/// put_server_time秒ごと、またはForceSendLogで、溜まったログを古い順に送信し、送信できたものは消去する
	/// </summary>
	IEnumerator	saves()
	{
		//	ログ番号を復元して、未送信のログを上書きしないようにする
		yield return StartCoroutine("list_logs", new SortedDictionary<int, string>());
		float	last_time = Time.realtimeSinceStartup;
		while(true) {
			if(force_send_log
			   || put_server_time <= Time.realtimeSinceStartup - last_time) {
				bool	error = false;
				int		sent_no = 0;
				//	送信中に追加されたログも送るため、送るものがなくなるまで繰り返す
				while(!error) {
					var	nos = new SortedDictionary<int, string>();
					yield return StartCoroutine("list_logs", nos);
					bool	sent = false;
					foreach(var kvp in nos) {
						// The folder is listed again after each pass to catch logs added
						// meanwhile; sent_no skips numbers already handled in this call.
						if(kvp.Key <= sent_no) {
							continue;
						}
						log_state = Values.State.Loading;
						Values	values = null;
						RunThread	rt = new RunThread(()=>{
							lock(guard) {
								values = SavePath.DeSerialize(kvp.Value, PATH) as Values;
							}
						});
						while(rt.alive) {
							yield return 0;
						}
						if(values != null) {
							//	コールバックはないのでonloadはnullのまま
							int	tries = 0;
							// A record is tried at most twice, and the second try happens only
							// when the first failed and left csrf_id empty, as a 403 does.
							do {
								yield return StartCoroutine("put_values_and_init", values);
								tries++;
								//	CSRFが無効になった(403)ときは取り直してもう一度だけ送る
							} while(values.state != Values.State.Loaded
									&& string.IsNullOrEmpty(csrf_id) && tries < 2);
							// On failure the pass stops, leaving this file and all later ones on
							// disk for the next interval.
							if(values.state != Values.State.Loaded) {
								error = true;
								break;
							}
						}
						//	送信済み(読めないものも)消去
						rt = new RunThread(()=>{
							lock(guard) {
								SavePath.Delete(kvp.Value, PATH);
							}
						});
						while(rt.alive) {
							yield return 0;
						}
						sent_no = kvp.Key;
						sent = true;
					}
					if(!sent) {
						break;
					}
				}
				log_state = error ? Values.State.Error : Values.State.NoLoad;
				force_send_log = false;
				last_time = Time.realtimeSinceStartup;
			}
			yield return 0;
		}
	}

	public Coroutine	PutServer(Values values)
	{
		return StartCoroutine("put_values_and_init", values);
	}
	IEnumerator	put_values_and_init(Values values)
	{
		bool	get_userid = false;
		// Repeats when user.xml returned a new user, because that clears CSRF and a new token must
		// be fetched for that user.
		do {
			get_userid = false;
			if(string.IsNullOrEmpty(csrf_id)
			   || string.IsNullOrEmpty(csrf_key)) {
				Values csrf_values = new Values();
				csrf_values.path = "csrf.xml";
				if(!string.IsNullOrEmpty(GLog.uid)) {
					csrf_values.Add("uid", GLog.uid);
				}
				yield return StartCoroutine("put_values", csrf_values);
				if(string.IsNullOrEmpty(csrf_id)
				   || string.IsNullOrEmpty(csrf_key)) {
					// Without a token the record is marked Error and its callback gets null.
					values.state = Values.State.Error;
					if(values.onload != null) {
						values.onload(null);
					}
					yield break;
				}
			}
			if(string.IsNullOrEmpty(GLog.uid)) {
				Values user_values = new Values();
				user_values.path = "user.xml";
				if(!string.IsNullOrEmpty(uname)) {
					user_values.Add("usr_name", uname);
				}
				user_values.onload = (doc)=>{
					if(doc == null) {
						return;
					}
					var users = doc.GetElementsByTagName("user");
					if(users.Count == 1) {
						var	user = (XmlElement) users[0];
						Data.uid = user.GetAttribute("uid");
						Data.uname = user.GetAttribute("usr_name");
						Data.invitation_id = user.GetAttribute("invitation");
						Data.ukey = user.GetAttribute("ukey");
						Data.Save();
						//	ユーザーが変更された場合はCSRFを無効にしてもう一度接続させる
						csrf_id = string.Empty;
						csrf_key = string.Empty;
						get_userid = true;
					}
				};
				yield return StartCoroutine("put_values", user_values);
			}
		} while(get_userid);
		//	ユーザー名の変更を送信
		if(uname_changed && !string.IsNullOrEmpty(uname)) {
			Values user_values = new Values();
			user_values.path = "username.xml";
			user_values.Add("usr_name", uname);
			user_values.Add("ukey", Data.ukey);
			user_values.onload = (doc)=>{
				if(doc == null) {
					return;
				}
				uname_changed = false;
			};
			yield return StartCoroutine("put_values", user_values);
		}
		//	ログの送信
		yield return StartCoroutine("put_values", values);
	}

	IEnumerator	put_values(Values values)
	{
		XmlDocument	doc = null;
		WWW	www = null;
		// While this list is not empty, OnGUI shows a communicating label.
		putting_values.Add(values);
		lock(guard) {
			values.state = Values.State.Loading;
			if(!string.IsNullOrEmpty(GLog.uid)) {
				// These fields are added to the record itself, and Add replaces an existing key,
				// so a retried record carries each only once.
				values.Add("uid", GLog.uid);
			}
			if(!string.IsNullOrEmpty(csrf_id)) {
				values.Add("csr_id", csrf_id);
			}
			values.Add("agent", Values.Hash(
				"lang", Application.systemLanguage.ToString(),
				"platform", Application.platform.ToString(),
				"screen", Screen.width + "x" + Screen.height
				));

			var	form = values.form;
			//	バージョン番号を送る
			string	bundle_version = MobileBundleVersion.GetAppVersion();
			if(bundle_version != null) {
				// Added after flattening, as a plain top-level field.
				form.AddField("version", bundle_version);
			}
			Dictionary<string, string>	headers = new Dictionary<string, string>();
			if(!string.IsNullOrEmpty(csrf_key)) {
				headers["csr_key"] = csrf_key;
			}
			headers["Accept-Encoding"] = "gzip";
			www = new WWW(SERVER_URL + values.path, form.data, headers);
		}
		//	通信を待つ間はロックしない(ログを保存するスレッドを止めないように)
		{
			//	通信ができたら通信中のデータを消去する
			bool	timeout_flag = false;
			float	start_time = Time.realtimeSinceStartup;
			float	old_progress = 0;
			// The timeout counts from the last progress change, not from the start: a slow
			// transfer keeps going as long as progress moves within each 10 seconds.
			while(!www.isDone && www.error == null) {
				if(old_progress != www.uploadProgress + www.progress) {
					start_time = Time.realtimeSinceStartup;
					old_progress = www.uploadProgress + www.progress;
				}
				if(timeout < Time.realtimeSinceStartup - start_time) {
					Debug.Log("PutServer TimeOut");
					values.state = Values.State.Error;
					timeout_flag = true;
					break;
				}
				yield return 0;
			}
			int	put_server_statuscode = 0;
			if(!timeout_flag) {
				if(www.isDone) {
					//	ステータスだけヘッダが異なるので抽出しなくてはならない
					foreach(var kvp in www.responseHeaders) {
						string	rstatus = kvp.Value;
						System.Text.RegularExpressions.Regex	reg = new System.Text.RegularExpressions.Regex(@"^HTTP/[\d\.]+ ([\d]+)");
						var	m = reg.Match(rstatus);
						if(m.Success) {
							put_server_statuscode = int.Parse(m.Groups[1].Value);
							break;
						}
					}
					if(put_server_statuscode == 0) {
						//	ステータスがヘッダでなくエラーから取れる、というヘンテコ仕様
						if(!string.IsNullOrEmpty(www.error)) {
							var	m = System.Text.RegularExpressions.Regex.Match(www.error, @"^[\d]{3}");
							if(m.Success) {
								put_server_statuscode = int.Parse(m.Value);
							}
						} else {
							//	エラーがなければ、たまにステータスを取れないのでハードコーディングで200扱い
							put_server_statuscode = 200;
						}
					}
				}
				// Only 100 and 200 count as success.
				if(put_server_statuscode == 200
				   || put_server_statuscode == 100
				) {
					bool	encrypt = false;
					string	compress = null;
					foreach(var kvp in www.responseHeaders) {
						if(string.IsNullOrEmpty(kvp.Key)) {
						} else {
							string	rstatus = kvp.Key.ToLower();
							if(rstatus == "content-encoding"
							   && kvp.Value.ToLower() == "gzip") {
								compress = "gzip";
							} else if(rstatus == "content-type"
									  && kvp.Value.ToLower() == "application/glog-encrypted") {
								encrypt = true;
							}
						}
					}
					string	response = null;
					// Decompresses, and decrypts when the content type says so, on a worker; any
					// exception leaves response null so the branch below tries again without gzip.
					if(compress == "gzip") {
						byte[]	wbuf = www.bytes;
						RunThread	grt = new RunThread(()=>{
							try {
								GZipInputStream	ss = new GZipInputStream(new MemoryStream(wbuf));
								if(encrypt) {
									Crypter	enc = new Crypter(csrf_id + "saltsalt", csrf_key + "passwd");
									using(var ds = enc.WrapDecrypt(ss, true)) {
										StreamReader	ssn = new StreamReader(ds);
										response = ssn.ReadToEnd();
									}
								} else {
									StreamReader	ssn = new StreamReader(ss);
									response = ssn.ReadToEnd();
								}
								ss.Close();
							} catch {
							}
						});
						while(grt.alive) {
							yield return 0;
						}
					}
					if(response == null) {
						if(encrypt) {
							byte[]	wbuf = www.bytes;
							RunThread	grt = new RunThread(()=>{
								Crypter	enc = new Crypter(csrf_id + "saltsalt", csrf_key + "passwd");
								using(var ds = enc.WrapDecrypt(new MemoryStream(wbuf), true)) {
									StreamReader	ssn = new StreamReader(ds);
									response = ssn.ReadToEnd();
								}
							});
							while(grt.alive) {
								yield return 0;
							}

						} else {
							response = www.text;
						}
					}
					// Parses on a worker and copies each non-empty csrf attribute into the shared
					// fields, so any successful reply can renew the session.
					RunThread	rt = new RunThread(()=>{
						doc = new XmlDocument();
						doc.LoadXml(response);
						var	cits = doc.GetElementsByTagName("csrf");
						foreach(XmlElement csrf in cits)
						{
							string	ent = csrf.GetAttribute("csr_id");
							if(!string.IsNullOrEmpty(ent)) {
								csrf_id = ent;
							}
							ent = csrf.GetAttribute("csr_key");
							if(!string.IsNullOrEmpty(ent)) {
								csrf_key = ent;
							}
						}
					});
					while(rt.alive) {
						yield return 0;
					}
					values.state = Values.State.Loaded;
				} else {
					values.state = Values.State.Error;
					Debug.Log("PutServer Error:" + www.error + ", " + put_server_statuscode);
					try {
						foreach(var kvp in www.responseHeaders) {
							Debug.Log("ResponseHeader:" + kvp.Key + ":" + kvp.Value);
						}
					} catch {
					}
				}
				// Clearing the token makes the next attempt fetch a new one, which the retry loop
				// in saves relies on.
				if(put_server_statuscode == 403) {
					csrf_id = null;
					csrf_key = null;
				}
			}
		}
		// Runs on success, error and timeout alike; doc stays null unless the reply was parsed.
		if(values.onload != null) {
			values.onload(doc);
		}
		putting_values.Remove(values);
	}
	void	OnGUI()
	{
		if(0 < putting_values.Count) {
			var	pa = Camera.main.GetComponentInChildren<PanelAssistant>();
			if(pa) {
				Rect	sr = pa.ScreenSize();
				int		font = 16;
				sr.y = sr.height - font;
				GUI.Label(sr, "サーバーと通信中です");
			}
		}
	}
}
