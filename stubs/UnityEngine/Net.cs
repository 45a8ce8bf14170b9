// Part of the stand-in for the Unity engine: WWW (real HTTP on a background thread) and WWWForm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// Unity's WWW can be disposed to abort a download; this stub has no Dispose, so its background
	/// thread always runs until the request finishes or fails.
	/// </summary>
	public sealed class WWW
	{
		internal static int s_InFlight;
		readonly string m_Url;
		volatile bool m_Done;
		volatile float m_Progress, m_UploadProgress;
		string m_Error;
		byte[] m_Bytes = new byte[0];
		Dictionary<string, string> m_Headers = new Dictionary<string, string>();
		string m_Text;
		Texture2D m_Texture;
		AudioClip m_Clip;

		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			m_Url = url;
			var hdrs = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
			Interlocked.Increment(ref s_InFlight);
			var th = new Thread(() => Run(postData, hdrs)) { IsBackground = true, Name = "WWW " + url };
			th.Start();
		}

		void Run(byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				var uri = new Uri(m_Url);
				if (uri.IsFile)
				{
					if (File.Exists(uri.LocalPath)) m_Bytes = File.ReadAllBytes(uri.LocalPath);
					else m_Error = "Couldn't open file " + uri.LocalPath;
					return;
				}
				var req = (HttpWebRequest)WebRequest.Create(uri);
				req.KeepAlive = false;	// a connection per request, as a phone's player would after a restart of the server
				req.AutomaticDecompression = DecompressionMethods.None;
				req.ServicePoint.Expect100Continue = false;
				if (uri.IsLoopback) req.Proxy = null;
				req.Method = postData != null ? "POST" : "GET";
				foreach (var kv in headers) SetHeader(req, kv.Key, kv.Value);
				if (postData != null)
				{
					if (req.ContentType == null) req.ContentType = "application/x-www-form-urlencoded";
					req.ContentLength = postData.Length;
					using (var s = req.GetRequestStream()) s.Write(postData, 0, postData.Length);
				}
				m_UploadProgress = 1f;
				HttpWebResponse resp;
				try { resp = (HttpWebResponse)req.GetResponse(); }
				catch (WebException we)
				{
					resp = we.Response as HttpWebResponse;
					if (resp == null) throw;
				}
				using (resp)
				{
					var h = new Dictionary<string, string>();
					foreach (string key in resp.Headers.AllKeys) h[key.ToUpperInvariant()] = resp.Headers[key];
					h["STATUS"] = "HTTP/" + resp.ProtocolVersion + " " + (int)resp.StatusCode + " " + resp.StatusDescription;
					var ms = new MemoryStream();
					long total = resp.ContentLength;
					using (var s = resp.GetResponseStream())
					{
						var buf = new byte[16384]; int n;
						while ((n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (total > 0) m_Progress = Math.Min(0.99f, ms.Length / (float)total); }
					}
					m_Bytes = ms.ToArray();
					m_Headers = h;
					int code = (int)resp.StatusCode;
					if (code < 200 || code >= 300) m_Error = code + " " + resp.StatusDescription;
				}
			}
			catch (Exception e) { m_Error = e.Message ?? "error"; }
			finally
			{
				m_UploadProgress = 1f; m_Progress = 1f;
				m_Done = true;
				Interlocked.Decrement(ref s_InFlight);
			}
		}

		static void SetHeader(HttpWebRequest req, string key, string value)
		{
			switch (key.ToLowerInvariant())
			{
				case "content-type": req.ContentType = value; break;
				case "user-agent": req.UserAgent = value; break;
				case "accept": req.Accept = value; break;
				case "referer": req.Referer = value; break;
				case "host": req.Host = value; break;
				case "content-length": case "connection": case "expect": case "date": case "transfer-encoding": case "range": case "if-modified-since": break;
				default: req.Headers[key] = value; break;
			}
		}

		public bool isDone { get { return m_Done; } }
		public float progress { get { return m_Progress; } }
		public float uploadProgress { get { return m_UploadProgress; } }
		public string error { get { return m_Done ? m_Error : null; } }
		public byte[] bytes { get { return m_Done ? m_Bytes : new byte[0]; } }
		public Dictionary<string, string> responseHeaders { get { return m_Done ? m_Headers : new Dictionary<string, string>(); } }
		public string text
		{
			get
			{
				if (!m_Done) return "";
				if (m_Text == null)
				{
					int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
					m_Text = Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
				}
				return m_Text;
			}
		}
		public Texture2D texture
		{
			get
			{
				if (!m_Done) return null;
				if ((object)m_Texture == null) { m_Texture = new Texture2D(2, 2); m_Texture.LoadImage(m_Bytes); }
				return m_Texture;
			}
		}
		public AudioClip audioClip
		{
			get
			{
				if (!m_Done) return null;
				if ((object)m_Clip == null)
				{
					string path = new Uri(m_Url).AbsolutePath;
					m_Clip = AudioClip.FromBytes(Path.GetFileNameWithoutExtension(path), Path.GetExtension(path).ToLowerInvariant(), m_Bytes);
				}
				return m_Clip;
			}
		}

		internal static string Escape(string s)
		{
			const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
			var sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
			{
				if (b == ' ') sb.Append('+');
				else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(b.ToString("X2"));
				else sb.Append((char)b);
			}
			return sb.ToString();
		}
	}

	public sealed class WWWForm
	{
		readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();
		public WWWForm() { }
		public void AddField(string fieldName, string value) { m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
		public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; } }
		public byte[] data
		{
			get
			{
				var sb = new StringBuilder();
				foreach (var kv in m_Fields)
				{
					if (sb.Length > 0) sb.Append('&');
					sb.Append(WWW.Escape(kv.Key)).Append('=').Append(WWW.Escape(kv.Value));
				}
				return Encoding.ASCII.GetBytes(sb.ToString());
			}
		}
	}
}
