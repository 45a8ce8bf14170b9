/*
 * Runs a scripted, step-by-step tutorial in which the persisted seek value chooses which hint
 * panel, cursor, pointing finger and touch filter are active, first inside the opening battle
 * stage and then across the menus after it. Two coroutines, stage and periphery, poll every frame
 * and run one step's setup whenever next_seek is raised. NextSeek moves to the following step, and
 * it is called from panel submit callbacks, touch filters, helper coroutines and other code
 * through the public method. Each step clears TouchDirector's enebles delegate and adds a filter,
 * so the filter in force always belongs to the current step.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// チュートリアル
/// </summary>
public class Tutorial : MonoBehaviour
{
  /// <summary>
  /// Steps are ordered by their numeric values. NextSeek adds 1, Check and StartPeriphery compare
  /// values, and the value is saved as an int. Inserting or reordering members therefore shifts
  /// saved progress and every range test below.
  /// </summary>
  public enum SeekNo {
    None,
    Welcome,
    Welcome2,
    Touch1,
    Charas,
    Shuffle,
    Timer,
    Touch2,
    CharacterAttackWait,
    CharacterAttack,
    MonsterAttackWait,
    MonsterAttackWait2,
    MonsterAttackWait3,
    MonsterAttackWait4,
    HP1,
    HP2,
    Again,
    Touch3,
    Egg1,
    Egg2,
    BossWait,
    Boss,
    Touch4,
    Askill1,
    Askill2,
    Askill3,
    Askill4,
    Askill5,
    Askill6,
    Touch5,
    PStart,
    Name1,
    Name2,
    PStart2,
    PowerUpMenu1,
    PowerUpList,
    PowerUpList2,
    PowerUpList3,
    PowerUpList4,
    PowerUpList5,
    PowerUpList6,
    PowerUpList7,
    Capsule1,
    Capsule2,
    Capsule3,
    Capsule4,
    Capsule5,
    Capsule6,
    Team1,
    Team2,
    Team3,
    Team4,
    Adventure1,
    Adventure2,
    Adventure3,
    Adventure4,
    Adventure5,
    Adventure6,
    Finish,
  };

  /// <summary>
  /// Becomes true after the first read of seek has loaded the saved step, so the save store is read
  /// at most once.
  /// </summary>
  bool seek_loaded;
  SeekNo _seek;
  /// <summary>
  /// The getter loads the "Tutorial" entry on first use and falls back to None when nothing is
  /// stored. The setter writes to storage only when the value differs from the backing field.
  /// </summary>
  public SeekNo seek {
    get {
      if (! seek_loaded) {
        object o = SavePath.DeSerialize("Tutorial");
        if (o != null) {
          // The stored object is unboxed as an int and then cast to the enum. For example, a
          // stored 3 becomes Touch1, counting None as 0.
          _seek = (SeekNo)(int)o;
        } else {
          _seek = SeekNo.None;
        }
        seek_loaded = true;
      }
      return _seek;
    }
    set {
      // The comparison uses the field, not the property, so assigning the step that is already
      // current does not write again.
      SeekNo old = _seek;
      _seek = value;
      if (old != _seek) {
        SavePath.Serialize("Tutorial", _seek);
      }
    }
  }
  
  /// <summary>
  /// Singleton reference assigned in Awake; Instance returns null until this component has woken.
  /// </summary>
  static Tutorial me = null;
  public static Tutorial Instance {
    get { return me; }
  }
	/// <summary>
	/// Built lazily from the fixed constructor arguments shown. GoTutorial depends on
	/// is_firstcleared having created it.
	/// </summary>
	Adventure first_adventure;
  /// <summary>
  /// Always constructs first_adventure first, then reports true when the tutorial is marked Finish
  /// or when that adventure reports Cleard.
  /// </summary>
  public bool is_firstcleared {
    get {
      if (first_adventure == null) {
        first_adventure = new Adventure(new AdventureCategory(new AdventureGroup(1), 1), 1);
      }
      if (seek == SeekNo.Finish) {
        return true;
      }
      return first_adventure.Cleard;
    }
  }

	Adventure second_adventure;
  /// <summary>
  /// Returns false once the step is Finish. If the second adventure reports Cleard, it calls
  /// Finish, which saves Finish, so reading this property can write the save store. Otherwise it
  /// returns true.
  /// </summary>
  public bool is_tutorial {
    get {
      if (seek == SeekNo.Finish) return false;
      if (second_adventure == null) {
        second_adventure = new Adventure(new AdventureCategory(new AdventureGroup(1), 1), 2);
      }
      if (second_adventure.Cleard) {
        Finish();
        return false;
      }
      return true;
    }
  }
  
	/// <summary>
	/// Set true while a panel waits for the player to confirm and false when the player is meant to
	/// act. Only this class can set it.
	/// </summary>
	public bool is_tutorial_pause {
	  get;
	  private set;
	}

	/// <summary>
	/// True only on the five steps named Touch1 to Touch5; every other step, None and Finish
	/// included, gives false.
	/// </summary>
	public bool is_touch_tutorial {
	  get {
	    switch (seek) {
	    case SeekNo.Touch1:
	    case SeekNo.Touch2:
	    case SeekNo.Touch3:
	    case SeekNo.Touch4:
	    case SeekNo.Touch5:
	      return true;
	    default:
        return false;
	    }
	  }
	}
	
	/// <summary>
	/// Starts true in Awake. Touch1, Egg1 and Askill1 clear it, and Touch2, Touch4 and Touch5 set
	/// it again.
	/// </summary>
	public bool can_puzzletimer {
	  get;
	  private set;
	}
  
  /// <summary>
  /// Reading is_firstcleared also creates first_adventure, so the adventure passed to
  /// Data.SetAdventure exists. Nothing happens once the first adventure is cleared or the tutorial
  /// is finished.
  /// </summary>
  public void GoTutorial() {
    if (! is_firstcleared) {
      Data.SetPlayParty(0);
      Data.SetAdventure(first_adventure);
      LayoutLoading.Instance.Show("stage");
    }
  }
  
  /// <summary>
  /// The four steps listed are the same resume points that StartPeriphery chooses between.
  /// </summary>
  SeekNo[] p_point_nos = new SeekNo[] {
    SeekNo.PStart,
    SeekNo.Capsule1,
    SeekNo.Team1,
    SeekNo.Adventure1,
  };
  
  /// <summary>
  /// True when the current step comes strictly before seek_no. For example, with seek at Touch2,
  /// Check(Boss) is true and Check(Touch2) is false.
  /// </summary>
  public bool Check(SeekNo seek_no) {
    return ((int)seek < (int)seek_no);
  }
  
  /// <summary>
  /// Registers the singleton and lets the puzzle timer run until a tutorial step turns it off.
  /// </summary>
  void Awake() {
		me = this;
		can_puzzletimer = true;
  }
  
	/// <summary>
	/// Always restarts at Welcome, whatever step was saved. next_seek starts true, so the
	/// coroutine's first frame runs the Welcome setup.
	/// </summary>
	public void StartStage() {
	  seek = SeekNo.Welcome;
	  is_tutorial_pause = false;
	  StartCoroutine("stage");
	}
	
	/// <summary>
	/// Raised by NextSeek or by a direct jump. Each coroutine clears it before running a step, so a
	/// step's setup runs once per advance. Its initial value of true makes the first poll handle
	/// the starting step.
	/// </summary>
	bool next_seek = true;
	/// <summary>
	/// Advances through the property, which saves the new step. It raises the flag so the running
	/// coroutine handles the step on its next frame, and queues an analytics screen entry titled
	/// with the prefix plus the enum name. For example, Touch1 becomes Charas.
	/// </summary>
	public void NextSeek() {
	  seek = seek + 1;
	  next_seek = true;
	  GoogleAnalytics.GAScreen ga = new GoogleAnalytics.GAScreen();
	  ga.title = "チュートリアル:" + seek;
	  GoogleAnalytics.Instance.Add(ga);
	}
	
	/// <summary>
	/// Acts only during Touch3, moving the tutorial to Egg1; calls on any other step are ignored.
	/// </summary>
	public void AddEgg() {
	  if (seek == SeekNo.Touch3) {
	    NextSeek();
	  }
	}
	
	/// <summary>
	/// The hint panel currently shown. other_cancel_event compares touches against its
	/// back_touch_side.
	/// </summary>
	LayoutTutorial panel;
	/// <summary>
	/// Filled by check_askill with a character panel whose can_askill is true. Askill2 and Askill4
	/// aim the cursor at it.
	/// </summary>
	CharacterPanel askill_cpanel;
	
	/// <summary>
	/// Each frame, if the flag is raised, it runs the setup for the current step. Steps that call
	/// SetSubmit wait for the player to confirm. The others wait for a touch filter, AddEgg, a
	/// helper coroutine or an outside NextSeek call. Steps without a case here, including every
	/// periphery step, do nothing.
	/// </summary>
	IEnumerator stage() {
	  while (true) {
	    if (next_seek) {
	      next_seek = false;
	      switch (seek) {
	      case SeekNo.Welcome:
	        // Adds a filter without clearing first, so filters registered earlier stay in place
	        // for this step.
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = true;
	        panel = CreatePanel("<height=130%><color=turquoise>ぷにぷにバトラーズ</color>の世界へ</height>\n\n<height=180%><color=yellow>ようこそ!!</color></height>");
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.Welcome2:
	        is_tutorial_pause = true;
	        panel = CreatePanel("<height=150%>このゲームは、\nとっても</height><color=skyblue><height=180%>簡単</height></color>だよ\n\nIt's so easy!");
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
        // The timer is stopped so the player can trace balls without the turn ending. Only touches
        // on the shake node pass the filter check in this step.
        case SeekNo.Touch1:
          is_tutorial_pause = false;
          can_puzzletimer = false;
	        panel = CreatePanel("下の枠にある\n<color=palegreen>同じ色</color>のボールを\n連続で<color=yellow>3</color>つ以上\n<color=powderblue><height=150%>な</height>・<height=150%>ぞ</height>・<height=150%>る</height>・<height=150%>だ</height>・<height=150%>け</height></color>\n\n↓やってみて↓");
	        panel.Vertical(0.2f);
	        CreateCursor(LayoutStagePuzzle.Instance.timer.renderer, false);
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        break;
        // Removes the Touch1 instruction panel before pointing the cursor at the characters and
        // showing the next panel.
        case SeekNo.Charas:
	        panel.Remove();
	        panel = null;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = true;
	        CreateCursor(Characters.Instance.transform, false);
	        panel = CreatePanel("<height=150%>いいぞ！</height>\n\nなぞったボールは、\n<color=yellow>味方モンスター</color>の\n<height=130%><color=palegreen>攻撃</color>ポイント</height>になるよ");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // The finger points at the shake button's collider. There is no submit callback, so the
	      // step waits for NextSeek from elsewhere.
	      case SeekNo.Shuffle:
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        is_tutorial_pause = true;
	        CreateCursor(LayoutStagePuzzle.Instance.doc.GetElementById("shake").collider, true);
	        panel = CreatePanel("もし、<color=skyblue>困ったとき</color>は\n右下の<color=palegreen><height=120%>シャッフルボタン</height></color>\nを押してね\n\n↘<height=120%>一回押してみよう！</height>↘");
	        panel.Vertical(0.25f);
	        break;
	      case SeekNo.Timer:
	        // The Unity object test is false for both null and destroyed panels, so Remove is
	        // skipped in those cases.
	        if (panel) panel.Remove();
	        panel = null;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = false;
	        CreateCursor(LayoutStagePuzzle.Instance.GetComponentInChildren<CircleTimer>().transform, false);
	        panel = CreatePanel("<height=150%>左の<color=palegreen>タイマー</color></height>が\n<height=150%><color=red>０</color></height>になったら、\n<color=navy><height=150%>ターン終了</height></color>だ\n\nじゃあ、<height=150%>行くよ！！</height>");
	        panel.Vertical(0.5f);
	        panel.SetSubmit(delegate{
	          is_tutorial_pause = false;
	          NextSeek();
	        });
	        break;
	      // Turns the timer back on and clears the cursor. No panel or submit is set up, so the
	      // step waits for an outside NextSeek.
	      case SeekNo.Touch2:
	        can_puzzletimer = true;
	        is_tutorial_pause = false;
          RemoveCursor();
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        break;
	      // Until MonsterAttackWait2 removes it, enemy_deffence multiplies the first monster's
	      // "def" value by 100. The submit callback starts the attack before advancing.
	      case SeekNo.CharacterAttackWait:
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = true;
	        CreateCursor(LayoutStagePuzzle.Instance.GetComponentInChildren<CircleTimer>().transform, false);
	        Places.Instance.monsters[0].status.local_hook_status += enemy_deffence;
	        panel = CreatePanel("<color=palegreen>タイマー</color>が\n<height=150%><color=red>０</color></height>になったよ\n<height=130%><color=yellow>味方モンスター</color></height>の<height=130%><color=magenta>攻撃</color></height>が、始まるぞ！");
	        panel.Vertical(0.5f);
	        panel.SetSubmit(delegate{
	          Places.Instance.StartAttack();
	          NextSeek();
	        });
	        break;
	      case SeekNo.CharacterAttack:
	        is_tutorial_pause = false;
          RemoveCursor();
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        break;
	      // If no monsters remain after the attack, the attack is ended and the step jumps
	      // straight to Touch3. The flag is set by hand because the jump bypasses NextSeek, and
	      // the enemy-attack explanation is skipped.
	      case SeekNo.MonsterAttackWait:
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        if (!Places.Instance.ExistsMonsters()) {
	          Places.Instance.EndAttack();
	          seek = SeekNo.Touch3;
	          next_seek = true;
	          break;
	        }
	        is_tutorial_pause = true;
	        panel = CreatePanel("次は<height=150%><color=forestgreen>敵モンスター</color></height>の\n<height=150%><color=magenta>攻撃</color></height>だ");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // Detaches the hook that was added in CharacterAttackWait, so the first monster's "def"
	      // is no longer multiplied.
	      case SeekNo.MonsterAttackWait2:
	        is_tutorial_pause = true;
	        Places.Instance.monsters[0].status.local_hook_status -= enemy_deffence;
	        CreateCursor(Places.Instance.GetComponentInChildren<MonsterCoinNum>().transform, false);
	        panel = CreatePanel("<height=150%><color=forestgreen>敵モンスター</color>の\n<color=magenta>右下</color>に<color=lightgreen>数字</color></height>が\n\n見えるかな？");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.MonsterAttackWait3:
	        CreateCursor(Places.Instance.GetComponentInChildren<MonsterCoinNum>().transform, false);
	        panel = CreatePanel("<color=yellow>味方</color>の<color=magenta>攻撃</color>が終わると\n<height=120%><color=forestgreen>敵モンスター</color></height>の<height=140%><color=lightgreen>数字</color></height>が\n<height=140%>へっていくよ</height>");
	        panel.Vertical(0.75f);
	        // NextSeek only raises the flag, so EndAttack runs in the same callback before the
	        // next step's setup runs on the following frame.
	        panel.SetSubmit(delegate{
	          NextSeek();
	          Places.Instance.EndAttack();
	        });
	        break;
	      case SeekNo.MonsterAttackWait4:
	        CreateCursor(Places.Instance.GetComponentInChildren<MonsterCoinNum>().transform, false);
	        panel = CreatePanel("<height=150%><color=red>０</color></height>になったら、\nその<color=forestgreen>敵モンスター</color>が\n<height=170%><color=magenta>攻撃</color>してくるよ</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.HP1:
	        CreateCursor(CharactersStatus.Instance.transform, false);
	        panel = CreatePanel("<color=magenta>攻撃</color>されると、\n<color=yellow>味方モンスター</color>の\n<height=170%><color=green>ＨＰ</color>がへるよ</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.HP2:
	        panel = CreatePanel("<height=150%><color=yellow>HP</color></height>が<height=150%><color=red>０</color></height>になると\n<height=180%><color=mistyrose>ゲームオーバー</color></height>になるから気をつけようね");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.Again:
          RemoveCursor();
	        panel = CreatePanel("<height=150%>さあ、もう一度</height>\n<height=180%><color=yellow>やってみよう！</color></height>\n\nLet's GO!");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // No panel or submit is set; the step is left through AddEgg, which advances only from
	      // Touch3.
	      case SeekNo.Touch3:
	        is_tutorial_pause = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        break;
	      // Stops the timer while the kill is announced and the egg is explained.
	      case SeekNo.Egg1:
	        is_tutorial_pause = true;
	        can_puzzletimer = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        panel = CreatePanel("<height=180%>やった！\n<color=forestgreen>敵モンスター</color>を\n倒したぞ!</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.Egg2:
	        is_tutorial_pause = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        // The cursor targets the egg returned by Puzzle.Instance.TutorialEgg(). There is no
	        // submit, so an outside call advances to BossWait.
	        CreateCursor(Puzzle.Instance.TutorialEgg().transform, false);
	        panel = CreatePanel("<color=forestgreen>敵モンスター</color>を倒すと\n<height=120%><color=darkmagenta>タマゴを落とす</color></height>ことが…\n\n<color=darkbrown>タマゴをタップ</color>すると\n<height=150%><color=yellow>仲間</color>になるよ</height>");
	        panel.Vertical(0.25f);
	        break;
	      // Clears the panel and cursor and waits for an outside NextSeek before the boss panel
	      // appears.
	      case SeekNo.BossWait:
	        if (panel) panel.Remove();
          RemoveCursor();
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        break;
	      case SeekNo.Boss:
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = true;
	        panel = CreatePanel("<height=140%>強そうなやつが\n現れたぞ</height>\n\nこいつを倒せば\n<height=160%><color=chartreuse>冒険クリアだ！</color></height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // check_askill either advances to Askill1 once any character can use its skill, or jumps
	      // to Touch5 if the monsters are gone first.
	      case SeekNo.Touch4:
	        can_puzzletimer = true;
	        is_tutorial_pause = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += all_cancel_event;
	        StartCoroutine("check_askill");
	        break;
	      case SeekNo.Askill1:
	        can_puzzletimer = false;
	        is_tutorial_pause = true;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        is_tutorial_pause = true;
	        panel = CreatePanel("<height=150%>よし！\nここは</height><height=180%><color=deeppink>必殺技</color></height><height=150%>で\n\n対抗だ！</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.Askill2:
	        CreateCursor(askill_cpanel.transform, false);
	        panel = CreatePanel("味方モンスターの<height=140%><color=yellow>必殺技ゲージ</color></height>が<height=140%><color=turquoise>満タン</color></height>だと、\n\n<height=140%><color=deeppink>必殺技</color>が使えるぞ！</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      case SeekNo.Askill3:
	        panel = CreatePanel("ボールをつなぐと\nあらわれる<color=yellow><height=120%>エネルギー</height></color>を\n<height=120%>ドンドンためていけば</height>\n<height=150%>ＯＫ！</height>");
	        panel.Vertical(0.75f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // Only askill_cancel_event is registered. Touching a character panel whose can_askill is
	      // true moves the tutorial to Askill5 from inside the filter.
	      case SeekNo.Askill4:
	        is_tutorial_pause = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += askill_cancel_event;
	        CreateCursor(askill_cpanel.transform, true);
	        panel = CreatePanel("それでは\n<height=150%><color=deeppink>必殺技発動！</color></height>\n\n<color=yellow>光っているモンスター</color>を\n↑タッチしてみて↑");
	        panel.Vertical(0.75f);
	        break;
	      // check_askill_end advances to Askill6 after one second.
	      case SeekNo.Askill5:
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += askill_cancel_event;
	        if (panel) panel.Remove();
	        RemoveCursor();
	        StartCoroutine("check_askill_end");
	        break;
	      case SeekNo.Askill6:
	        is_tutorial_pause = true;
	        TouchDirector.Instance.ClearEnableEvent();
	        TouchDirector.Instance.enebles += other_cancel_event;
	        panel = CreatePanel("<height=120%>よし！いいぞ！</color>\n<color=yellow>味方モンスター</color>が\n<color=skyblue>光ったら</color>、\n<height=120%><color=deeppink>どんどんタッチ</color></height>してね！\n<height=120%>よ～～し、行け！</color>");
	        panel.Vertical(0.5f);
	        panel.SetSubmit(delegate{
	          NextSeek();
	        });
	        break;
	      // Clears every filter without adding one, ending the battle script. Later steps have no
	      // case in this coroutine.
	      case SeekNo.Touch5:
				  can_puzzletimer = true;
	        is_tutorial_pause = false;
	        TouchDirector.Instance.ClearEnableEvent();
	        break;
	      }
	    }
	    // Yielding 0 waits one frame before polling again.
	    yield return 0;
	  }
	}
	
	/// <summary>
	/// Returns true only when the touched object has a DomNode whose id is "shake". Objects without
	/// a DomNode give false.
	/// </summary>
	bool all_cancel_event(TouchSide ts) {
    XmlLayout.DomNode node = ts.GetComponent<XmlLayout.DomNode>();
	  if (node && node.id == "shake") {
	    return true;
	  }
	  return false;
	}
	
	/// <summary>
	/// Returns true only for the current panel's back touch side. A null or destroyed panel, or a
	/// panel without that side, gives false.
	/// </summary>
	bool other_cancel_event(TouchSide ts) {
    if (panel && panel.back_touch_side && panel.back_touch_side == ts) {
      return true;
    }
	  return false;
	}
	
	/// <summary>
	/// This filter also advances the step as a side effect when the touched CharacterPanel can use
	/// its skill; other touches give false.
	/// </summary>
	bool askill_cancel_event(TouchSide ts) {
	  CharacterPanel cp = ts.GetComponent<CharacterPanel>();
	  if (cp && cp.can_askill) {
	    NextSeek();
	    return true;
	  }
	  return false;
	}
	
	/// <summary>
	/// The character panels are fetched once and then scanned every frame. When several can use
	/// their skill, the last one in the array is kept. If none can, it checks for remaining
	/// monsters, and if none are left it jumps to Touch5 through the flag.
	/// </summary>
	IEnumerator check_askill() {
	  CharacterPanel[] cpanels = null;
	  while (true) {
	    if (cpanels == null) {
		    cpanels = Characters.Instance.GetComponentsInChildren<CharacterPanel>();
		  }
	    foreach (CharacterPanel cpanel in cpanels) {
	      if (cpanel.can_askill) {
	        askill_cpanel = cpanel;
	      }
	    }
	    if (askill_cpanel) {
	      NextSeek();
	      break;
	    }
	    if (!Places.Instance.ExistsMonsters()) {
	      seek = SeekNo.Touch5;
	      next_seek = true;
	      break;
	    }
	    yield return 0;
	  }
	}
	/// <summary>
	/// Gives the skill one second before the step after it is shown.
	/// </summary>
	IEnumerator check_askill_end() {
	  yield return new WaitForSeconds(1);
	  NextSeek();
	}

	/// <summary>
	/// Creates the panel named "tutorial" through PanelChoice, casts it to LayoutTutorial and sets
	/// its text.
	/// </summary>
	LayoutTutorial CreatePanel(string str) {
	  LayoutTutorial panel = (LayoutTutorial)PanelChoice.Instance.Create("tutorial");
	  panel.text = str;
	  return panel;
	}
	
	/// <summary>
	/// The node the player must touch in periphery steps. button_cancel_event matches touches
	/// against its DomTouchSide.
	/// </summary>
	XmlLayout.DomNode button_node;
	/// <summary>
	/// Removes any existing cursor and finger first, so at most one of each exists. The new cursor
	/// gets a reset local transform and the target component. With finger set, the finger follows
	/// comp, and the zero start position is replaced each frame by the target's position.
	/// </summary>
	void CreateCursor(Component comp, bool finger) {
	  RemoveCursor();
	  RemoveFinger();
	  cursor = (GameObject)Instantiate(Resources.Load("PanelEffects/TutorialCursor"));
	  cursor.transform.localPosition = Vector3.zero;
	  cursor.transform.localEulerAngles = Vector3.zero;
	  cursor.transform.localScale = Vector3.one;
	  TutorialCursor tc = cursor.GetComponent<TutorialCursor>();
	  tc.comp = comp;
	  if (finger) {
	    finger_target = comp.transform;
	    GetFinger(Vector3.zero);
	  }
	}

	GameObject cursor;
	/// <summary>
	/// Destroy is called only on a live cursor, but the field is nulled and the finger removed in
	/// every case.
	/// </summary>
	void RemoveCursor() {
	  if (cursor) {
	    Destroy(cursor);
	  }
	  cursor = null;
	  RemoveFinger();
	}
	
	/// <summary>
	/// Set by SetCapsuleCharacter or, in Team3 when still null, by the rarity search there. Team3
	/// and Team4 find their target nodes from it.
	/// </summary>
	Status capsule_character;
	
	/// <summary>
	/// Status hook that returns the value to use in place of val. Only "def" changes, for example
	/// 12 becomes 1200; any other parameter is returned as is.
	/// </summary>
	int enemy_deffence(Status status, string param, int val) {
	  if (param == "def") {
	    return val * 100;
	  }
	  return val;
	}

  /// <summary>
  /// Maps the saved step to a resume point. Any step up to PowerUpList6, None and the battle steps
  /// included, resumes at PStart. PowerUpList7 to Capsule5 resumes at Capsule1, and Capsule6 to
  /// Team4 at Team1. Any later value, Finish included, resumes at Adventure1. For example, a saved
  /// Capsule3 restarts at Capsule1.
  /// </summary>
  public void StartPeriphery() {
    if (seek <= SeekNo.PowerUpList6) {
      seek = SeekNo.PStart;
    } else if (seek <= SeekNo.Capsule5) {
      seek = SeekNo.Capsule1;
    } else if (seek <= SeekNo.Team4) {
      seek = SeekNo.Team1;
    } else {
      seek = SeekNo.Adventure1;
    }
    StartCoroutine("periphery");
  }
  
  /// <summary>
  /// Uses the same flag-driven loop as stage. Several steps yield inside an inner loop until the
  /// expected UI nodes exist, then place the cursor and start check_panel, which advances when the
  /// shown panel changes.
  /// </summary>
  IEnumerator periphery() {
    while (true) {
      if (next_seek) {
        next_seek = false;
        switch (seek) {
        case SeekNo.PStart:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          panel = CreatePanel("やったね！\n\n冒険クリア\nおめでとう！！");
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        // Footer buttons are disabled until PStart2. When a user name is already set, the name
        // steps are skipped by jumping to PStart2.
        case SeekNo.Name1:
          LayoutFooter.Instance.EnableButtons(false);
          TouchDirector.Instance.ClearEnableEvent();
          if (string.IsNullOrEmpty(GLog.uname)) {
            PanelChoice.Instance.ChangeRoot(PanelChoice.Instance.Create("user-name"));
            TouchDirector.Instance.enebles += other_cancel_event;
            panel = CreatePanel("いい戦いだったね\n\nそんな素敵な\nきみの名前を教えて");
            panel.SetSubmit(delegate {
              NextSeek();
            });
          } else {
            seek = SeekNo.PStart2;
            next_seek = true;
          }
          break;
        // Clears the filters and leaves advancing to check_panel, which fires once the root panel
        // changes.
        case SeekNo.Name2:
          TouchDirector.Instance.ClearEnableEvent();
	        StartCoroutine("check_panel");
          break;
        case SeekNo.PStart2:
          // Turns the footer buttons back on after Name1 disabled them.
          LayoutFooter.Instance.EnableButtons(true);
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          panel = CreatePanel("これからの冒険に備えて\nモンスターを\nパワーアップする方法を\n教えるね");
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        // Only the highlighted menu button and scroll panels pass the filter. check_panel advances
        // as soon as a different panel becomes current and ready.
        case SeekNo.PowerUpMenu1:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = LayoutFooter.Instance.doc.GetElementById("character-menu");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("まず、\n「モンスター」メニューを\nタッチして");
          break;
        case SeekNo.PowerUpList:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = PanelChoice.Instance.current.doc.GetElementById("character-up-list");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("つぎに、\n「パワーアップ合成」を\nタッチして");
          panel.Vertical(0.75f);
          // The status is added only when the list holds exactly 5 entries, so running the step
          // again after the list has grown to 6 adds nothing.
          if (Data.statuses.Count == 5) {
            Data.statuses.Add(new Status(114));
          }
          break;
        case SeekNo.PowerUpList2:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          RemoveCursor();
          // Polls each frame until more than one "monster" node exists and one of them holds a
          // character in the current party (index of 0 or more). The first such node becomes the
          // target.
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("monster");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                Status status = (Status)node["character"];
                if (node["character"] != null && 0 <= Data.partys[Data.party_idx].GetCharacterIndex(status)) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("今回は、このモンスターをパワーアップしてみよう\n\nタッチして");
          panel.Vertical(0.75f);
          break;
        case SeekNo.PowerUpList3:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // Takes the first node with class "monster" on the current panel as the slot to touch.
          button_node = PanelChoice.Instance.current.doc.GetElementByClassName("monster");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("空いている場所を選択してね。\n\nタッチして");
          panel.Vertical(0.25f);
          break;
        case SeekNo.PowerUpList4:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          RemoveCursor();
          // Same polling as PowerUpList2, but it picks a character that is not in the current
          // party (negative index).
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("monster");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                Status status = (Status)node["character"];
                if (node["character"] != null && Data.partys[Data.party_idx].GetCharacterIndex(status) < 0) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("さっき仲間になったモンスターを選択してね\n\nタッチして");
          panel.Vertical(0.75f);
          break;
        case SeekNo.PowerUpList5:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = PanelChoice.Instance.current.doc.GetElementByClassName("submit");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("さあ、合成してみよう\n\nタッチして");
          panel.Vertical(0.25f);
          break;
        // Only the shake node passes the filter here, and there is no panel or submit, so an
        // outside NextSeek moves to PowerUpList7.
        case SeekNo.PowerUpList6:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += all_cancel_event;
          RemoveCursor();
          break;
        case SeekNo.PowerUpList7:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          panel = CreatePanel("仲間のレベルが上がったよ\n気に入ったモンスターをどんどん強くしていこう！");
          panel.Vertical(0.25f);
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        // Tops friend points up to 200 when they are lower, for example 50 becomes 200 while 300
        // stays 300.
        case SeekNo.Capsule1:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = LayoutFooter.Instance.doc.GetElementById("cupsule-menu");
          CreateCursor(button_node.collider, true);
          if (Data.friend_point < 200) {
            Data.friend_point = 200;
          }
	        StartCoroutine("check_panel");
          panel = CreatePanel("つぎに、新しいモンスターをプレゼントするよ\n\n「ガチャ」タッチして");
          break;
        case SeekNo.Capsule2:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          // Points at the header's crystal count with no finger while the cost is explained.
          CreateCursor(LayoutHeader.Instance.doc.GetElementById("crystal_num").transform, false);
          panel = CreatePanel("ガチャには、\n\nフレンドポイントか\nクリスタルの\nどちらかが必要だよ");
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        case SeekNo.Capsule3:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          RemoveCursor();
          panel = CreatePanel("きみとの出会いに、\n\n200フレンドポイントを\nプレゼント！");
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        case SeekNo.Capsule4:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // Waits for a "vline" node that carries a "friend" entry and targets the first one
          // found.
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("vline");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                if (node["friend"] != null) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("一度、ガチャを\n引いてみよう\n\nフレンドガチャを\nタッチして");
          panel.Vertical(0.75f);
          break;
        // Clears the panel and cursor; an outside NextSeek moves on to Capsule6.
        case SeekNo.Capsule5:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += all_cancel_event;
          break;
        case SeekNo.Capsule6:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          panel = CreatePanel("やった！\n\n「レア」なモンスターが\n出たね");
          panel.Vertical(0.25f);
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        case SeekNo.Team1:
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = LayoutFooter.Instance.doc.GetElementById("character-menu");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("さっそくパーティーに\n入れてみよう！\n\n「モンスター」を\nタッチして");
          break;
        case SeekNo.Team2:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          button_node = PanelChoice.Instance.current.doc.GetElementById("party");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("出陣するモンスターを\n変更するには、\n\n「チーム編成」を\nタッチして");
          panel.Vertical(0.75f);
          break;
        case SeekNo.Team3:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // Keeps the status with the highest rare among those outside the current party. The
          // strict comparison keeps the first of equal values, and statuses with rare 0 are never
          // chosen. For example, rares 2, 4, 4 pick the first 4.
          if (capsule_character == null) {
            int max_rare = 0;
            foreach (Status status in Data.statuses) {
              if (Data.partys[Data.party_idx].GetCharacterIndex(status) < 0) {
                if (max_rare < status.rare) {
                  capsule_character = status;
                  max_rare = status.rare;
                }
              }
            }
          }
          RemoveCursor();
          // Waits for a party member node whose prop equals capsule_character.prop, so the player
          // swaps out a member with the same prop value.
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("monster");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                if (node["character"] != null &&
                    0 <= Data.partys[Data.party_idx].GetCharacterIndex((Status)node["character"]) &&
                    ((Status)node["character"]).prop == capsule_character.prop) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("同じ属性のモンスターと\n入れ替えてみよう。\n枠の色が\n属性を表しているよ\n\nモンスターをタッチして");
          panel.Vertical(0.75f);
          break;
        case SeekNo.Team4:
          if (panel) panel.Remove();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          RemoveCursor();
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("monster");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                // Matches the node whose character compares equal with == to capsule_character.
                if (node["character"] != null && (Status)node["character"] == capsule_character) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("さっき手に入れたモンスターと入れ替えてみよう\n\nタッチして");
          panel.Vertical(0.75f);
          break;
        case SeekNo.Adventure1:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // If the adventure group list is already shown, NextSeek is called at once, and
          // Adventure2 runs on the next frame.
          if (PanelChoice.Instance.current is LayoutAdventureGroupList) {
            NextSeek();
            break;
          }
          button_node = LayoutFooter.Instance.doc.GetElementById("adventure-group-list");
          CreateCursor(button_node.collider, true);
	        StartCoroutine("check_panel");
          panel = CreatePanel("よし！モンスターが\n入れ替わったね\n\nこのパーティーで、冒険に出かけよう！\n\n「クエスト」をタッチして");
          break;
        case SeekNo.Adventure2:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // The inner foreach has no break, so the last "vline" node with an "adventure_group"
          // entry becomes the target.
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("vline");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                if (node["adventure_group"] != null) {
                  button_node = node;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
          StartCoroutine("check_panel");
          panel = CreatePanel("第1章を選んでね\n\nランクが上がるごとに\n新しい冒険が出現するよ\n\nタッチして");
          panel.Vertical(0.75f);
          // Adds a new status each time this step's setup runs.
          Data.statuses.Add(new Status(1));
          break;
        case SeekNo.Adventure3:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("vline");
            if (1 < nodes.Count) {
              // The foreach has no break here either, so the last node with an
              // "adventure_category" entry is targeted.
              foreach (XmlLayout.DomNode node in nodes) {
                if (node["adventure_category"] != null) {
                  button_node = node;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
          StartCoroutine("check_panel");
          panel = CreatePanel("ストーリーを選んでね\n\nタッチして");
          panel.Vertical(0.75f);
          Data.statuses.Add(new Status(1));
          break;
        case SeekNo.Adventure4:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += other_cancel_event;
          // Points at the header's stamina box with no finger; the panel is confirmed through its
          // submit.
          CreateCursor(LayoutHeader.Instance.doc.GetElementById("stamina-box").transform, false);
          panel = CreatePanel("冒険をするには\nスタミナが必要だよ\n\nスタミナはしばらくすると回復するよ");
          panel.SetSubmit(delegate {
            NextSeek();
          });
          break;
        case SeekNo.Adventure5:
          if (panel) panel.Remove();
          RemoveCursor();
          TouchDirector.Instance.ClearEnableEvent();
          TouchDirector.Instance.enebles += button_cancel_event;
          // Targets the first "vline" node with an "adventure" entry. No check_panel or submit is
          // set, so leaving this step depends on an outside NextSeek.
          while (true) {
            button_node = null;
            XmlLayout.NodeList nodes = PanelChoice.Instance.current.doc.GetElementsByClassName("vline");
            if (1 < nodes.Count) {
              foreach (XmlLayout.DomNode node in nodes) {
                if (node["adventure"] != null) {
                  button_node = node;
                  break;
                }
              }
              if (button_node != null) break;
            }
            yield return 0;
          }
          CreateCursor(button_node.transform, true);
          panel = CreatePanel("よし！\n次の冒険へ\nレッツゴー！");
          panel.Vertical(0.75f);
          Data.statuses.Add(new Status(1));
          break;
        }
      }
      yield return 0;
    }
  }
  /// <summary>
  /// Records the panel shown at start, then each frame advances once a different panel is current
  /// and reports is_ready, and stops after that single advance.
  /// </summary>
  IEnumerator check_panel() {
    LayoutPanel old = PanelChoice.Instance.current;
    while (true) {
      LayoutPanel now = PanelChoice.Instance.current;
      if (now != old && now.is_ready) {
        NextSeek();
        break;
      }
      yield return 0;
    }
  }
  
	/// <summary>
	/// Returns true for the DomTouchSide of the current button_node or for any DomNode with class
	/// "scroll-panel"; every other touch gives false.
	/// </summary>
	bool button_cancel_event(TouchSide ts) {
	  if (button_node && button_node.GetComponent<XmlLayout.DomTouchSide>() == ts) {
	    return true;
	  }
    XmlLayout.DomNode node = ts.GetComponent<XmlLayout.DomNode>();
    if (node && node.HasClass("scroll-panel")) {
      return true;
    }
	  return false;
	}
	
  /// <summary>
  /// Once set, Team3 skips its rarity search and Team3 and Team4 target this status.
  /// </summary>
  public void SetCapsuleCharacter(Status status) {
    capsule_character = status;
  }

	/// <summary>
	/// Saves Finish, after which is_tutorial is false and is_firstcleared is true.
	/// </summary>
	public void Finish() {
	  seek = SeekNo.Finish;
	}

	/// <summary>
	/// Base point for finger_anim, used whenever no finger_target is set.
	/// </summary>
	Vector3 finger_position = Vector3.zero;
	/// <summary>
	/// The finger prefab is created once, parented to this object with sorting order 150. Each call
	/// stores the position and restarts finger_anim, which resets its distance to 0.
	/// </summary>
	public Transform GetFinger(Vector3 finger_position) {
	  if (! finger_obj) {
  	  finger_obj = (GameObject)Instantiate(Resources.Load("PanelEffects/TutorialFinger"));
  	  finger_obj.transform.parent = transform;
      finger_obj.renderer.sortingOrder = 150;
	  }
	  this.finger_position = finger_position;
	  StopCoroutine("finger_anim");
	  StartCoroutine("finger_anim");
	  return finger_obj.transform;
	}
	
  GameObject finger_obj;
  Transform finger_target;

	/// <summary>
	/// dis grows by elapsed seconds. The finger sits 0.5 units below the target, which is the
	/// collider's bounds centre when present and otherwise the transform position, and slides a
	/// further dis % 0.3 down. For example, at dis 0.45 the offset is -0.65, jumping back every 0.3
	/// seconds.
	/// </summary>
	IEnumerator finger_anim() {
	  float dis = 0;
	  while (true) {
	    dis += Time.deltaTime * 1;
	    if (finger_obj) {
	      if (finger_target) {
	        finger_position = finger_target.position;
	        Collider col = finger_target.GetComponent<Collider>();
	        if (col) {
	          finger_position = col.bounds.center;
	        }
	      }
	      finger_obj.transform.position = finger_position + Vector3.up * -0.5f - Vector3.up * (dis % 0.3f);
	    }
	    yield return 0;
	  }
	}
	
	/// <summary>
	/// Acts only when a finger exists. It stops the animation, destroys the object and clears the
	/// target, so the next GetFinger creates a fresh one.
	/// </summary>
	public void RemoveFinger() {
	  if (finger_obj) {
	    StopCoroutine("finger_anim");
	    Destroy(finger_obj);
	    finger_obj = null;
	    finger_target = null;
	  }
	}
	
	/// <summary>
	/// Builds a Status from one of the 16 listed ids. Random.Range with int arguments excludes the
	/// upper bound, giving an index from 0 to 15, each equally likely.
	/// </summary>
	public Status Capsule() {
	  int[] bids = new int[] {
	    542, 543, 544, 545,
	    546, 547, 548, 549,
	    550, 551, 552, 553,
	    554, 555, 556, 557,
	  };
	  return new Status(bids[Random.Range(0, bids.Length)]);
	}
}
