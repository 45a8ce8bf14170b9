/*
 * Lists crystal-to-coin exchange offers and performs the exchange. Offers come from coins.txt
 * saved under serverterms when present, otherwise from the default_coins resource. Each row
 * carries its ResourceHash, and touching a row asks for confirmation before ChangeCoin. ChangeCoin
 * either spends crystals for coins, saves and sends an economy log, or leads to the shop and
 * retries itself after a purchase.
 */
using UnityEngine;
using System.Collections.Generic;
using XmlLayout;

public class LayoutShopCoinList : LayoutPanel {
  protected override void OnLoad() {
    base.OnLoad();

    // In the stage scene, the list shows a back button, moves center down to 64 and raises its
    // order by 24.
    if(Application.loadedLevelName == "stage") {
      doc.GetElementById("back").innerStyles.Add("existence","exist");
      doc.GetElementById("center").innerStyles.Add("top","64");
      doc.innerStyles.Add("additional-order","24");
    }
  }

  protected override void OnReady() {
    base.OnReady();

    ResourceStrings strings = null;

    string str = (string)SavePath.DeSerialize("coins.txt","serverterms");
    // 読み込み
    if(str != null) {
      strings = ResourceStrings.Parse(str);
    } else {
      strings = new ResourceStrings("default_coins");
    }

    DomNode line_box = doc.GetElementByClassName("line-box");
    if(line_box) {
      LayoutPanel.ScrollList list = Liner(".line-box",".line",strings);
      list.show_margin = 1;
    }
  }
  protected override void SetLine(DomNode node, int idx, object obj) {
    ResourceHash hash = (ResourceHash)obj;

    DomText name_text = (DomText)node.GetElementByClassName("name");
    name_text.text = hash["name"];

    DomText note_text = (DomText)node.GetElementByClassName("note");
    note_text.text = hash["note"];

    DomText price_text = (DomText)node.GetElementByClassName("price");
    price_text.Format(hash["crystal"]);

    // OnTouch uses the stored hash to tell offer rows from other nodes.
    node["hash"] = obj;
    node["index"] = idx;
  }
  protected override bool OnTouch(DomNode node,TouchSide.Event evt) {
    if(node["hash"] != null) {
      ResourceHash hash = (ResourceHash)node["hash"];
      LayoutAlert al = PanelChoice.Instance.CreateAlert();
      al.SetText("クリスタル{0:#,0}個を、コイン{1:#,0}枚と交換しますか？",hash.Int("crystal"),hash.Int("coin"));
      al.SetSubmit("交換する",delegate() {
        ChangeCoin ((ResourceHash)node["hash"]);
      });
      al.SetCancel("しない",null);

      return true;
    }

    if(base.OnTouch(node,evt)) {
      return true;
    }

    return false;
  }
  public static void ChangeCoin(ResourceHash hash) {
    // Example: an offer of 5 crystals for 100 coins, with 7 crystals held, leaves 2 crystals and
    // adds 100 coins, and the log records plus_crystal -5 and plus_coin 100. With fewer crystals
    // than the price, the balances are not touched.
    if(hash.Int("crystal") <= Data.crystal_num) {
      Data.coin_num += hash.Int("coin");
      Data.crystal_num -= hash.Int("crystal");

      // Saved before the log is sent, and the log carries the balances after the exchange.
      Data.Save();

      // アイテム購入ログ
      List<GLog.Values> logs = new List<GLog.Values>();
      GLog.Values vals = GLog.Values.Hash(
        "plus_crystal"  , -hash.Int("crystal"),
        "crystal"       , Data.crystal_num,
        "plus_coin"     , hash.Int("coin"),
        "coin"          , Data.coin_num,
        "friend"        , Data.friend_point,
        "reason"        , "change_coin"
      );
      logs.Add(GLog.Values.Hash(
        "type"    ,"economy",
        "vals"    ,vals,
        "time"    ,GLog.Values.utc
      ));

      GLog.Values gvals = new GLog.Values();
      gvals.path = "log.xml";
      gvals.Add("logs",logs);
      gvals.Send ();
    } else {
      // クリスタル購入誘導
      LayoutShopList shop = null;

      LayoutAlert al = PanelChoice.Instance.CreateAlert();
      al.SetText("クリスタルが足りません。ショップでクリスタルを購入しましょう。");
      al.SetSubmit("ショップへ",delegate() {
        shop = LayoutShopMenu.GoShop();
        // The shop gets the crystal amount needed, and its callback calls ChangeCoin again, so the
        // balance is checked again after buying.
        shop.need_amount = hash.Int("crystal");
        shop.shop_callback = delegate() {
          ChangeCoin(hash);
        };
      });
    }
  }
}
