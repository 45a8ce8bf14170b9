/*
 * Shop menu that hides reward entries the reward service does not allow and routes touches to
 * reward offers or to confirmations for spending a crystal. CureStamina and AddMaxMonsterBoxNum
 * each spend one crystal, save and log the change. When no crystal is left, they offer the shop
 * list, set need_amount to 1 and install a shop_callback that retries the same action with the
 * same callback after a purchase.
 */
using UnityEngine;
using System.Collections.Generic;

public class LayoutShopMenu : LayoutMenu {
	
	protected override void OnLoad() {
		base.OnLoad();
		// An id such as "tapjoy-reward" is checked as "tapjoy"; nodes without an id are always
		// kept.
		foreach(var node in doc.GetElementsByClassName("reward")){
			if(string.IsNullOrEmpty(node.id))
				continue;
			string rwd_id = node.id.Replace("-reward", string.Empty);
			if(!Reward.Instance.CanVisibleRwd(rwd_id)) node.Remove();
		}
		
	}

	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
    if(node.id == "appc-reward") {
      Reward.Instance.OpenAppcReward("rew_crystal_1");
      return true;
    } else if(node.id == "appdriver-reward") {
			Reward.Instance.OpenAppDRwd();
			return true;
		} else if(node.id == "tapjoy-reward") {
			Reward.Instance.OpenTapJoyReward();
			return true;
    } else if(node.id == "cure-stamina") {
      // The crystal is spent only through the confirm button; cancel closes with no handler.
      var popup = PanelChoice.Instance.CreateAlert();
      popup.SetText("クリスタルを1つ使用して\nスタミナを回復しますか？");
      popup.SetSubmit("回復する", delegate (){
        CureStamina();
      });
      popup.SetCancel("しない", null);
      return true;
    } else if(node.id == "add-monsterbox") {
      var popup = PanelChoice.Instance.CreateAlert();
      popup.SetText("クリスタルを1つ使用して\nモンスターボックスを5匹分、\n拡張しますか？");
      popup.SetSubmit("拡張する", delegate (){
        AddMaxMonsterBoxNum();
      });
      popup.SetCancel("しない", null);
      return true;
    }
		return base.OnTouch(node, evt);
	}

	public delegate void ShopMenuCallback();

	public static void CureStamina(ShopMenuCallback cured_callback = null) {
    if(1 <= Data.crystal_num) {
      // Kept so the log records the gain as max_stamina minus the old value, e.g. 30 - 12 = 18.
      int old_stamina = Data.player.stamina;
      Data.player.AllCureStamina();
      Data.crystal_num--;
      Data.Save();
      List<GLog.Values> logs = new List<GLog.Values>();
      GLog.Values vals = GLog.Values.Hash(
        "plus_crystal", -1,
        "crystal", Data.crystal_num,
			  "plus_stamina", Data.player.max_stamina - old_stamina,
        "stamina", Data.player.max_stamina,
        "friend", Data.friend_point,
        "reason", "cure_stamina"
      );
      logs.Add(GLog.Values.Hash( "type", "economy", "vals", vals, "time", GLog.Values.utc ));
      GLog.Values vlog = new GLog.Values();
      vlog.path = "log.xml";
      vlog.Add("logs",logs);
      vlog.Send();
      // cured_callback runs only on the success path, including after a shop retry.
      if(cured_callback != null) cured_callback();
    } else {
      LayoutShopList shop = null;
      var popup = PanelChoice.Instance.CreateAlert();
      popup.SetText("クリスタルが足りません。\nショップでクリスタルを購入しましょう。");
      popup.SetSubmit("ショップへ", delegate(){
        // If the retry still finds no crystal, the same alert appears again.
        shop = GoShop();
        shop.need_amount = 1;
        shop.shop_callback = delegate(){
          CureStamina(cured_callback);
        };
      });
    }
	}

	/// <summary>
	/// Follows the same spend, save, log and retry pattern as CureStamina.
	/// </summary>
	public static void AddMaxMonsterBoxNum(ShopMenuCallback add_callback = null) {
    if(1 <= Data.crystal_num) {
      Data.player.AddMaxMonsterBoxNum();
      Data.crystal_num--;
      Data.Save();
      List<GLog.Values> logs = new List<GLog.Values>();
      GLog.Values vals = GLog.Values.Hash(
        "plus_crystal", -1,
        "crystal", Data.crystal_num,
        "friend", Data.friend_point,
        "monster_box", Data.player.max_monster_box_num,
        "reason", "add_monsterbox"
      );
      logs.Add(GLog.Values.Hash( "type", "economy", "vals", vals, "time", GLog.Values.utc ));
      GLog.Values vlog = new GLog.Values();
      vlog.path = "log.xml";
      vlog.Add("logs",logs);
      vlog.Send();
      if(add_callback != null) add_callback();
    } else {
      LayoutShopList shop = null;
      var popup = PanelChoice.Instance.CreateAlert();
      popup.SetText("クリスタルが足りません。\nショップでクリスタルを購入しましょう。");
      popup.SetSubmit("ショップへ", delegate(){
        shop = GoShop();
        shop.need_amount = 1;
        shop.shop_callback = delegate(){
            AddMaxMonsterBoxNum(add_callback);
        };
      });
    }
	}

	public static LayoutShopList GoShop() {
		LayoutPanel shopobj = PanelChoice.Instance.Create("shop-list");
		PanelChoice.Instance.ChangeCurrent(shopobj);
		// The cast throws if the "shop-list" panel is not a LayoutShopList.
		return (LayoutShopList)shopobj;
	}

}
