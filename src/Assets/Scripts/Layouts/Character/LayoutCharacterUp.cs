/*
 * Holds the level-up state in static fields: one base status and a fixed array of ADD_STATUS_NUM
 * material slots. This state is shared by the base picker, the material picker and the merge
 * animation. Static helpers add, remove and find materials by slot, and compose_coin and
 * compose_exp derive the cost and the gained exp from them. The panel shows the slots, stores
 * those totals for the merge panel, enables submit only when a merge is possible, and opens a
 * detail panel on long press.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using XmlLayout;
using UnityEngine;

public class LayoutCharacterUp : LayoutCharacter
{
	public static int ADD_STATUS_NUM = 5;

	public static Status base_status;
	/// <summary>
	/// Slots may hold nulls. ClearAddStatus or SetBaseStatus must run before any helper reads the
	/// array.
	/// </summary>
	public static Status[] add_statuses;
	public static int add_exp;
	public static int add_coin;
	public static int add_status_num;

	protected static int add_statuses_len
	{
		get
		{
			int len = 0;

			for (int i = 0; i < add_statuses.Length; i++)
			{
				if (add_statuses[i] != null)
				{
					len++;
				}
			}

			return len;
		}
	}

	bool _back_reload = false;
	/// <summary>
	/// Starts false; SetSumed turns it on for the rest of this panel's life.
	/// </summary>
	public override bool back_reload
	{
		get
		{
			return _back_reload;
		}
	}

	public void SetSumed()
	{
		_back_reload = true;
	}

	/// <summary>
	/// Choosing a base always empties the material slots.
	/// </summary>
	public static void SetBaseStatus(Status status)
	{
		base_status = status;
		ClearAddStatus();
	}

	public static void ClearAddStatus()
	{
		add_statuses = new Status[ADD_STATUS_NUM];
	}

	public static int AddStatusCount()
	{
		int cnt = 0;

		for (int i = 0; i < ADD_STATUS_NUM; i++)
		{
			if (add_statuses[i] != null)
			{
				cnt++;
			}
		}

		return cnt;
	}

	public static void AddStatus(Status status, int idx)
	{
		// Removing first means a status never sits in two slots. A negative idx takes the first
		// empty slot, and no free slot or an out-of-range idx leaves the status unplaced.
		DelStatus(status);

		if (idx < 0)
		{
			for (int i = 0; i < ADD_STATUS_NUM; i++)
			{
				if (add_statuses[i] == null)
				{
					idx = i;
					break;
				}
			}
		}

		if (0 <= idx && idx < ADD_STATUS_NUM)
		{
			add_statuses[idx] = status;
		}
	}

	public static void DelStatus(Status status)
	{
		for (int i = 0; i < ADD_STATUS_NUM; i++)
		{
			if (add_statuses[i] == status)
			{
				add_statuses[i] = null;
			}
		}
	}

	public static int SelectedIndex(Status status)
	{
		for (int i = 0; i < ADD_STATUS_NUM; i++)
		{
			if (add_statuses[i] == status)
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Writes the final exp to the base, deletes the materials from the owned list, charges the
	/// stored add_coin and saves. The slots end up empty.
	/// </summary>
	public static void FinishSelect(int last_exp)
	{
		if (base_status != null)
		{
			base_status.exp = last_exp;
		}

		foreach (Status status in add_statuses)
		{
			Data.statuses.Remove(status);
		}

		Data.coin_num -= add_coin;
		SetBaseStatus(base_status);
		Data.Save();
		ClearAddStatus();
	}

	public override Status status
	{
		get
		{
			return base_status;
		}
	}

	public static int compose_coin
	{
		get
		{
			int cnt = 0;

			if (base_status != null)
			{
				cnt = base_status.compose_coin;
			}

			// The cost is the base's per-material price times the number of filled slots, e.g. 100
			// with 3 materials gives 300. Without a base it is 0.
			return cnt * add_statuses_len;
		}
	}

	public static int compose_exp
	{
		get
		{
			float f = 0f;

			for (int i = 0; i < ADD_STATUS_NUM; i++)
			{
				if (add_statuses[i] != null)
				{
					float exp = add_statuses[i].enemy_exp;

					// Materials matching the base's prop give 1.5 times their enemy_exp. For
					// example, 10 and 20 with only the second matching give 40; the sum is
					// truncated to an int.
					if (base_status != null && add_statuses[i].prop == base_status.prop)
					{
						exp *= 1.5f;
					}

					f += exp;
				}
			}

			return (int)f;
		}
	}

	protected virtual bool can_next
	{
		get
		{
			// Submit needs some exp, enough coins, a base, and a base below max level.
			return 0 < compose_exp && compose_coin <= Data.coin_num && status != null && !status.is_max_lv;
		}
	}

	protected override void OnLoad()
	{
		base.OnLoad();
		NodeList sub_nodes = doc.GetElementsBySelector("#chara-select-box .monster");
		int add_status_num = 0;

		int idx = 0;
		foreach (DomNode n in sub_nodes)
		{
			Status status = add_statuses[idx];
			LayoutCharacterList.SetCharacterLine(n, status);
			n["character"] = status;
			n["index"] = idx;

			if (status != null)
			{
				add_status_num++;
			}

			idx++;
		}

		DomText domExpText = (DomText)doc.GetElementById("chara-select-sub");

		if (domExpText)
		{
			domExpText.Format(compose_exp);
		}

		// Saved statically for the merge panel, which reads them after this panel loads.
		LayoutCharacterUp.add_exp = compose_exp;
		LayoutCharacterUp.add_coin = compose_coin;
		LayoutCharacterUp.add_status_num = add_status_num;

		DomText domNeedCoin = (DomText)doc.GetElementById("need-coin");

		if (domNeedCoin)
		{
			domNeedCoin.Format(compose_coin);
		}

		StartCoroutine("show_button");
	}

	protected virtual IEnumerator show_button()
	{
		ShowButton();
		yield break;
	}

	protected void ShowButton()
	{
		DomNode node = doc.GetElementByClassName("submit");

		if (!can_next)
		{
			node.innerStyles.Add("collider", (StyleValue)StyleValueCollider.Parse(StyleValueCollider.Collider.None));
			node.innerStyles.Add("texture-color", "gray");
		}
		else
		{
			node.innerStyles.Add("collider", "box");
			node.innerStyles.Add("texture-color", "white");
		}
	}

	protected override bool OnLongDown(DomNode node, TouchSide.Event evt)
	{
		// During the tutorial, long presses keep the base class behaviour.
		if (Tutorial.Instance.is_tutorial)
		{
			return base.OnLongDown(node, evt);
		}

		if (node["character"] != null)
		{
			ResetFocus();
			LayoutPanel panel = PanelChoice.Instance.Create("character");

			if (panel)
			{
				panel.before_node = node;
				PanelChoice.Instance.ChangeCurrent(panel);
				return true;
			}

			return true;
		}
		else
		{
			return base.OnLongDown(node, evt);
		}
	}
}
