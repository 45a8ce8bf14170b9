/*
 * Lists adventures like its base. Each row's note gets the player's rank and damage from
 * ServerData.rankings, or stays empty when no ranking is held for that adventure key.
 * CheckCanStart is always true, so no start condition blocks a row.
 */
using UnityEngine;
using XmlLayout;

public class LayoutRankingAdventureList : LayoutAdventureList {
  protected override void SetLine(DomNode node, int idx, object obj) {
    base.SetLine(node,idx,obj);

    Adventure adv = (Adventure)obj;

    DomText note_text = (DomText)node.GetElementByClassName("note");
    // ランク
    if(ServerData.rankings != null && ServerData.rankings.ContainsKey(adv.adventure_key)) {
      note_text.text = "No."+ServerData.rankings[adv.adventure_key].rank+"   "+ServerData.rankings[adv.adventure_key].val.ToString("#,0")+" ダメージ";
    } else {
      note_text.text = string.Empty;
    }
  }
  protected override bool CheckCanStart(Adventure adventure,DomNode node,TouchSide.Event evt) {
    return true;
  }
}
