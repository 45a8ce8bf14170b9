/*
 * Keeps a stack of UI panels built from XML layouts, where the last panel is the one shown, and
 * handles Escape-key back navigation over that stack. It also runs a stack of looping background
 * tracks, cross-fading whenever the top entry changes. It also hands out slots for character icons
 * in shared atlas textures and fills those slots a frame at a time. Awake must run before Instance
 * is used, and bgms stays null until the first PlayBGM call, which also starts the fade coroutine.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;
using static XmlLayout.File;
using System;
using System.Text;

public class PanelChoice : MonoBehaviour {
	const int CACHE_TEXTURE_SIZE = 1024;
	const int CACHE_ICON_SIZE = 128;
	/// <summary>
	/// 1024 / 128 = 8 icons per side, so each atlas texture holds 8 * 8 = 64 icons (CACHE_ICONS).
	/// </summary>
	const int CACHE_SIDE_NUM = CACHE_TEXTURE_SIZE / CACHE_ICON_SIZE;
	public Transform vpanel;
	public string first_xml = string.Empty;

	/// <summary>
	/// Panel stack: index 0 is the root and the last element is the panel currently shown.
	/// </summary>
	List<LayoutPanel> panels = new List<LayoutPanel>();

#region singleton
	static PanelChoice me = null;
	public static PanelChoice Instance {
		get { return me; }
	}
#endregion
	
	void Awake () {
		me = this;
	}

	public LayoutPanel current {
		get {
			if (panels.Count == 0) {
				return null;
			}
			return panels[panels.Count-1];
		}
	}

	public LayoutPanel before {
		get {
			if (panels.Count <= 1) {
				return null;
			}
			return panels[panels.Count-2];
		}
	}

	void Start () {
		if (!string.IsNullOrEmpty(first_xml)) {
			ChangeRoot (Create(first_xml));
		}
	}

	/// <summary>
	/// The clone is placed under this object's parent, not under this object, and the layout
	/// component is added by runtime type.
	/// </summary>
	public LayoutPanel Create (string uri, Type layout_panel_type) {
		var panel = (Transform)Instantiate (vpanel);
		panel.transform.parent = transform.parent;
		panel.transform.localEulerAngles = Vector3.zero;

		var layout = (LayoutPanel)panel.gameObject.AddComponent (layout_panel_type);
		layout.path = uri;
		layout.width_in_xml = 512.0f;
		return layout;
	}

	public LayoutAlert CreateMessage () {
		return (LayoutAlert)Create ("alert-message");
	}

	public LayoutAlert CreateAlert () {
		return (LayoutAlert)Create ("alert");
	}

	public bool is_alert {
		get {
			// Counts only alert components found under the main camera's hierarchy.
			return 0 < Camera.main.GetComponentsInChildren<LayoutAlert>().Length;
		}
	}

	/// <summary>
	/// Maps an href to both the XML resource and a layout class, for example "alert-message"
	/// becomes "resources:/UIs/alert-message.xml" and class "LayoutAlertMessage". Returns null for
	/// an empty href or when no type of that name resolves.
	/// </summary>
	public LayoutPanel Create (string href) {
		if (string.IsNullOrEmpty(href)) {
			return null;
		}
		var uri = "resources:/UIs/"+href+".xml";

		// クラス名の取得
		var splits = href.Split('-');
		StringBuilder class_name_builder = new StringBuilder();
		class_name_builder.Append ("Layout");
		foreach (var split in splits) {
			class_name_builder.Append (split.Substring(0, 1).ToUpper());
			class_name_builder.Append (split.Substring(1));
		}
		var class_name = class_name_builder.ToString();
		// Without an assembly-qualified name, Type.GetType searches only the calling assembly and
		// mscorlib, and returns null instead of throwing.
		Type t = Type.GetType(class_name, false, false);
		if (t == null) {
			return null;
		}
		return Create (uri, t);
	}

	public void ChangeRoot (LayoutPanel panel) {
		// Asking for the panel already on top discards the new one, so the current screen is not
		// rebuilt.
		if (0 < panels.Count) {
			// 同じならそのまま
			if (panel.path == panels[panels.Count-1].path) {
				Destroy (panel.gameObject);
				return;
			}
		}
		AllRemove ();
		panels.Add (panel);

		if (panel.animate_type != LayoutPanel.AnimateType.None) {
			StartCoroutine ("start_anim", panel);
		}
		// アドベンチャーを消す
		if (Application.loadedLevelName != "stage") { 
			Data.UnsetAdventure ();
		}
	}

	/// <summary>
	/// Pushes the panel without destroying the earlier ones; they are only deactivated so Back can
	/// show them again.
	/// </summary>
	public void ChangeCurrent (LayoutPanel panel) {
		foreach (var p in panels) {
			if (p.gameObject.activeSelf && p != panel) {
				p.gameObject.SetActive (false);
			}
		}
		panels.Add (panel);
		if (!panel.gameObject.activeSelf) {
			panel.gameObject.SetActive (true);
		}
		if (panel.animate_type != LayoutPanel.AnimateType.None) {
			StartCoroutine ("start_anim", panel);
		}
	}

	/// <summary>
	/// Only waits, checking once per frame, until the panel's doc becomes truthy.
	/// </summary>
	IEnumerator start_anim (LayoutPanel panel) {
		while (true) {
			if (panel.doc) {
				break;
			}
			yield return 0;
		}
	}

	public void Remove (LayoutPanel panel) {
		panel.OnDelete ();
		panels.Remove (panel);
		Destroy (panel.gameObject);
	}

	public void AllRemove () {
		foreach (var panel in panels) {
			panel.OnDelete ();
			Destroy (panel.gameObject);
		}
		panels.Clear ();
	}

	public bool CanBack () {
		if (is_alert) {
			return false;
		}
		if (Tutorial.Instance.is_tutorial) {
			return false;
		}

		if (0 < panels.Count) { 
			var panel = panels[panels.Count-1];

			if (panel.can_back) {
				return true;
			}
		}
		return false;
	}

	public void Back () {
		// With a single panel nothing is popped, and the root is just reloaded.
		bool reload = true;
		if (1 < panels.Count) { 
			var current_panel = panels[panels.Count-1];
			// The popped panel's back_reload decides whether the panel revealed under it reloads.
			reload = current_panel.back_reload;
			current_panel.OnDelete ();
			Destroy (current_panel.gameObject);
			panels.RemoveAt (panels.Count - 1);

			// activeにする
			var panel = panels[panels.Count-1];
			panel.gameObject.SetActive (true);
		}
		if (0 < panels.Count && reload) {
			// 戻る時はリロードすることにしよう
			panels[panels.Count-1].Reload ();
		}
	}

	void Update () {
		if (Input.GetKeyDown (KeyCode.Escape)) {
			if (CanBack ()) {
				// 最初だったらタイトルに戻る
				if (panels.Count == 1) {
					LayoutLoading.Instance.Show ("title");
				}
				else {
					Back ();
				}
			}
		}
	}

	List<Bgm> bgms;

	/// <summary>
	/// Each entry carries a reference count in length. Playing the file already on top increments
	/// it instead of starting another source.
	/// </summary>
	public Bgm PlayBGM (string file) {
		return PlayBGM (file, 1.0f);
	}

	public Bgm PlayBGM (string file, float volume) {
		if (bgms == null) {
			bgms = new List<Bgm>();
			StartCoroutine ("fade_bgm");
		}
		
		Bgm last_bgm = null;
		if (0 < bgms.Count) {
			last_bgm = bgms[bgms.Count-1];
			if (last_bgm.file == file) {
				last_bgm.length++;
				return last_bgm;
			}
		}
		
		// New sources start paused and silent; fade_bgm unpauses and raises them when they reach
		// the top.
		var audio = Sounds.Play (file, null);
		audio.loop = true;
		audio.Pause ();
		audio.volume = 0.0f;
		last_bgm = new Bgm();
		last_bgm.file = file;
		last_bgm.audio = audio;
		last_bgm.volume = volume;
		last_bgm.length = 1;
		bgms.Add (last_bgm);
		return last_bgm;
	}

	/// <summary>
	/// Scans from the top and decrements every matching entry until one reaches zero, removes that
	/// one and stops.
	/// </summary>
	public void ReleaseBGM (string file) {
		if (bgms == null) {
			return;
		}
		Bgm bgm = null;
		for (int ii = bgms.Count-1; 0 <= ii; ii--) {
			bgm = bgms[ii];
			if (bgm.file == file) {
				bgm.length -= 1;
				if (bgm.length <= 0) {
					bgms.RemoveAt (ii);
					break;
				}
			}
		}
	}

	public void ReleaseAllBGM () {
		if (bgms != null) {
			bgms.Clear ();
		}
	}

	/// <summary>
	/// Polls the top of bgms every frame. The first track is set straight to full volume. On any
	/// later change it fades the new track in and the previous one out over one second of real
	/// time, then pauses the previous one.
	/// </summary>
	IEnumerator fade_bgm () {
		Bgm old = null;
		while (true) {
			Bgm current = null;
			if (0 < bgms.Count) {
				current = bgms[bgms.Count-1];
			}
			if ((current != null ? current.audio : null) != (old != null ? old.audio : null)) {
				if (old == null) {
					current.audio.volume = current.volume;
					old = current;
					continue;
				}
				else {
					if (current != null && !current.audio.isPlaying) {
						current.audio.Play ();
					}

					var starttime = Time.realtimeSinceStartup;
					while (true) {
						var time = Time.realtimeSinceStartup - starttime;
						if (1.0f < time) {
							time = 1.0f;
						}
						// 今かかっているBGMの大きさ
						// フェードインになるはず
						var current_per = time;
						if (current != null) {
							var current_volume = current.volume * current_per;
							if (current.audio.volume < current_volume) {
								current.audio.volume = current_volume;
							}
							// If the new track was already louder than the time-based level, the
							// fade-out follows its actual volume ratio instead, so the two volumes
							// still add up to one.
							current_per = current.audio.volume / current.volume;
						}

						// 前かかっていたBGMのボリューム
						// フェードアウトになるはず
						old.audio.volume = old.volume * (1.0f - current_per);
						
						if (time == 1.0f) {
							old.audio.Pause ();
							old = current;
							break;
						}
						yield return 0;
					}
				}
			}
			yield return 0;
		}
	}

	const int CACHE_ICONS = CACHE_SIDE_NUM*CACHE_SIDE_NUM;

	Dictionary<int,XmlLayout.File.TextureInfo> cache_icons = new Dictionary<int, XmlLayout.File.TextureInfo>();
	List<Texture2D> cache_textures = new List<Texture2D>();
	List<Queue<int>> cache_order_queues = new List<Queue<int>>();
	/// <summary>
	/// Running count of slots handed out; seek / 64 is the atlas index and seek % 64 the slot
	/// inside it.
	/// </summary>
	int cache_texture_seek;

	public XmlLayout.File.TextureInfo GetCharacterIcon (int no) {
		XmlLayout.File.TextureInfo info = null;
		if (cache_icons.TryGetValue(no, out info)) {
			return info;
		}

		var idx = cache_textures.Count-1;
		// A new atlas is made when the seek moves past the last one. At the start, idx is -1 and
		// seek is 0, and at seek 64 idx is 0 and seek / 64 is 1.
		if (idx != cache_texture_seek / CACHE_ICONS) {
			// 作成
			var tex = new Texture2D (CACHE_TEXTURE_SIZE, CACHE_TEXTURE_SIZE, TextureFormat.ARGB32, false);
			if (!tex) {
				return null;
			}
			tex.mipMapBias = -1;
			cache_textures.Add (tex);
			cache_order_queues.Add (new Queue<int>());
			idx = cache_textures.Count-1;
			tex.name = "CharacterIconsCache" + idx;
		}

		info = new TextureInfo(cache_textures [idx]);
		// Slot position in the grid, for example seek 10 gives ix = 10 % 8 = 2, iy = 10 / 8 = 1,
		// which is the rect (256, 128, 128, 128).
		var ix = (cache_texture_seek - CACHE_ICONS * idx) % CACHE_SIDE_NUM;
		var iy = (cache_texture_seek - CACHE_ICONS * idx) / CACHE_SIDE_NUM;
		info.pixelRect = new Rect (CACHE_ICON_SIZE * ix, CACHE_ICON_SIZE * iy, CACHE_ICON_SIZE, CACHE_ICON_SIZE);
		cache_icons.Add (no, info);
		cache_order_queues[idx].Enqueue(no);

		// The fill coroutine starts once, on the first slot ever handed out, and keeps running
		// from then on.
		if (cache_texture_seek == 0) {
			StartCoroutine ("make_character_icons");
		}
		cache_texture_seek++;
		return info;
	}

	public bool IsChachedIcon (int no) {
		return cache_icons.ContainsKey (no);
	}

	/// <summary>
	/// Redraws an already cached icon into its slot at once, without going through the queue.
	/// </summary>
	public void ReCharacterIcon (int no) {
		XmlLayout.File.TextureInfo info = null;
		if (!cache_icons.TryGetValue (no, out info)) {
			return; 
		}

		var cinfo = Character.MakeTexture (no);
		var rect = info.pixelRect;
		if (cinfo && cinfo.texture) {
			var cs = cinfo.texture.GetPixels ();
			info.texture.SetPixels ((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height, cs);
			info.texture.Apply ();
		}
	}
	
	/// <summary>
	/// Dequeues slots from the lowest atlas first. It writes pixels for each slot but calls Apply
	/// only when that atlas's queue empties, so one upload covers a whole batch.
	/// </summary>
	IEnumerator make_character_icons () {
		while (true) {
			// 作成する
			// どっかまだ指定されてない分を取得する
			int tex_idx = -1;
			int no = 0;
			for (int ii = 0 ; ii < cache_order_queues.Count; ii++) {
				if (0 < cache_order_queues[ii].Count) {
					tex_idx = ii;
					no = cache_order_queues[tex_idx].Dequeue();
					break;
				}
			}
			if (tex_idx == -1) {
				yield return 0;
				continue;
			}

			var info = cache_icons [no];
			var rect = info.pixelRect;
			var cinfo = Character.MakeTexture (no);
			if (cinfo && cinfo.texture) {
				var cs = cinfo.texture.GetPixels ();
				info.texture.SetPixels ((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height, cs);
				if (cache_order_queues[tex_idx].Count == 0) {
					// 最後なら
					info.texture.Apply ();
				}
			}
		}
	}
}

public class Bgm {
	public string file;
	public AudioSource audio;
	public int length;
	public float volume = 1.0f;
}
