/*
 * Queues analytics hits on disk and posts them to a collect endpoint. Add marks the first hit of a
 * session, saves the hit under the "ga" folder with a name taken from its creation ticks, and asks
 * for a send. The sends coroutine, started in Start, lists the saved hits again and again, oldest
 * first. It posts the ones that are due and deletes a file only after its post returns no error,
 * so a failed hit waits for the next pass. One lock keeps saving, listing and deleting from
 * overlapping.
 */
using UnityEngine;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;

public class GoogleAnalytics : MonoBehaviour
{
	[System.Serializable]
	public class GAScreen
	{
		protected bool session_start = false;
		public string title;
		public string path;
		/// <summary>
		/// Set when the hit is created and saved with it, so tick_century and the file name stay
		/// the same after the hit is loaded again.
		/// </summary>
		protected DateTime time = DateTime.UtcNow;
		
		protected virtual string hit_type{ get { return "screenview"; } }
		
		public long tick_century
		{
			get {
				return (time - new DateTime(2000, 1, 1)).Ticks;
			}
		}
		
		public string filename
		{
			get {
				return tick_century.ToString();
			}
		}
		
		public virtual WWWForm querys
		{
			get {
				string sr = Screen.width + "x" + Screen.height;
				// qt is the number of milliseconds between creating the hit and building the form,
				// so a hit sent late reports how long it was queued.
				string qt = ((int)((DateTime.UtcNow - time).TotalMilliseconds)).ToString();
				string uid = GLog.uid;
				string sc = session_start ? "start" : string.Empty;
				
				WWWForm query = new WWWForm();
				if(Instance == null || Instance.traking_id == null) {
					return query;
				}
				
				query.AddField("v", 1);
				query.AddField("tid", Instance.traking_id);
				query.AddField("qt", qt);
				query.AddField("cid", GoogleAnalytics.cid);
				if(string.IsNullOrEmpty(uid) == false) query.AddField("uid", uid);
				if(string.IsNullOrEmpty(sc) == false) query.AddField("sc", sc);
				query.AddField("t", hit_type);
				query.AddField("sr", sr);
				query.AddField("ul", Application.systemLanguage.ToString());
				if(string.IsNullOrEmpty(path) == false) query.AddField("dp", path);
				if(string.IsNullOrEmpty(title) == false) query.AddField("cd", title);
				if(string.IsNullOrEmpty(Instance.bundle_id) == false) query.AddField("aid", Instance.bundle_id);
				query.AddField("an", Instance.app_name);
				string version = MobileBundleVersion.GetAppVersion();
				if(version != null) query.AddField("av", version);
				return query;
			}
		}
		
		public void SetSessionStart()
		{
			session_start = true;
		}
		
		public WWW Send()
		{
			// When the GA_COLLECT_URL environment variable is set, its value replaces the default
			// endpoint.
			string url = Environment.GetEnvironmentVariable("GA_COLLECT_URL") ?? "http://www.google-analytics.com/collect";
			return new WWW(url, querys);
		}
	}
	[System.Serializable]
	public class GAEvent : GAScreen
	{
		public string category;
		public string label;
		public string action;
		public string value;

		protected override string hit_type{ get { return "event"; } }
		
		public override WWWForm querys
		{
			get {
				WWWForm query = base.querys;
				if(string.IsNullOrEmpty(category) == false) query.AddField("ec", category);
				if(string.IsNullOrEmpty(label) == false) query.AddField("el", label);
				if(string.IsNullOrEmpty(action) == false) query.AddField("ea", action);
				if(string.IsNullOrEmpty(value) == false) query.AddField("ev", value);
				return query;
			}
		}
	}
	[System.Serializable]
	public class GAEItem : GAScreen
	{
		public string transaction_id;
		public string item_name;
		public string item_code;
		public string item_price;
		public int item_quantity;
		public string currency_code;
		protected override string hit_type{ get { return "item"; } }
		public override WWWForm querys
		{
			get {
				WWWForm query = base.querys;
				if(transaction_id == null) return query;
				// An id longer than 100 characters becomes cid, a dash and the 128 hex digits of
				// its SHA-512 hash. An id of exactly 100 characters is sent as it is.
				if(100 < transaction_id.Length) {
					// ハッシュ化する場合はトランザクションIDの一意性を確保する為にcidを付加して一意化する（解析にはcidの物が必要）
					SHA512Managed sha512 = new SHA512Managed();
					byte[] hash = sha512.ComputeHash(Encoding.UTF8.GetBytes(transaction_id));
					StringBuilder result = new StringBuilder();
					result.Append(GoogleAnalytics.cid + "-");
					foreach (byte b in hash)
					    result.Append(string.Format("{0:x2}", b));
					query.AddField("ti", result.ToString());
				} else {
					query.AddField("ti", transaction_id);
				}
				if(string.IsNullOrEmpty(item_name) == false) query.AddField("in", item_name);
				if(string.IsNullOrEmpty(item_code) == false) query.AddField("ic", item_code);
				if(string.IsNullOrEmpty(item_price) == false) query.AddField("ip", item_price);
				// A quantity of 0 is left out of the form instead of being sent.
				if(item_quantity != 0) query.AddField("iq", item_quantity.ToString());
				if(string.IsNullOrEmpty(currency_code) == false) query.AddField("cu", currency_code);
				return query;
			}
		}
	}
	
	
	const string PATH = "ga";
	
