/*
 * Shows the party about to be played together with a chosen helper, and starts the adventure from
 * it. OnLoad sets Data.party from the current party index and attaches the helper read from
 * before_node before the base draw runs, so the drawn slots and totals include the helper.
 * Starting requires at least one member and a cost within the player's maximum; otherwise an alert
 * offers the party panel.
 */
using UnityEngine;
using XmlLayout;

public class LayoutPartyHelper : LayoutParty {
  Status _helper_character;
  ServerData.OtherUser _helper;
  Status old_status;

  protected override Party party { get { return Data.party; } }

  public Status helper_character {
    get {
      // Read once from before_node's monster child and cached; it stays null when no helper was
      // chosen.
      if(_helper_character == null && before_node && before_node.GetElementByClassName("monster")) {
        _helper_character = (Status)before_node.GetElementByClassName("monster")["character"];
      }

      return _helper_character;
    }
  }
  public ServerData.OtherUser helper {
    get {
      if(_helper == null && before_node) {
        _helper = (ServerData.OtherUser)before_node["user"];
      }
      return _helper;
    }
  }
  protected override bool draggable { get { return false; } }



  protected override void OnLoad() {
    // 助っ人を一時的にいれる
    Data.SetPlayParty(party_idx);
    Data.party.helper = helper;
    Data.party.helper_character = helper_character;

    base.OnLoad ();
  }
  protected override bool OnTouch(DomNode node, TouchSide.Event evt) {
    if(base.OnTouch (node, evt)) {
      return true;
    }

    if(node.id == "go-adventure") {
      if(CheckCanStart(node,evt)) {
        Data.player.reserve_stamina = Data.adventure.stamina;
        foreach(int no in Data.adventure.AllMonsterNos()) {
          LayoutLoading.Instance.AddMonsterNo(no);
        }
        LayoutLoading.Instance.Show("stage");
      }
      return true;
    }

    // Plain taps on character nodes open the character detail just as a long press does.
    if(node["character"] != null) {
      return OnLongDown(node, evt);
    }

    return false;
  }
  protected override void DrawCharacters () {
    base.DrawCharacters ();
    DomNode friend_skill_node = doc.GetElementById("friend-skill");
    if(friend_skill_node) {
      DomNode title_node = friend_skill_node.GetElementByClassName("skill-title");
      DomNode note_node = friend_skill_node.GetElementByClassName("skill-note");

      if(helper_character != null) {
        // A helper who is not a friend leaves the friend skill texts unchanged, matching the base
        // draw, which creates the helper's skill object only for friends.
        if(helper.is_friend) {
          title_node.domText.text = helper_character.passive_skill.name;
          note_node.domText.text = helper_character.passive_skill.note;
        }
      } else {
        title_node.domText.text = string.Empty;
        note_node.domText.text = "<color=red>助っ人は選択されていません</color>";
      }
    }
  }

  // 開始できる状態か
  bool CheckCanStart(DomNode node,TouchSide.Event evt) {
    bool has_member = false;
    // Only the first CHARACTER_NUM slots are checked for a member.
    for(int i = 0 ; i < Party.CHARACTER_NUM ; i++) {
      if(party[i] != null) {
        has_member = true;
        break;
      }
    }

    if(!has_member) {
      // パーティー編成へ
      LayoutAlert al = PanelChoice.Instance.CreateAlert();
      al.SetText("パーティーに、モンスターが参加していません。\n\nパーティーを選択しましょう。");
      al.SetSubmit("選択する",delegate() {
        LayoutPanel st = PanelChoice.Instance.Create("party");
        if(st) {
          PanelChoice.Instance.ChangeCurrent(st);
        }
      });

      return false;
    }

    // Uses pcost, the same modified cost that LayoutParty.Update compares with max_cost.
    if(Data.player.max_cost < party.pcost) {
      LayoutAlert al = PanelChoice.Instance.CreateAlert();
      al.SetText("パーティーの合計コストが\nオーバーしています。\n\n<height=75%>コストの低いモンスターに変えてください。\nランクが上がれば合計コストの最大は増えるよ。</height>");
      al.SetSubmit("選択する",delegate() {
        LayoutPanel st = PanelChoice.Instance.Create("party");
        if(st) {
          PanelChoice.Instance.ChangeCurrent(st);
        }
      });

      return false;
    }

    return true;
  }
}
