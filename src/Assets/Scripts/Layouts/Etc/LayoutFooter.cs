/*
 * Drives the footer bar, reached through the static Instance set in Awake. OnReady starts
 * coroutines that load helpers and the ranking, plus calc_message_num, which recounts the badge
 * numbers on the footer buttons every two seconds, or sooner when force_calc_message is set.
 * Touching a link makes its panel the new root. NoteText runs a scrolling ticker line.
 * EnableButtons shows or hides the "black" node that other panels use to turn the buttons off.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutFooter : LayoutPanel {
	bool readied = false;
	private static LayoutFooter me = null;
	static public LayoutFooter Instance {
		get {
			return me;
		}
	}
	
	void Awake () {
		// The last instance to wake becomes the shared footer.
		me = this;
	}
	
	protected override void OnReady() {
		base.OnReady();
		EnableButtons(true);
		ServerData.LoadHelpers();
		StartCoroutine("loaded_helper");
		PanelChoice.Instance.PlayBGM("Sounds/ui_bm", 0.3f);
		StartCoroutine("load_ranking");
		if(AdMobManager.instance) {
			AdMobManager.instance.show();
		}
		
		StartCoroutine("calc_message_num");
		if(Tutorial.Instance.is_firstcleared && Tutorial.Instance.is_tutorial) Tutorial.Instance.StartPeriphery();
		
		// note_anim waits for this flag, so a NoteText call made before OnReady only takes effect
		// afterwards.
		readied = true;
	}
	
	IEnumerator loaded_helper() {
		while(ServerData.helper_state < GLog.Values.State.Loaded) {
			yield return 0;
		}
	}
	
	/// <summary>
	/// Forces pending logs out, then checks once a second until logging is no longer Loading, and
	/// requests the overall ranking (0, 0, 0) once.
	/// </summary>
	IEnumerator load_ranking() {
		GLog.Instance.ForceSendLog();
		while(true) {
			yield return new WaitForSeconds(1);
			if(GLog.Instance.log_state != GLog.Values.State.Loading) {
				ServerData.LoadRanking(0, 0, 0, null);
				break;
			}
		}
	}
	
	public bool force_calc_message {
		get;
		set;
	}
	
	public int friendorder_num = 0;
	public int message_num = 0;
	public int character_num = 0;
	public int book_bingo_num = 0;
	IEnumerator calc_message_num() {
		// Badge nodes are taken in document order. Index 1 shows unseen characters plus the bingo
		// count; index 3 shows affordable capsules; index 4 shows friend requests, unaccepted
		// messages and the invitation hint.
		NodeList mnos = doc.GetElementsByClassName("message_num");
		while(true) {
			friendorder_num = 0;
			if(ServerData.friendorder_state == GLog.Values.State.Loaded) {
				foreach(ServerData.OtherUser user in ServerData.get_friends(ServerData.FriendOrder.Order)) {
					friendorder_num ++;
				}
			}
			
			Messages messages = null;
			// Messages is built on a separate thread; the coroutine yields each frame until that
			// thread ends before reading the result.
			RunThread rt = new RunThread(delegate() {
				messages = new Messages();
			});
			while(rt.alive) {
				yield return 0;
			}
			message_num = 0;
			foreach(Messages.Message message in messages) {
				if(!message.is_accepted) {
					message_num ++;
				}
			}
			int invitation_num = 0;
			// Adds one to the count until the invitation screen has been shown.
			if(!LayoutFriendInvitation.shown) {
				invitation_num ++;
			}
			
			character_num = 0;
			foreach(Status status in Data.statuses) {
				if(!status.shown) {
					character_num ++;
				}
			}
			book_bingo_num = Data.bookstatuses.BingoCount();
			
			int capsule_num = 0;
			List<ResourceHash> capsule_resource_datas = new List<ResourceHash>();
			Dictionary<string, ResourceHash> terms = new Dictionary<string, ResourceHash>();
			yield return StartCoroutine(LayoutCupsuleMenu.wait_load(capsule_resource_datas, terms));
			foreach(ResourceHash capsule in capsule_resource_datas) {
				int friend_point = capsule.Int("friend");
				int crystal_num = capsule.Int("crystal");
				int daily_no = capsule.Int("daily");
				
				// A daily capsule counts once. A friend-point capsule counts how many draws the
				// current points buy, e.g. 1200 points at 500 per draw gives 2 by integer
				// division.
				if(0 < daily_no) {
					capsule_num ++;
				} else if(0 < friend_point) {
					capsule_num += Data.friend_point / friend_point;
				}
			}
			
			
			if(0 < character_num || 0 < book_bingo_num) {
				mnos[1].innerStyles.Add("existence", "exist");
			} else {
				mnos[1].innerStyles.Add("existence", "nil");
			}
			mnos[1].domText.text = "" + (character_num + book_bingo_num);
			
			if(0 < capsule_num) {
				mnos[3].innerStyles.Add("existence", "exist");
			} else {
				mnos[3].innerStyles.Add("existence", "nil");
			}
			mnos[3].domText.text = "" + capsule_num;
			
			if(0 < friendorder_num + message_num + invitation_num) {
				mnos[4].innerStyles.Add("existence", "exist");
			} else {
				mnos[4].innerStyles.Add("existence", "nil");
			}
			mnos[4].domText.text = "" + (friendorder_num + message_num + invitation_num);
			
			// Waits up to about two seconds of frame time, leaving early if force_calc_message is
			// set, then clears the flag and recounts.
			float timer = 0;
			while(!force_calc_message) {
				timer += Time.deltaTime;
				if(2 < timer) break;
				yield return 0;
			}
			force_calc_message = false;
		}
	}
	
	protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
		string href = node.attributes["href"];
		// Touches with no href, or whose href creates no panel, return false.
		if(href != null) {
			LayoutPanel panel = PanelChoice.Instance.Create(href);
			if(panel) {
				PanelChoice.Instance.ChangeRoot(panel);
				return true;
			}
		}
		return false;
	}
	
	protected override void Update() {
		base.Update();
		Data.player.CheckStaminaTime();
	}
	
	DomText note;
	public void NoteText(string note_text) {
		// Calls made before doc exists are dropped. The note node is cached on first use, and the
		// ticker restarts only when the text changes.
		if(!doc) {
			return;
		}
		if(!note) {
			note = doc.GetElementById("note").domText;
		}
		if(note.text == note_text) {
			return;
		}
		// The coroutine is started by name so that this StopCoroutine call can end a running
		// ticker.
		StopCoroutine("note_anim");
		StartCoroutine("note_anim", note_text);
	}
	
	IEnumerator note_anim(string note_text) {
		while(!readied) {
			yield return 0;
		}
		note.text = note_text;
		Vector3 lpos = note.transform.localPosition;
		lpos.x = 8;
		note.transform.localPosition = lpos;
		if(string.IsNullOrEmpty(note_text)) {
			yield break;
		}
		yield return 0;
		while(true) {
			if(note.renderer) {
				note.transform.localPosition = lpos;
				// First pass: once the text has a renderer, it slides in from x = 8 to 0 over 1.5
				// s, then holds for the rest of the 2 s.
				iTween.MoveTo(note.gameObject, iTween.Hash("x", 0f, "islocal", true, "time", 1.5f, "easetype", iTween.EaseType.easeOutExpo));
				yield return new WaitForSeconds(2f);
				break;
			} else {
				yield return 0;
			}
		}
		lpos = note.transform.localPosition;
		// Next, the text scrolls left at 2 units per second until x is below minus its rendered
		// width, then the coroutine starts over, so a non-empty note loops indefinitely.
		while(true) {
			if(note.renderer) {
				float width = note.renderer.bounds.size.x;
				lpos.x -= Time.deltaTime * 2f;
				note.transform.localPosition = lpos;
				if(lpos.x < -width) {
					break;
				}
			}
			yield return 0;
		}
		StartCoroutine("note_anim", note_text);
	}
	
	public void EnableButtons(bool on) {
		if(on) {
			doc.GetElementById("black").innerStyles.Add("existence", "nil");
		} else {
			doc.GetElementById("black").innerStyles.Add("existence", "exist");
		}
	}
}
