/*
 * Puzzle stage overlay that sizes itself to the space below the wall, draws the combo timer as a
 * ring and a number, and finds presses on its child colliders. The last instance to run Awake is
 * reachable through Instance. OnReady measures the height, builds the ring mesh and starts two
 * endless coroutines that read Puzzle.Instance.combo_timer every frame. Update slides the timer
 * box in or out when drawing play toggles, and the shake button shuffles the puzzle.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutStagePuzzle : LayoutPanel {

  public XmlLayout.DomNode timer;
  /// <summary>
  /// Child colliders only; the panel's own collider is excluded.
  /// </summary>
  private List<Collider> cols;
  private CircleTimer circle_timer;
  private XmlLayout.DomNode circle_timer_box;
  private XmlLayout.DomText timer_txt;
  /// <summary>
  /// Starts true, so a false is_draw_play on the first ready frame slides the box out.
  /// </summary>
  private bool old_id_draw_play = true;

  private static LayoutStagePuzzle me = null;
  public static LayoutStagePuzzle Instance { get { return me; } }
  void Awake() { me = this; }

  public LayoutStagePuzzle() {
  }

  public float sheight { get; private set; }

	protected override void Start() {
		// The size is set before base.Start runs.
		size = new Vector3(10f, 10f, 1f);
		base.Start ();
	}
  protected override void OnLoad() {
    base.OnLoad();
    timer = doc.GetElementById("timer-bar");
    timer.innerStyles.Add("height","0");
  }

  protected override void OnReady() {
    base.OnReady();
    cols = new List<Collider>();
    foreach(Collider col in GetComponentsInChildren<Collider>()) {
      if(col.gameObject != gameObject) cols.Add(col);
    }
    XmlLayout.DomNode body = doc.GetElementByTagName("body");
    var wall = GWall.Instance.renderer.bounds;
    var btm = transform.parent.collider.bounds;
    // E.g. a 4-unit gap at doc.zoom 0.01 gives a 400px body; the panel is then moved to the wall's
    // bottom edge.
    sheight = wall.min.y - btm.min.y;
    body.innerStyles.Add("height", (sheight / doc.zoom) + "px");

    Vector3 pos = transform.position;
    pos.y = wall.min.y;
    transform.position = pos;

    timer_txt = doc.GetElementById("timer-circle-text").domText;
    timer_txt.text = "0";
    var canvas = doc.GetElementById("timer-circle-in");
    // A child mesh takes the canvas material and the canvas renderer is hidden, so only the
    // CircleTimer ring is drawn.
    var obj = new GameObject();
    obj.transform.parent = canvas.transform;
    obj.transform.localPosition = Vector3.zero;
    obj.layer = gameObject.layer;
    circle_timer = obj.AddComponent<CircleTimer>();
    var mr = obj.AddComponent<MeshRenderer>();
    mr.sharedMaterial = canvas.renderer.sharedMaterial;
    canvas.renderer.enabled = false;

    
    circle_timer_box = doc.GetElementById("timer-box");
    StartCoroutine("time_circle_anim");
    StartCoroutine("time_str_anim");
  }

  protected override void Update() {
    // circle_timer exists only after OnReady, and the tween runs only when the flag changes.
    if(circle_timer && Places.Instance.is_draw_play != old_id_draw_play) {
      // Stops any running slide so a reversal mid-move starts fresh.
      iTween.Stop(circle_timer_box.gameObject);
      if(Places.Instance.is_draw_play) {
        iTween.MoveTo(circle_timer_box.gameObject, iTween.Hash(
          "x",0,
          "islocal",true,
          "delay",0.5f,
          "time",0.5f,
          "easetype", iTween.EaseType.easeOutBack
        ));
      } else {
        iTween.MoveTo(circle_timer_box.gameObject, iTween.Hash(
          "x", -2f,
          "islocal", true,
          "time", 0.5f,
          "easetype", iTween.EaseType.easeInBack
        ));
      }
      old_id_draw_play = Places.Instance.is_draw_play;
    }
    base.Update();
  }

  IEnumerator time_circle_anim() {
    float old_timer = 0f;
    while(true) {
      int rest_time = Mathf.CeilToInt(Puzzle.Instance.combo_timer);
      // The factor deltaTime*20 is about 0.33 at 60 fps, closing a third of the gap each frame.
      old_timer = Mathf.Lerp(
        old_timer,
        Puzzle.Instance.combo_timer,
        Time.deltaTime * 20f
      );
      // Snaps to empty when the timer ends instead of easing down.
      if(rest_time == 0) old_timer = 0f;
      circle_timer.SetTime(old_timer, Puzzle.Instance.max_combo_timer);
      yield return 0;
    }
  }

  IEnumerator time_str_anim() {
    float old_timer = 0f;
    int old_time = 0;
    float init_timer_height = timer_txt.GetStyle("character-height").fval;
    XmlLayout.AnimDelegate timer_anim = null;
    int rest_time;
    while(true) {
      rest_time = Mathf.CeilToInt(Puzzle.Instance.combo_timer);
      old_timer = Mathf.Lerp(
        old_timer,
        Puzzle.Instance.combo_timer,
        Time.deltaTime * 20f
      );
      if(rest_time == 0) old_timer = 0f;
      // Whole seconds rounded up, e.g. 2.3 shows "3".
      timer_txt.text = rest_time + string.Empty;
      // Each new second replaces the previous pop with a 0.5 to 1 scale over 0.3 s.
      if(old_time != rest_time){
        if(timer_anim != null) anims.Remove(timer_anim);
        timer_anim = anims.Add(
          new XmlLayout.AnimDelegate(0.5f, 1f, 0.3f, iTween.EaseType.easeOutBack)
        ).SetFunc(delegate(float fval) {
          timer_txt.innerStyles.Add(
            "character-height",
            (init_timer_height * fval) + string.Empty
          );
          return true;
        });
        old_time = rest_time;
      }
      // In the last two seconds, scale goes 1 to 1.5 and back, times 3 - rest_time: times 1 over
      // 0.2 s each way at 2, times 2 over 0.1 s at 1.
      if(rest_time <= 2 && rest_time != 0){
        if(timer_anim != null) anims.Remove(timer_anim);
        timer_anim = anims.Add(
          new XmlLayout.AnimDelegate(1f, 1.5f, 0.1f * rest_time, iTween.EaseType.easeOutBack)
        ).SetFunc(delegate(float fval) {
          timer_txt.innerStyles.Add(
            "character-height",
            (init_timer_height * fval * (3 - rest_time)) + string.Empty
          );
          if(2 < rest_time) return false;
          return true;
        });
        yield return new WaitForSeconds(0.1f * rest_time);
        timer_anim = anims.Add(
          new XmlLayout.AnimDelegate(1.5f, 1f, 0.1f * rest_time, iTween.EaseType.easeOutBack)
        ).SetFunc(delegate(float fval) {
          timer_txt.innerStyles.Add(
            "character-height",
            (init_timer_height * fval * (3 - rest_time)) + string.Empty
          );
          if(2 < rest_time) return false;
          return true;
        });
        yield return new WaitForSeconds(0.1f * rest_time);
      }
      yield return 0;
    }
  }


  public bool CheckCollider(Ray ray) {
    RaycastHit hit;
    foreach(Collider col in cols) {
      // Any hit at unlimited distance counts.
      if(col.Raycast(ray, out hit, float.MaxValue)) return true;
    }
    return false;
  }

  protected override bool OnDown(XmlLayout.DomNode node, TouchSide.Event evt) {
    if(node.id == "shake") {
      Puzzle.Instance.Shuffle();
      return true;
    }
    return base.OnDown(node, evt);
  }
}