	public string traking_id;
	public string app_name;
	public string bundle_id;
	public int put_server_time = 30;
	
	static GoogleAnalytics me = null;
	bool session_start = true;
	bool force_send_log;
	/// <summary>
	/// Gets the instance.
	/// </summary>
	/// <value>
	/// The instance.
	/// </value>
	public static GoogleAnalytics Instance
	{
	    // When no instance exists, the getter makes a new GameObject and adds the component, so
	    // callers get an instance even when none was placed in the scene.
	    get {
	        if(me == null) {
				GameObject go = new GameObject();
				go.name = "GoogleAnalytics";
				me = go.AddComponent<GoogleAnalytics>();
			}
	        return me;
	    }
	}
	
	public static string cid
	{
		get {
			// The client id is made once as a GUID and kept in PlayerPrefs, so it stays the same
			// across runs; it is written back on every read.
			string cid = PlayerPrefs.GetString("ga_cid", string.Empty);
			if(string.IsNullOrEmpty(cid)) {
				cid = Guid.NewGuid().ToString();
			}
			PlayerPrefs.SetString("ga_cid", cid);
			return cid;
		}
	}

	void Awake()
	{
		// A newer instance replaces the older one by destroying the older one's whole GameObject,
		// and it survives scene loads.
		if(me && me != this) {
            DestroyImmediate(me.gameObject);
		}
        DontDestroyOnLoad(gameObject);
        me = this;
	}
	
    void Start()
    {
        StartCoroutine("sends");
    }
	
    /// <summary>
    /// Add the specified values.
    /// </summary>
    /// <param name='values'>
    /// Values.
    /// </param>
    public void Add(GAScreen values)
	{
		// session_start begins true for each component, so only the first hit added after the
		// component is created carries the session start flag.
		if(session_start) {
			session_start = false;
			values.SetSessionStart();
		}
		StartCoroutine("add_save", values);
		ForceSendLog();
	}
	object guard = new object();
	IEnumerator add_save(GAScreen values)
	{
		// The save runs through a RunThread, and the coroutine checks its alive flag once per
		// frame until the work finishes.
		RunThread rt = new RunThread(() => {
			lock(guard) {
				SavePath.Serialize(values.filename, values, PATH);
			}
		});
		while(rt.alive) yield return 0;
	}
		
	public void ForceSendLog()
	{
		force_send_log = true;
	}
	IEnumerator list_logs(List<GAScreen> list)
	{
		RunThread rt = new RunThread(() => {
			lock(guard) {
				var saves = SavePath.List(PATH);
				foreach(var save in saves) {
					object obj = SavePath.DeSerialize(save, PATH);
					if(obj == null) {
						// ファイルのデシリアライズ失敗なので削除。
						SavePath.Delete(save, PATH);
						continue;
					}
					list.Add((GoogleAnalytics.GAScreen)obj);
				}
			}
			// Sorting by creation ticks puts the oldest hits first.
			list.Sort((s1, s2) => {
                return s1.tick_century.CompareTo(s2.tick_century);
            });
		});
		while(rt.alive) yield return 0;
	}
	
	IEnumerator sends()
	{
		while(true) {
			// Each pass takes the send request and clears it. A new request that arrives during
			// the pass breaks the loop, so the next pass lists the files again.
			bool send = force_send_log == true;
			force_send_log = false;
			
			List<GAScreen> logs = new List<GAScreen>();
			yield return StartCoroutine("list_logs", logs);
			
			foreach(var log in logs) {
				if(enabled == false) break;
				if(force_send_log) break;
				if(log == null) continue;
				// A hit older than put_server_time seconds turns sending on. Because hits are
				// sorted oldest first, every later hit in the same pass is sent as well.
				if(log.tick_century + TimeSpan.FromSeconds(put_server_time).Ticks < (DateTime.UtcNow - new DateTime(2000, 1, 1)).Ticks) {
					send = true;
				}
				if(send) {
					Debug.Log("GA:" + SavePath.FileName(log.filename, PATH));
					WWW radio = log.Send();

					yield return radio;
					// Only a post with no error deletes the file; a failed hit stays on disk and
					// is tried again on a later pass.
					if(string.IsNullOrEmpty(radio.error)) {
						// is sent
						RunThread rt = new RunThread(() => {
							lock(guard) {
								SavePath.Delete(log.filename, PATH);
							}
						});
						while(rt.alive) yield return 0;
					}
				}
			}
			yield return 0;
		}
	}
}
