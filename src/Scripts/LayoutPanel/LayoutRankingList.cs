/*
 * Shows either the top ranking or the ranking around the player for one adventure, chosen by
 * whether the panel was opened from the go-top node. OnReady fetches rankers through
 * ServerData.LoadRanking, or reuses the static cache when the adventure key matches the last load.
 * wait_loaded keeps only the rankers whose mytype matches the mode before listing them. SetLine
 * reports the player's own row through OnSetMy, which my_scroll uses to stop auto-scrolling in the
 * around-player mode. An unaccepted event message also runs anim_event, which presents the reward
 * when the rank qualifies.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutRankingList : LayoutPanel {
  /// <summary>
  /// Shared by all instances: the rankers and key from the last completed load, so a reopened panel
  /// for the same adventure skips the request.
  /// </summary>
  protected static List<ServerData.RankUser> last_rankers = null;
  public static string last_adventure_key = null;

  /// <summary>
  /// -1 means undecided; my_type computes the value on first read.
  /// </summary>
  int _mytype = -1;
  /// <summary>
  /// Row index of the player's own entry, or -1 until SetLine meets it.
  /// </summary>
  int my_stop = -1;

  public override bool back_reload { get { return false; } }

  public Messages.Message message {
    get {
      if(before_node && before_node["message"] != null) {
        return (Messages.Message)before_node["message"];
      }
      return null;
    }
  }
  public virtual Adventure adventure {
    get {
      if(message != null) {
        return message.adventure;
      }
      return (Adventure)before_node["adventure"];
    }
  }
  protected int my_type {
    get {
      if(_mytype == -1) {
        if(before_node) {
          // 0 is the top ranking and 1 the ranking around the player; with no before_node, the
          // around-player view is used.
          _mytype = before_node.id == "go-top" ? 0 : 1;
        } else {
          _mytype = 1;
        }
      }
      return _mytype;
    }
  }

  protected override void OnLoad() {
    base.OnLoad ();

    ((DomText)doc.GetElementById("title-text")).Format(adventure.name);

    // The subtitle copies the label of the current mode's button, that button is removed, and the
    // other one receives the adventure so touching it opens the other mode.
    if(my_type == 0) {
      doc.GetElementById("title-note-text").domText.text = doc.GetElementById("go-top").domText.text;
      doc.GetElementById("go-top").Remove();
      doc.GetElementById("go-my")["adventure"] = adventure;
    } else {
      doc.GetElementById("title-note-text").domText.text = doc.GetElementById("go-my").domText.text;
      doc.GetElementById("go-my").Remove();
      doc.GetElementById("go-top")["adventure"] = adventure;
    }
  }
  protected override void OnReady() {
    DomNode line_box = doc.GetElementByClassName("line-box");
    if(line_box) {
      if(last_adventure_key == Adventure.CreateAdventureKey(adventure.category.group.no,adventure.category.no,adventure.no)) {
        wait_loaded (adventure.category.group.no,adventure.category.no,adventure.no,last_rankers);
      } else {
        ServerData.LoadRanking(adventure.category.group.no,adventure.category.no,adventure.no,wait_loaded);
      }
    }
  }
  protected virtual void GoNext() {
    PanelChoice.Instance.Back ();
  }
  protected void wait_loaded(int group_no,int category_no,int adventure_no,List<ServerData.RankUser> rankers) {
    // base.OnReady runs here rather than in OnReady, so the base ready step waits until rankers
    // arrive.
    base.OnReady ();

    last_adventure_key = Adventure.CreateAdventureKey(adventure.category.group.no,adventure.category.no,adventure.no);
    last_rankers = rankers;

    if(rankers == null || rankers.Count == 0) {
      LayoutAlert al = PanelChoice.Instance.CreateAlert();
      al.SetText("ランキングが取得できませんでした。");
      al.SetSubmit("ＯＫ",delegate() {
        // 戻る
        GoNext();
      });
    } else {
      List<ServerData.RankUser> rrankers = new List<ServerData.RankUser>();
      int mytype = my_type;
      bool cangoback = mytype == 0;

      // The result carries both modes; only entries whose ranking.mytype equals this panel's mode
      // are listed.
      foreach(ServerData.RankUser rank in rankers) {
        if(mytype == rank.ranking.mytype) {
          rrankers.Add(rank);
        }
      }

      if(rrankers.Count == 0) {
        if(mytype == 1) {
          // 周辺ランキングが見つからない
          LayoutAlert al = PanelChoice.Instance.CreateAlert();
          al.SetText("周辺ランキングが\n取得できませんでした。\nTOPランキングを表示します。");
          al.SetSubmit("ＯＫ",delegate() {
            // Falls back by touching go-top, as if the player had chosen the top ranking.
            OnTouch(doc.GetElementById("go-top"),null);
          });
        } else {
          // エラー
          LayoutAlert al = PanelChoice.Instance.CreateAlert();
          al.SetText("TOPランキングが\n取得できませんでした。");
          al.SetSubmit("ＯＫ",delegate() {
            // 戻る
            GoNext();
          });
        }
      } else {
        // ユーザーを並べる
        ScrollList list = Liner(".line-box",".line",rrankers);
        list.show_margin = 1;

        if(message != null && message.is_event && !message.is_accepted) {
          StartCoroutine("anim_event");
        }

        OnWaited();
      }
    }
  }
  IEnumerator anim_event() {
    ServerData.Ranking my_ranking = ServerData.rankings[adventure.adventure_key];
    if(my_ranking == null) {
      yield break;
    }

    // Lower rank numbers are better, so a rank of 3 qualifies against a message rank of 10.
    if(my_ranking.rank <= message.rank) {
      if(message.monster != null) {
        // モンスター画像がなかったらダウンロード
        ServerData.IndividualFiles mimgs = new ServerData.IndividualFiles();
        mimgs.AddMonster(message.monster.no);
        // 0 while loading, 1 on success and 2 on failure; the loop yields one frame at a time
        // until the Load callback sets it.
        int waiting_img = 0;
        mimgs.Load(delegate(bool success) {
          if(success) {
            waiting_img = 1;
          } else {
            waiting_img = 2;
          }
        });

        while(waiting_img == 0) {
          yield return 0;
        }

        if(waiting_img == 2) {
          LayoutAlert al = PanelChoice.Instance.CreateAlert();
          al.SetText("サーバーとの接続に失敗しました。");
          al.SetSubmit("ＯＫ",delegate() {
            // 戻る
            GoNext();
          });
          
          yield break;
        }
      }

      yield return new WaitForSeconds(1);

      string present_str = message.Present();

      LayoutAlert alert = PanelChoice.Instance.CreateAlert();
      alert.SetText("イベント・ランクイン達成！\n\n"+present_str);
      alert.SetSubmit("ＯＫ",delegate() {
      });
    }
  }
  protected virtual void OnWaited() {
    if(my_type == 1) {
      StartCoroutine("my_scroll");
    }
  }
  IEnumerator my_scroll() {
    float stop_y = 0;
    DomNode scroll = doc.GetElementById("list");
    while(true) {
      // Scrolling stops at once when the player's row index is 7 or less; otherwise it goes on
      // until 2 units past the moment the row was found.
      if(my_stop != -1 && my_stop <= 7) {
        break;
      }

      // Scrolls 10 units per second, about 0.17 per frame at 60 frames per second, so the 2-unit
      // tail lasts about 12 frames.
      float diff_y = Time.deltaTime*10;
      stop_y += diff_y;

      ScrollLine(scroll,Vector3.up*diff_y);

      if(my_stop != -1) {
        if(2 < stop_y) {
          break;
        }
      } else {
        // stop_y is reset while the row is unknown, so the tail is counted only after OnSetMy.
        stop_y = 0;
      }

      yield return 0;
    }
  }

  protected virtual void OnSetMy(int idx) {
    my_stop = idx;
  }

  protected override void SetLine(DomNode node, int idx, object obj) {
    ServerData.RankUser rank = (ServerData.RankUser)obj;

    DomText name_text = (DomText)node.GetElementByClassName("name");
    name_text.text = rank.name;

    if(!rank.is_friend) {
      // 友達アイコンがない場合
      node.GetElementByClassName("friend").Remove();
    }

    DomNode rank_text_node = node.GetElementByClassName("rank");

    // Ranks 1 to 3 keep only their own icon; other ranks lose all three icons and show No.
    // followed by the number.
    if(rank.ranking.rank == 1) {
      node.GetElementByClassName("top2-icon").Remove();
      node.GetElementByClassName("top3-icon").Remove();
    } else if(rank.ranking.rank == 2) {
      node.GetElementByClassName("top1-icon").Remove();
      node.GetElementByClassName("top3-icon").Remove();
    } else if(rank.ranking.rank == 3) {
      node.GetElementByClassName("top1-icon").Remove();
      node.GetElementByClassName("top2-icon").Remove();
    } else {
      node.GetElementByClassName("top1-icon").Remove();
      node.GetElementByClassName("top2-icon").Remove();
      node.GetElementByClassName("top3-icon").Remove();
      if(rank_text_node) {
        rank_text_node.domText.text = "No."+rank.ranking.rank;
      }
    }

    DomNode val_text_node = node.GetElementByClassName("val");
    if(val_text_node) {
      val_text_node.domText.Format(rank.ranking.val);
    }

    // The row whose uid matches GLog.uid shows its message node and reports its index.
    if(rank.uid == GLog.uid) {
      node.GetElementByClassName("message").innerStyles.Add("existence","exist");
      OnSetMy(idx);
    }

    node["user"] = rank;
  }
  protected override bool OnTouch(DomNode node,TouchSide.Event evt) {
    bool b = base.OnTouch(node,evt);

    string href = node.attributes["href"];

    // After the base handling, a link to another ranking list removes this panel from PanelChoice.
    if(href == "ranking-list") {
      PanelChoice.Instance.Remove(this);
    }

    return b;

  }
}
