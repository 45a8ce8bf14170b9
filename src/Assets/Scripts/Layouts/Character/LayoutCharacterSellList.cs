/*
 * Character list for selling several monsters at once. Touching a selectable line toggles it in
 * the shared static add_statuses list and redraws that line. Update recomputes the coin total and
 * the count each frame, and disables the sell button while nothing is picked. Confirming in the
 * alert runs Sell, which removes the picked statuses from Data.statuses, credits their coins, logs
 * and saves, then clears the selection and reloads.
 */
using UnityEngine;
using XmlLayout;
using System.Collections.Generic;

public class LayoutCharacterSellList : LayoutCharacterList
{
	/// <summary>
	/// Static, so the selection outlives a Reload. OnLoad clears it, and the order of its entries
	/// sets the number shown on each line.
	/// </summary>
	public static List<Status> add_statuses = new List<Status>();

	protected override void OnLoad()
	{
		base.OnLoad();
		add_statuses.Clear();
	}

	protected override void SetLine(DomNode node, int idx, object obj)
	{
		base.SetLine(node, idx, obj);
		Status status = (Status)obj;

		DomText domUse = (DomText)node.GetElementByClassName("use");
		bool is_enable_character = false;
		bool is_not_select = false;

		// Party members are greyed and cannot be picked.
		if (status != null && 0 <= Data.GetPartyIndex(status))
		{
			domUse.text = "使用中";
			is_enable_character = true;
			is_not_select = true;
			domUse.innerStyles.Add("existence", (StyleValue)null);
		}
		else
		{
			domUse.innerStyles.Add("existence", "nil");
		}

		// A picked line shows its 1-based pick order, so the third pick shows 3. It is greyed but
		// stays selectable so it can be unpicked.
		int selected_index = add_statuses.IndexOf(status);

		if (0 <= selected_index)
		{
			SetCharacternote(node, (selected_index + 1) + "");
			is_enable_character = true;
		}
		else
		{
			SetCharacternote(node, "");
		}

		if (is_enable_character)
		{
			SetColor(node, "#606060");
		}
		else
		{
			SetColor(node, "white");
		}

		// Read by OnTouch; only party membership blocks selection.
		node["can_select"] = !is_not_select;
	}

	DomNode submit_button;
	NodeList sell_values;

	protected override void Update()
	{
		base.Update();

		// Looked up once, on the first Update where the reference is still unset.
		if (!submit_button)
		{
			submit_button = doc.GetElementById("sell-submit");
			sell_values = doc.GetElementsBySelector("#sell-box .sell-value");
		}

		int sell_coin = 0;

		foreach (Status status in add_statuses)
		{
			sell_coin += status.sell_coin;
		}

		((DomText)sell_values[0]).Format(sell_coin);
		((DomText)sell_values[1]).Format(add_statuses.Count);

		// With nothing picked, the button loses its collider so it cannot be touched.
		if (add_statuses.Count == 0)
		{
			submit_button.innerStyles.Add("collider", (StyleValue)StyleValueCollider.Parse(StyleValueCollider.Collider.None));
			submit_button.innerStyles.Add("texture-color", "gray");
		}
		else
		{
			submit_button.innerStyles.Add("collider", (StyleValue)null);
			submit_button.innerStyles.Add("texture-color", "white");
		}
	}

	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		if (node.ContainsKey("character-line"))
		{
			if (node["character"] != null)
			{
				if (!(bool)node["can_select"])
				{
					return true;
				}

				Status status = (Status)node["character"];
				int selected_index = add_statuses.IndexOf(status);

				if (0 <= selected_index)
				{
					add_statuses.Remove(status);
					SetLine(node, (int)node["line-index"], status);
				}
				else
				{
					if (!add_statuses.Contains(status))
					{
						add_statuses.Add(status);
					}

					SetLine(node, (int)node["line-index"], status);
				}
			}

			return true;
		}
		else if (node == submit_button && 0 < add_statuses.Count)
		{
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("売ってよいですか？");
			alert.SetSubmit("売る", Sell);
			alert.SetCancel("キャンセル");
			return true;
		}
		else
		{
			if (base.OnTouch(node, evt))
			{
				return true;
			}

			return false;
		}
	}

	void Sell()
	{
		if (0 < add_statuses.Count)
		{
			int sell = 0;

			// Sums the coins and removes each status from the owned list in one pass; for example,
			// picks worth 100 and 250 add 350 coins.
			foreach (Status status in add_statuses)
			{
				sell += status.sell_coin;
				Data.statuses.Remove(status);
			}

			Data.coin_num += sell;

			//GLog START
			string utc = GLog.Values.utc;
			List<GLog.Values> gvals = new List<GLog.Values>();
			GLog.Values vals = GLog.Values.Hash(new object[] {
					"plus_coin", sell,
					"coin", Data.coin_num,
					"friend" , Data.friend_point,
					"reason", "buy_monster",
				});

			gvals.Add(GLog.Values.Hash(new object[] {
					"type", "economy",
					"vals", vals,
					"time", utc
				}));

			// Adds one character entry per sold status with vec -1, all sharing the economy
			// entry's timestamp.
			foreach (Status status in add_statuses)
			{
				if (status == null)
				{
					continue;
				}

				vals = GLog.Values.Hash(new object[] {
					"code", status.code,
					"no", status.no,
					"exp", status.exp,
					"lv", status.lv,
					"reason", "buy_monster"
				});
				gvals.Add(GLog.Values.Hash(new object[] {
					"type", "character",
					"vec", -1,
					"vals", vals,
					"time", utc
				}));
			}
			//GLog END

			Data.Save();

			//GLog START
			GLog.Values g = new GLog.Values();
			g.path = "log.xml";
			g.Add("logs", gvals);
			g.Send();
			//GLog END

			add_statuses.Clear();
			// Reload redraws the list without the sold monsters and with an empty selection.
			Reload();
		}
	}
}
