/*
 * Shows the adventures of the category held in before_node as a scrolling list and starts one when
 * a line is touched. OnReady fills the title, builds the list in reverse order through Liner and
 * passes the category on to the ranking button. SetLine fills each line and stores its adventure
 * on the line node. OnTouch runs CheckCanStart on that stored adventure, and only a true result
 * lets the base touch handling go on.
 */
using UnityEngine;
using System.Collections.Generic;

// Adventure list panel

public class LayoutAdventureList : LayoutPanel
{
	// reload layout when back
	public override bool back_reload{ get{ return false; } }
	
	// animation type
	public override int animate_type{ get{ return AnimateType.None; } }

	// Callback when loading is finished
	protected override void OnReady()
	{
		base.OnReady();
		
		// Clears the adventure held in Data; CheckCanStart sets one again with Data.SetAdventure
		// once a line passes both stamina checks.
		Data.UnsetAdventure();
		
		// set title text
		{
			XmlLayout.DomText dom_text = (XmlLayout.DomText)doc.GetElementById("title-text");
			dom_text.Format(((AdventureCategory)before_node["adventure_category"]).name);
		}
		
		// line-box
		XmlLayout.DomNode line_box = doc.GetElementByClassName("line-box");
		if(line_box){
			List<Adventure> data_list = null;
			
			// adventures
			{
				AdventureCategory adventure_category = (AdventureCategory)before_node["adventure_category"];
				// Server categories get their adventures from ServerAdventure, all others from
				// Adventure.
				if(adventure_category is ServerAdventureCategory){
					data_list = ServerAdventure.GetAdventures((ServerAdventureCategory)before_node["adventure_category"]);
				}else{
					data_list = Adventure.GetAdventures((AdventureCategory)before_node["adventure_category"]);
				}
				
				List<Adventure> pic_list = new List<Adventure>();
				// Copies the list back to front, so [A, B, C] is shown as C, B, A.
				for(int idx = data_list.Count-1; 0 <= idx; idx--){
					pic_list.Add(data_list[idx]);
				}
				
				ScrollList scroll_list = Liner(".line-box", ".line", pic_list);
				scroll_list.show_margin = 1.0f;
			}
		}
		
		// go ranking btn
		XmlLayout.DomNode go_ranking = doc.GetElementById("go-ranking");
		if(go_ranking){
			// The ranking button node carries the same category this panel was opened with.
			go_ranking["adventure_category"] = before_node["adventure_category"];
		}
	}
	
	// set line values
	protected override void SetLine(XmlLayout.DomNode node, int idx, object obj){
		Adventure adventure = (Adventure)obj;
		
		XmlLayout.DomText name = (XmlLayout.DomText)node.GetElementByClassName("name");
		name.text = adventure.name;
		
		XmlLayout.DomNode plus = node.GetElementByClassName("plus");
		if(plus){
			plus.domText.text = ServerData.TermText(adventure.term_hash);
		}
		
		XmlLayout.DomNode limit = node.GetElementByClassName("limit");
		if(limit){
			limit.domText.text = ServerData.LimitText(adventure.limit_time);
		}
		
		XmlLayout.DomNode mark_new = node.GetElementByClassName("new");
		XmlLayout.DomNode mark_clear = node.GetElementByClassName("clear");
		// The new mark stays only for an adventure neither cleared nor played; the clear mark
		// stays only once it is cleared.
		if(adventure.Cleard || adventure.Played){
			mark_new.Remove();
		}
		if(!adventure.Cleard){
			mark_clear.Remove();
		}
		
		// stamina
		XmlLayout.DomNode stamina = node.GetElementByClassName("stamina");
		if(stamina){
			stamina.domText.text = "スタミナ "+adventure.stamina.ToString("#,0");
		}
		
		// level
		XmlLayout.DomText lv = (XmlLayout.DomText)node.GetElementByClassName("lv");
		lv.text = "Lv."+adventure.monster_lv.ToString("#,0");
		
		// note
		XmlLayout.DomText note = (XmlLayout.DomText)node.GetElementByClassName("note");
		// Turns each literal backslash-n pair in the stored note into a real line break.
		note.text = adventure.hash["note"].Replace("\\n","\n");
		
		// enable touch
		node["adventure"] = adventure;
	}
	
	// touch event
	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
	{
		// Only nodes filled by SetLine carry an adventure; other nodes skip the stamina checks.
		if(node["adventure"] != null){
			if(!CheckCanStart((Adventure)node["adventure"], node, evt)){
				return false;
			}
		}
		
		if(base.OnTouch(node, evt)){
			return true;
		}

		return false;		
	}
	
	// start adventure
	protected virtual bool CheckCanStart(Adventure adventure, XmlLayout.DomNode node, TouchSide.Event evt)
	{
		// A cost above the maximum stamina cannot be paid at all, so this alert only offers OK; a
		// cost above the current stamina alone offers recovery below.
		if(Data.player.max_stamina < adventure.stamina){
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			
			alert.SetText("冒険に必要なスタミナが足りません。\n\nランクを上げて最大スタミナを増やしてから選んでください。");
			alert.SetSubmit("OK", ()=>{});
			
			return false;
		}

		if(Data.player.stamina < adventure.stamina){
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			
			alert.SetText("冒険に必要なスタミナが足りません。\n\nクリスタルを1つ使用してスタミナを回復しますか？");
			// When the shop callback runs, the same touch is replayed through OnTouch, so these
			// checks run again.
			alert.SetSubmit("回復する", ()=>{ LayoutShopMenu.CureStamina(new LayoutShopMenu.ShopMenuCallback(()=>{
					OnTouch(node, evt);
				})); });
			alert.SetCancel("しない", null);
			
			return false;
		}
		
		Data.SetAdventure(adventure);
		
		// During the tutorial the first party is chosen, the cost is reserved and the stage is
		// loaded right here.
		if(Tutorial.Instance.is_tutorial){
			Data.SetPlayParty(0);
			Data.player.reserve_stamina = adventure.stamina;
			Tutorial.Instance.Finish();
			LayoutLoading.Instance.Show("stage");
		}
		
		return true;
	}
}
