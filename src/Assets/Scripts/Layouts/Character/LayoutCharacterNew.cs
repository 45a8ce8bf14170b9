/*
 * Walks the player through each monster waiting in Places.Instance.beat_monsters, one panel per
 * monster, and lets them keep it or pass on it. Submit on a full box first opens the shop's box
 * expansion and retries the same touch when that finishes. Otherwise the monster is turned into a
 * player status, stored and logged. Either button then drops the head of the queue, so the status
 * property always reads the next entry. The last monster saves the data and moves on to the
 * friend-order panel or the ranking panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using XmlLayout;
using UnityEngine;

public class LayoutCharacterNew : LayoutCharacter
{

	public override Status status
	{
		get
		{
			return Places.Instance.beat_monsters[0];
		}
	}

	protected override void OnLoad()
	{
		base.OnLoad();

		// The box counts as full once the count reaches the cap. For example, a cap of 30 with 30
		// owned hides every box-ok node and shows box-ng.
		if (Data.player.max_monster_box_num <= Data.statuses.Count)
		{
			foreach (DomNode node in doc.GetElementsByClassName("box-ok"))
			{
				node.innerStyles.Add("existence", "nil");
			}
		}
		else
		{
			foreach (DomNode node in doc.GetElementsByClassName("box-ng"))
			{
				node.innerStyles.Add("existence", "nil");
			}
		}
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		if (node.id == "submit" || node.id == "cancel")
		{
			if (node.id == "submit")
			{
				if (Data.player.max_monster_box_num <= Data.statuses.Count)
				{
					// 最大ボックスを増やす
					LayoutShopMenu.AddMaxMonsterBoxNum(() => { OnTouch(node, evt); });
					return true;
				}

				status.EnemyMode(false);
				status.ClearLocalHookStatus();
				// Integer division, so 23 exp is kept as 4.
				status.exp /= 5;
				Data.statuses.Add(status);

				//GLog START
				string utc = GLog.Values.utc;
				List<GLog.Values> gvals = new List<GLog.Values>();
				GLog.Values vals = GLog.Values.Hash(new object[] {
					"code"	, status.code,
					"no"	, status.no,
					"exp"	, status.exp,
					"lv"	, status.lv,
					"reason", "get_adventure"
				});
				gvals.Add(GLog.Values.Hash(new object[] {
					"type", "character",
					"vec", 1,
					"vals", vals,
					"time", utc
				}));

				GLog.Values g = new GLog.Values();
				g.path = "log.xml";
				g.Add("logs", gvals);
				g.Send();
				//GLog END
			}

			Places.Instance.beat_monsters.RemoveAt(0);

			// If another monster is left, open a fresh copy of this panel for it and remove this
			// one.
			if (0 < Places.Instance.beat_monsters.Count)
			{
				LayoutPanel panel = PanelChoice.Instance.Create("character-new");
				PanelChoice.Instance.ChangeCurrent(panel);
				PanelChoice.Instance.Remove(this);
			}
			else
			{
				Data.Save();

				// A helper who is not yet a friend leads to the friend-order panel first.
				if (Data.party.helper != null && !Data.party.helper.is_friend)
				{
					LayoutPanel panel = PanelChoice.Instance.Create("friend-order");
					PanelChoice.Instance.ChangeCurrent(panel);
				}
				else
				{
					LayoutRankingList.last_adventure_key = null;
					LayoutPanel panel = PanelChoice.Instance.Create("finish-ranking-list");
					PanelChoice.Instance.ChangeCurrent(panel);
				}
			}

			return true;
		}
		else
		{
			return base.OnTouch(node, evt);
		}
	}
}
