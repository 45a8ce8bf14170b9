/*
 * Lists the purchasable crystal packs, buys the one touched, credits the crystals and reports back
 * to whoever opened the shop. OnReady adds a Purchase component whose Init takes OnPurchaseReady
 * and OnPurchased. OnPurchaseReady reverses the item order, records each pack's amount and price,
 * finds the smallest pack covering need_amount and builds the scroll list whose rows SetLine
 * fills. OnTouch starts a purchase, and OnPurchased adds crystals, logs the change, goes back and
 * fires shop_callback. Each callback is cleared once used, so it runs at most once per visit.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;

public class LayoutShopList : LayoutPanel {

  /// <summary>
  /// Crystals the caller still needs; SetLine shows savings messages only when this is above 0.
  /// </summary>
  public int need_amount;
  int item_num;
  /// <summary>
  /// Smallest pack amount that is at least need_amount; stays int.MaxValue if no pack qualifies.
  /// </summary>
  int min_need_amount = int.MaxValue;
  /// <summary>
  /// Pack amount to parsed price; Add throws if two packs share an amount.
  /// </summary>
  Dictionary<int, decimal> need_prices = new Dictionary<int, decimal>();

  protected override void OnLoad() {
    base.OnLoad();
    if (Application.loadedLevelName == "stage") {
      doc.GetElementById("back").innerStyles.Add("existence", "exist");
      doc.GetElementById("center").innerStyles.Add("top", "64");
      doc.innerStyles.Add("additional-order", "74");
    }
  }

  /// <summary>
  /// shop_callback runs after a purchase; cancel_callback runs on back or on a failed item fetch.
  /// </summary>
  public delegate void ShopCallback();
  public ShopCallback shop_callback;
  public ShopCallback cancel_callback;

  protected override void OnReady() {
    // base.OnReady is deferred to OnPurchaseReady, so the list is built only once the items
    // arrive; null items mean the fetch failed.
    Purchase billing = gameObject.AddComponent<Purchase>();
    billing.Init(OnPurchaseReady, OnPurchased);
  }
  void OnPurchaseReady(PurchasableItem[] items) {
    base.OnReady();
    if(items != null) {
      PurchasableItem[] new_items = new PurchasableItem[items.Length];
      item_num = items.Length;
      for(int n = 0 ; n < items.Length; ++n) {
        // Reverses the order, e.g. with 3 items, items[0] lands at new_items[2].
        new_items[items.Length - n - 1] = items[n];
        int new_amount = id2amount(items[n].Id);
        decimal new_price = item2price(items[n]);
        need_prices.Add(new_amount, new_price);
        // E.g. need_amount 1 with packs of 5, 12 and 30 gives min_need_amount 5.
        if(need_amount <= new_amount && new_amount < min_need_amount) min_need_amount = new_amount;
      }
      XmlLayout.DomNode list_box = doc.GetElementByClassName("line-box");
      if(list_box) {
        ScrollList sl = Liner(".line-box", ".line", new_items);
        sl.show_margin = 1f;
      }
    } else {
      ShowError();
    }
  }

  /// <summary>
  /// Drops every character that is neither a word character nor a dot, so "$1,200.50" parses as
  /// 1200.50; missing price text gives 0.
  /// </summary>
  public static decimal item2price(PurchasableItem item) {
    decimal ret = 0;
    string price_text = item.localizedPriceString;
    if(price_text != null) {
      ret = decimal.Parse(Regex.Replace(price_text, @"[^\w\.]", string.Empty));
    }
    return ret;
  }

  /// <summary>
  /// Reads the digits after the final underscore, e.g. "crystal_12" gives 12; an id without that
  /// suffix gives 0.
  /// </summary>
  public static int id2amount(string item_id) {
    Regex reg = new Regex("_(?<amount>[\\d]+)$");
    Match m = reg.Match(item_id);
    if(m.Success) {
      int amount = int.Parse(m.Groups["amount"].Value);
      return amount;
    }
    return 0;
  }

  void OnPurchased(PurchasableItem item, string receipt) {
    if(item != null) {
      int amount = id2amount(item.Id);
      // Items whose id yields no amount are ignored entirely.
      if(amount != 0) {
        Data.crystal_num += amount;

        List<GLog.Values> logs = new List<GLog.Values>();
        GLog.Values vals = GLog.Values.Hash(
          "plus_crystal", amount,
          "crystal", Data.crystal_num,
          "coin", Data.coin_num,
          "friend", Data.friend_point,
          "reason", "shop"
        );
        logs.Add(GLog.Values.Hash( "type", "economy", "vals", vals, "time", GLog.Values.utc ));
        GLog.Values vlog = new GLog.Values();
        vlog.path = "log.xml";
        vlog.Add("logs",logs);
        vlog.Send();

        // Leaves the shop before the callback runs, so the callback acts on the previous panel.
        PanelChoice.Instance.Back();
        if(shop_callback != null) shop_callback();
        shop_callback = null;
        cancel_callback = null;
        GoogleAnalytics.GAEItem gaitem = new GoogleAnalytics.GAEItem();
        gaitem.transaction_id = receipt;
        gaitem.item_code = item.Id;
        gaitem.item_name = item.name;
        gaitem.item_price = item.localizedPriceString;
        gaitem.item_quantity = 1;
        gaitem.currency_code = item.isoCurrencySymbol;
        GoogleAnalytics.Instance.Add(gaitem);
      }
    }
  }

  protected override void SetLine(XmlLayout.DomNode node, int idx, object obj) {
    PurchasableItem item = (PurchasableItem)obj;
    var itemname = (XmlLayout.DomText)node.GetElementByClassName("name");
    itemname.Format(item.localizedTitle);
    var itemnote = (XmlLayout.DomText)node.GetElementByClassName("note");
    itemnote.text = item.localizedDescription;
    var itemprice = (XmlLayout.DomText)node.GetElementByClassName("price");
    itemprice.text = item.localizedPriceString;
    XmlLayout.DomNode msg = node.GetElementByClassName("message");
    // The message compares this pack's crystals per price against the min_need_amount pack.
    if(0 < need_amount) {
      int amount = id2amount(item.Id);
      if(need_amount <= amount) {
        int cond = 0;
        foreach(KeyValuePair<int,decimal> need in need_prices) {
          // Counts packs between min_need_amount and this pack's amount inclusive; a count of 1
          // means this is the minimal pack itself.
          if(min_need_amount <= need.Key && need.Key <= amount) cond++;
        }
        decimal price = item2price(item);
        string msgout = string.Empty;
        // A zero price takes the fallback text and avoids dividing by zero below.
        if(price == 0) {
          cond = 1;
        }
        switch(cond) {
          case 1:
          msgout = "いちおう\nこれでも";
          break;
          default:
          // E.g. minimal pack 5 for 120 and this pack 30 for 600: (30/600)/(5/120) = 1.2, so perof
          // is 20.
          float exp = (((float)amount / (float)price) / ((float)min_need_amount / (float)need_prices[min_need_amount]));
          int perof = Mathf.RoundToInt((exp - 1f) * 100);
          msgout = "約" + perof + "％\nお得です";
          break;
        }
        msg.domText.text = msgout;
      } else {
        msg.Remove();
      }
    } else {
      msg.Remove();
    }

    // Keeps only the icon whose "no" matches; with 8 items, idx 0 gives 8, capped to 6, and idx 7
    // gives 1.
    int result = item_num - idx;
    if(6 < result) result = 6;
    var dices = node.GetElementsByClassName("icon");
    foreach(var dice in dices) {
      if(dice.attributes["no"] != result + string.Empty) dice.Remove();
    }

    // Stored on the row so OnTouch can recover the item.
    node["purchase_item"] = obj;
    node["index"] = idx;
  }


  protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
    if(node["purchase_item"] != null) {
      PurchasableItem item = (PurchasableItem)node["purchase_item"];
      // The outcome arrives later through OnPurchased.
      GetComponent<Purchase>().Buy(item.Id);
      return true;
    }
    if(node.id == "back-button") {
      PanelChoice.Instance.Back();
      // shop_callback is dropped so only the cancel path fires.
      shop_callback = null;
      if(cancel_callback != null) cancel_callback();
      cancel_callback = null;
      return true;
    }
    if(base.OnTouch(node, evt)) return true;
    return false;
  }

  /// <summary>
  /// Shown when no items came back; its button runs the cancel path and leaves the shop.
  /// </summary>
  private void ShowError() {
    var popup = PanelChoice.Instance.CreateAlert();
    popup.SetText("サーバーとの接続に失敗しました。電波状況が悪い場合は、場所を移動したり、しばらく時間をおくなどしてから、再度お試しください。");
    popup.SetSubmit("戻る",
      delegate() {
        shop_callback = null;
        if(cancel_callback != null) cancel_callback();
        cancel_callback = null;
        PanelChoice.Instance.Back();
      }
    );
  }

}
