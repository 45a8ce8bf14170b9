/*
 * Shows one 25-entry page of the character book and plays the bingo effects and bonus alerts for
 * that page. OnLoad picks the page and sets bingo_cnt, OnReady starts show_bingo, and show_bingo
 * lowers bingo_cnt once per line. While bingo_cnt is above zero, OnTouch ignores every touch, so
 * the page cannot change while a line is being shown. make_list turns the page index into the list
 * of slots, and SetLine marks the entries the player does not own.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XmlLayout;

public class LayoutCharacterBook : LayoutCharacterList {
	int bingo_cnt;
	int bingo_flags;
	public int page_idx = -1;
	protected override bool mob_num_extend {
		get {
			return false;
		}
	}
	protected override void OnLoad ()
	{
		// A negative page_idx means the book was opened without a target page. It opens on the
		// first page with a bingo and falls back to page 0. The scan covers only Status.Length /
		// 25 full pages, so with 60 entries it checks pages 0 and 1.
		if (page_idx < 0) {
			this.page_idx = 0;
			if (0 < Data.bookstatuses.BingoCount ()) {
				for (int ii = 0; ii < Status.Length / 25; ii++) {
					bingo_cnt = Data.bookstatuses.BingoCount (ii);
					if (0 < bingo_cnt) {
						page_idx = ii;
						break;
					}
				}
			}
		}
		base.OnLoad ();
		var note = (DomText)doc.GetElementById ("title-note-text");
		// The page total rounds up. With 60 entries, (60 + 24) / 25 = 3 pages.
		note.text = "P." + (this.page_idx + 1) + " /<height=80%>" + ((Status.Length + 24) / 25) + "</height>";

		this.doc.GetElementById("page-back")["page_idx"] = this.page_idx - 1;
		this.doc.GetElementById("page-next")["page_idx"] = this.page_idx + 1;
		if (this.page_idx == 0) {
			this.doc.GetElementById("page-back").innerStyles.Add ("existence", "nil");
		}
		// The next button is hidden once this page reaches the end. With 60 entries on page 2, (2
		// + 1) * 25 = 75 >= 60.
		if (Status.Length <= (this.page_idx + 1) * 25) {
			this.doc.GetElementById("page-next").innerStyles.Add ("existence", "nil");
		}
		Data.bookstatuses.CheckPage (page_idx);
		// bingo_cnt must be set here, because OnReady uses it to start show_bingo and OnTouch uses
		// it to block input.
		this.bingo_cnt = Data.bookstatuses.BingoCount (page_idx);
	}
	protected override void OnReady ()
	{
		base.OnReady ();
		if (0 < this.bingo_cnt) {
			StartCoroutine ("show_bingo");
		}
	}

	IEnumerator show_bingo()
	{
		// scroll_list is built by the base ready coroutine after icons preload, so the list nodes
		// do not exist before it is set.
		while (scroll_list == null) {
			yield return 0;
		}

		ResourceStrings book_bonus_data = null;
		// The bonus table saved from the server is used first, and the bundled "book_bonus"
		// resource is used when that is missing or fails to parse.
		string tmp = (string)SavePath.DeSerialize ("book_bonus.txt", "serverterms");
		if (tmp != null) {
			book_bonus_data = ResourceStrings.Parse (tmp);
		}
		if (book_bonus_data == null) {
			book_bonus_data = new ResourceStrings ("book_bonus");
		}
		// Bit ii of the bingo flags plays its effect at list index center_idxs[ii], rotated by
		// center_degs[ii]. Bits 0–4 use indices 10–14 at 90°, bits 5–9 use indices 2, 7, 12, 17
		// and 22 at 0°, and bits 10–11 use index 12 at −45° and 45°.
		int[] center_idxs = new int[]{10,11,12,13,14,2,7,12,17,22,12,12};
		float[] center_degs = new float[]{90f,90f,90f,90f,90f,0,0,0,0,0,-45f,45f};

		bingo_flags = Data.bookstatuses.BingoFlgs (this.page_idx);
		for (int ii = 0; ii < 12; ii++) {
			if ((bingo_flags & (1 << ii)) != 0) {
				DomNode mon = null;
				// The line's node may not have been made by the scroll list yet, so the coroutine
				// waits a frame at a time until it is.
				while (!scroll_list.makeds.TryGetValue (center_idxs [ii], out mon)) {
					yield return 0;
				}
				var obingo = (GameObject)GameObject.Instantiate (Resources.Load ("PanelEffects/Bingo"));
				obingo.transform.parent = mon.transform;
				obingo.transform.localEulerAngles = Vector3.forward*center_degs [ii];
				obingo.transform.localScale = Vector3.one;
				obingo.transform.localPosition = new Vector3 (0.6f, -0.6f);
				// Only bits 10 and 11 get the larger effect size.
				if (10 <= ii) {
					obingo.GetComponent<BingoEffect> ().size = 4f;
				}
				yield return new WaitForSeconds (2f);

		
				int page_checked_bingo_cnt = Data.bookstatuses.CheckedBingoCount (this.page_idx);
				int all_checked_bingo_cnt = Data.bookstatuses.CheckedBingoCount ();
				ResourceHash page_hash = null;
				ResourceHash total_hash = null;
				// Rows with total == 0 are page bonuses, and the other rows are running-total
				// bonuses. Each is matched on "num" equal to the line about to be counted. If the
				// page already has 2 checked lines, the row with num 3 is used; if several rows
				// match, the last one wins.
				for (int jj = 0; jj < book_bonus_data.Count; jj++) {
					ResourceHash hash = book_bonus_data [jj];
					if (hash.Int ("total") == 0) {
						if (hash.Int ("num") == page_checked_bingo_cnt + 1) {
							page_hash = hash;
						}
					} else {
						if (hash.Int ("num") == all_checked_bingo_cnt + 1) {
							total_hash = hash;
						}
					}
				}

				var alert_wait = false;
				Status total_add_monster = null;
				Status page_add_monster = null;
				if (total_hash != null && total_hash.Hash ("monster").Int ("no") != 0) {
					total_add_monster = new Status (total_hash.Hash ("monster").Int ("no"));
				}
				if (page_hash != null && page_hash.Hash ("monster").Int ("no") != 0) {
					page_add_monster = new Status (page_hash.Hash ("monster").Int ("no"));
				}
				// Reward monster images are loaded before any alert names them. If loading fails,
				// an error alert goes back and the rest of the lines are not shown.
				if (total_add_monster != null || page_add_monster != null) {
					var mimgs = new ServerData.IndividualFiles ();
					if (total_add_monster != null) {
						mimgs.AddMonster (total_add_monster.no);
					}
					if (page_add_monster != null) {
						mimgs.AddMonster (page_add_monster.no);
					}
					
					var waiting_img = 0;
					mimgs.Load ((bool success) => {
						if (success) {
							waiting_img = 1;
						} else {
							waiting_img = 2;
						}
					});
					while (waiting_img == 0) {
						yield return 0;
					}
					if (waiting_img == 2) {
						var alert = PanelChoice.Instance.CreateAlert ();
						alert.SetText ("サーバーとの接続に失敗しました。");
						alert.SetSubmit ("ＯＫ", delegate {
							PanelChoice.Instance.Back ();
						});
						
						yield break;
					}
				}
		
		
				if (total_hash != null) {
					string total_message = "■通算図鑑ボーナス■\n\n";
					total_message += "通算" + (all_checked_bingo_cnt + 1) + "ライン目！\n";
					total_message += Messages.Message.CalcPresent ("total_book_bonus",
				                                               all_checked_bingo_cnt + 1,
				                                               total_hash.Int ("crystal"),
				                                               total_hash.Int ("friend"),
				                                               total_hash.Int ("coin"),
				                                               total_add_monster);
					// The line is marked as checked and saved before the alert appears. The page
					// branch below sets the same flag, so a line that earns both bonuses is marked
					// once in effect.
					Data.bookstatuses.SetCheckedBingoFlg (this.page_idx, ii);
					Data.Save ();
					alert_wait = true;
					var alert = PanelChoice.Instance.CreateAlert ();
					alert.message_mode = true;
					alert.SetText (total_message);
					alert.SetSubmit ("ＯＫ", delegate {
						alert_wait = false;
					});
				}
				if (page_hash != null) {
					string page_message = "■" + (this.page_idx + 1) + "ページ目ボーナス■\n\n";
					page_message += (page_checked_bingo_cnt + 1) + "ライン目！\n";
					page_message += Messages.Message.CalcPresent ("page_book_bonus",
				                                              page_checked_bingo_cnt + 1,
				                                              page_hash.Int ("crystal"),
				                                              page_hash.Int ("friend"),
				                                              page_hash.Int ("coin"),
				                                              page_add_monster);
					Data.bookstatuses.SetCheckedBingoFlg (this.page_idx, ii);
					Data.Save ();
					// The page alert waits until the total alert is dismissed, so the two are
					// shown one after the other.
					while (alert_wait) {
						yield return 0;
					}
					alert_wait = true;
					var alert = PanelChoice.Instance.CreateAlert ();
					alert.message_mode = true;
					alert.SetText (page_message);
					alert.SetSubmit ("ＯＫ", delegate {
						alert_wait = false;
					});
				}
				while (alert_wait) {
					yield return 0;
				}
		
				yield return new WaitForSeconds (0.5f);

				// When the count reaches zero, OnTouch accepts touches again.
				this.bingo_cnt--;
			}
		}
	}
	protected override List<Status> make_list ()
	{
		List<Status> result = new List<Status>();
		// Slot ii holds the entry with book number ii + 1. A missing entry becomes a null
		// placeholder only while ii < Status.Length, so the last page is short. With 60 entries on
		// page 2, nulls fill only slots 50–59.
		for (int ii = this.page_idx * 25; ii < (this.page_idx + 1) * 25; ii++) {
			Status status = null;
			if (Data.bookstatuses.TryGetValue (ii + 1, out status)) {
				result.Add (status);
			} else if (ii < Status.Length) {
				result.Add (null);
			}
		}
		return result;
	}
	protected override void SetLine(DomNode node, int idx, object obj)
	{
		base.SetLine (node, idx, obj);
		var status = (Status)obj;
		if (status != null) {
			var state = (DomText)node.GetElementByClassName ("state");
			// Book entries show their number where the base line shows the level.
			state.text = "No." + status.no;
			// Entries the player has never owned get a black icon and cannot be selected.
			if (!Data.bookstatuses.Haved (status.no)) {
				var icon = node.GetElementByClassName ("icon");
				icon.innerStyles.Add ("texture-color", "black");
				node ["can_select"] = false;
			}
		}
	}
	protected override bool OnTouch (DomNode node, TouchSide.Event evt)
	{
		if (0 < this.bingo_cnt) {
			return false;
		}
		// Paging builds a new book panel with the neighbouring index and removes this one. Setting
		// page_idx to 0 or more makes the new panel's OnLoad skip the automatic bingo-page search.
		if (node.id == "page-next" || node.id == "page-back") {
			var panel = PanelChoice.Instance.Create ("character-book");
			if (panel) {
				((LayoutCharacterBook)panel).page_idx = this.page_idx + (node.id == "page-next" ? 1 : -1);
				PanelChoice.Instance.ChangeCurrent (panel);
				panel.before_node = node;
				PanelChoice.Instance.Remove (this);
				return true;
			}
		}
		if (base.OnTouch (node, evt)) {
			return true;
		}
		return false;
	}
}
