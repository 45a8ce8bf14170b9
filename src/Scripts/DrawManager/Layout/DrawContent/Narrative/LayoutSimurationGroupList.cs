/*
 * Lists adventure groups newest first, and on a touch rebuilds save data as if every adventure up
 * to that group had been cleared. The run resets Data, then walks each group, category and
 * adventure, adding experience, coins, random captures and friend points. It then marks the
 * tutorial finished, saves and loads the title.
 */
using UnityEngine;
using System.Collections.Generic;

public class LayoutSimurationGroupList : LayoutPanel {

  protected override void OnReady() {
		base.OnReady();
    XmlLayout.DomNode list_box = doc.GetElementByClassName("line-box");
    if(list_box) {
      List<AdventureGroup> list = new List<AdventureGroup>();
      // Takes groups 1 to 6 at most, stopping at the first whose hash is null.
      for(int n = 1 ; n < 7 ; ++n) {
        AdventureGroup group = new AdventureGroup(n);
        if(group.hash == null) break;
        list.Add(group);
      }
      List<AdventureGroup> new_list = new List<AdventureGroup>();
      for(int n = list.Count - 1 ; 0 <= n ; --n) {
        new_list.Add(list[n]);
      }
      ScrollList sl = Liner(".line-box", ".line", new_list);
      sl.show_margin = 1f;
    }
  }

  protected override void SetLine(XmlLayout.DomNode node, int idx, object obj) {
    AdventureGroup group = (AdventureGroup)obj;
    var name = (XmlLayout.DomText)node.GetElementByClassName("name");
    name.text = group.name;
    XmlLayout.DomNode plus_node = node.GetElementByClassName("plus");
    if(plus_node) {
      plus_node.domText.text = ServerData.TermText(group.term_hash);
    }
    XmlLayout.DomNode limit_node = node.GetElementByClassName("limit");
    if(limit_node) {
      limit_node.domText.text = ServerData.LimitText(group.limit_time);
    }
    XmlLayout.DomNode new_node = node.GetElementByClassName("new");
    XmlLayout.DomNode clear_node = node.GetElementByClassName("clear");
    // The "new" badge is removed once a group is played or cleared; the "clear" badge stays only
    // when cleared.
    if(group.Cleard || group.Played) {
      new_node.Remove();
    }
    if(!group.Cleard) {
      clear_node.Remove();
    }
    node["adventure_group"] = group;
  }

  protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt) {
    if(node["adventure_group"] != null) {
      AdventureGroup group = (AdventureGroup)node["adventure_group"];
      // Wipes current data first, then adds the tutorial capsule as the first status.
      Data.Reset();
      Data.statuses.Add(Tutorial.Instance.Capsule());
      for(int n = 1; n <= group.no; ++n) {
        AdventureGroup buff_group = new AdventureGroup(n);
        Debug.Log("SIMURATE GROUP:" + buff_group.no + ", " + buff_group.name);
        int last_category_no = 0;
        // Re-reads the list after each pass and takes its last entry; the loop ends when that
        // entry's number repeats from the previous pass.
        while(true){
          var category_lst = AdventureCategory.GetAdventureCategorys(buff_group);
          AdventureCategory category = category_lst[category_lst.Count - 1];
          if(category.no == last_category_no)break;
          last_category_no = category.no;
          Debug.Log("SIMURATE CATEGORY:" + category.no + ", " + category.name);
          int last_adventure_no = 0;
          while(true){
            var adventure_lst = Adventure.GetAdventures( category );
            Adventure adventure = adventure_lst[adventure_lst.Count - 1];
            if(adventure.no == last_adventure_no)break;
            last_adventure_no = adventure.no;
            Data.player.StartAdventure();
            foreach(var dungeon in Dungeon.MakeDungeons(adventure)) {
              foreach(var monster in dungeon.monsters) {
                Data.player.vexp += monster.enemy_exp;
                Data.coin_num += monster.bonus_coin;
                // sper is a percent chance; a captured monster becomes an ally with a fifth of its
                // exp.
                if(Random.Range(0f,100f) < monster.sper){
                  monster.EnemyMode(false);
                  monster.exp /= 5;
                  monster.ClearLocalHookStatus();
                  Data.statuses.Add(monster);
                }
              }
            }
            // Fractional exp rounds up, e.g. vexp 12.3 adds 13.
            Data.player.exp += Mathf.CeilToInt(Data.player.vexp);
            Data.friend_point += 5;
            adventure.SetClear(1);
          }
        }
      }
      Tutorial.Instance.seek = Tutorial.SeekNo.Finish;
      Data.Save();
			LayoutLoading.Instance.Show("title");
      return true;
    }
    return base.OnTouch(node, evt);
  }
}
