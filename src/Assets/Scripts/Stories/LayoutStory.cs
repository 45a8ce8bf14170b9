/*
 * Shows a story panel before a stage: the adventure title fades in, its speech text is revealed
 * line by line, and an actor sprite walks, hops or fights alongside "mon" elements through
 * scripted iTween moves. OnLoad points the "act" element at a "storychara:" URI, which the static
 * scheme handler turns into a point-filtered texture, then starts start_anim, which picks one of
 * two scripts. Both scripts share act, act_uv_y and act_x_vec with act_walk and DrawAct, which
 * pick the sprite frame by shifting mesh UVs. The submit element stays hidden until serif
 * finishes, and touching it runs remove_anim, which slides the panel away, starts music and game
 * systems, and destroys the panel.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using XmlLayout;

public class LayoutStory : LayoutPanel
{
	const string RESOURCE_ACTOR = "Adventures/imgs";
	/// <summary>
	/// The size fragment written by Chara uses the width as is and the height minus one, giving
	/// "width:19px;height:27px".
	/// </summary>
	const int ACTOR_WIDTH = 19;
	const int ACTOR_HEIGHT = 28;

	/// <summary>
	/// Registers the scheme once, before any instance loads a layout that uses a "storychara:"
	/// source.
	/// </summary>
	static LayoutStory()
	{
		XmlLayout.File.AddScheme("storychara", Chara);
	}

	/// <summary>
	/// For example, "storychara:act3_2" yields the path "act3_2", tried first as
	/// "serverdata:act3_2.png" and then as a bundled resource; fragment is passed by ref, so the
	/// size set here is the default that TermFile receives and may replace.
	/// </summary>
	public static object Chara(System.Uri uri, ref string fragment)
	{
		string file = uri.AbsolutePath;
		// Set before the server lookup so that the bundled fallback also gets this size.
		fragment = "width:" + ACTOR_WIDTH + "px;height:" + (ACTOR_HEIGHT-1) + "px";
		
		// まずサーバ画像を取りに行く
		var server_img = ServerData.TermFile(new System.Uri("serverdata:" + file + ".png"), ref fragment);
		if (server_img != null)
		{
			((Texture2D)server_img).filterMode = FilterMode.Point;
			return server_img;
		}
		var img = (TextAsset)Resources.Load(RESOURCE_ACTOR + "/" + file + ".png");
		// The 16x16 size is only a starting value; LoadImage resizes the texture to the decoded
		// image.
		var tex = new Texture2D(16,16, TextureFormat.ARGB32, false);
		tex.LoadImage(img.bytes);
		tex.filterMode = FilterMode.Point;
		tex.mipMapBias = -1;
		return tex;
	}
	/// <summary>
	/// Virtual so that subclasses can supply other speech text; serif reads it once when it starts.
	/// </summary>
	protected virtual string text { get { return Data.adventure.hash["sspeech"]; } }
	/// <summary>
	/// Prefab cloned in start_anim2; the clone must have a renderer and a ParticleSystem.
	/// </summary>
	public Transform vbokosuka;
	public bool message_mode = false;
	/// <summary>
	/// Private and only ever set to true in OnTouch, so once the box is touched every remaining
	/// line of serif appears at once.
	/// </summary>
	private bool serif_skip = false;
	protected DomNode act;
	/// <summary>
	/// Created lazily by the first DrawAct call; init_uvs keeps the mesh's UVs from that moment so
	/// each draw starts from them.
	/// </summary>
	private MeshHelper act_mh;
	private Vector2[] init_uvs;
	/// <summary>
	/// act_uv_y selects the sprite row (1 while walking, 0 while hopping) and act_x_vec the facing,
	/// where a negative value mirrors the sprite.
	/// </summary>
	protected int act_uv_y = 1;
	protected int act_x_vec = 1;

	protected override void OnLoad()
	{
		PanelChoice.Instance.ReleaseAllBGM();
		base.OnLoad();
		// For example, group 3 and category 2 give "storychara:act3_2", which is resolved by
		// Chara.
		doc.GetElementById("act").attributes["src"] = "storychara:act" + Data.adventure.category.group.no + "_" + Data.adventure.category.no;
		// Hidden until serif has shown the whole text, so the panel cannot be dismissed early.
		doc.GetElementById("submit").innerStyles.Add("existence", "nil");
		
		// Coroutines here are started by name because StopCoroutine(string) only stops coroutines
		// started that way.
		StartCoroutine("start_anim");
	}
	
	/// <summary>
	/// Both scripts end in endless loops, so this coroutine runs until the panel is destroyed.
	/// </summary>
	protected virtual IEnumerator start_anim()
	{
		if ( Data.adventure.is_last )
		{
			yield return StartCoroutine("start_anim2");
		}
		else
		{
			yield return StartCoroutine("start_anim1");
		}
		
	}
	
	/// <summary>
	/// Returning true marks the touch as handled; any other node falls through to the base panel.
	/// </summary>
	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{		                              
		if ( node.id == "submit" )
		{
			StartCoroutine("remove_anim");
			return true;
		}
		else if ( node.id == "alert-box" )
		{
			serif_skip = true;
			return true;
		}
		return base.OnTouch(node, evt);
	}
	
	/// <summary>
	/// Regex.Split with a capturing group keeps the separators, so "A\nB" gives ["A", "\n", "B"]
	/// and each of the three entries gets one second of fade-in.
	/// </summary>
	protected IEnumerator serif()
	{
		yield return new WaitForSeconds(1f);
		
		var dtext = doc.GetElementById("alert-text").domText;
		var lines = Regex.Split(text, @"(\r\n|\r|\n)");
		var fix = string.Empty;
		for ( int ii=0; ii<lines.Length; ii++ )
		{
			// The whole reveal takes about three seconds, shared evenly across the entries.
			float max_time = 3f / lines.Length;
			float timer = 0f;
			while (true)
			{
				timer += Time.deltaTime;
				if ( serif_skip )
				{
					timer = max_time;
				}
				var c = Color.white;
				// Alpha grows from 0 to 1 over max_time, while the text already shown in fix stays
				// opaque.
				c.a = timer/max_time;
				var wc = new WebColor(c);

				dtext.text = fix + "<color="+wc.ToStringX()+">" + lines[ii] + "</color>";
				// The frame is drawn before the exit check, so each line is shown once at full
				// alpha.
				yield return 0;
				if ( max_time <= timer ) break;
			}
			fix += lines[ii];
		}
		doc.GetElementById("submit").innerStyles.Add("existence", "exist");
	}
	
	/// <summary>
	/// Script for a stage that is not the last: the actor walks in, the mons come into view, the
	/// actor hops in alarm, turns back, and the group then paces back and forth forever.
	/// </summary>
	IEnumerator start_anim1()
	{
		var body = doc.GetElementById("alert-box");
		body.innerStyles.Add("opacity", "0");
		anims.Add(new AnimDelegate(0f, 1f, 0.5f, iTween.EaseType.linear)).SetFunc((fval)=>{
			body.innerStyles.Add("opacity", fval+string.Empty);
			return true;
		});
		yield return new WaitForSeconds(0.5f);
		var title = doc.GetElementById("alert-title");
		title.domText.text = Data.adventure.name;
		anims.Add(new AnimDelegate(0f, 1f, 1f, iTween.EaseType.linear)).SetFunc((fval)=>{
			title.innerStyles.Add("opacity", fval+string.Empty);
			return true;
		});
		StartCoroutine("serif");
		
		act = doc.GetElementById("act");
		var mon_box = doc.GetElementById("mon-box");
		var mons = mon_box.GetElementsByClassName("mon");
		var alert1 = doc.GetElementById("alert-mark-right");
		var alert2 = doc.GetElementById("alert-mark-left");
		// Only one of the two mon elements is visible at a time; the pacing loop swaps them
		// whenever the direction flips.
		mons[1].innerStyles.Add("visibility", "hidden");

		var act_pos = act.transform.localPosition;
		act_x_vec = 1;
		act_uv_y = 1;
		// The argument is frames per second for act_walk's frame cycle.
		StartCoroutine("act_walk", 6);
		StartCoroutine("mon_fuwa", mons);
		iTween.MoveTo(act.gameObject, iTween.Hash("x", -1f, "islocal", true, "time", 4, "easetype", iTween.EaseType.linear));
		// The 3.5-second delay makes the mon box arrive together with the actor's 4-second walk.
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -3f, "islocal", true, "delay", 3.5f, "time", 0.5f, "easetype", iTween.EaseType.linear));
		
		yield return new WaitForSeconds(4);
		StopCoroutine("act_walk");
		
		yield return new WaitForSeconds(1f);
		alert1.innerStyles.Add("visibility", "visible");
		alert1.innerStyles.Add("left", "-7%");
		
		yield return new WaitForSeconds(0.4f);
		
		// Row 0 is drawn during the hop, with a faster frame cycle of 20.
		act_uv_y = 0;
		StartCoroutine("act_walk", 20);
		iTween.MoveBy(act.gameObject, iTween.Hash("y", 1f, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutCirc));
		iTween.MoveBy(alert1.gameObject, iTween.Hash("y", 1f, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutCirc));
		
		yield return new WaitForSeconds(0.5f);
		iTween.MoveBy(act.gameObject, iTween.Hash("y", -1f, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeInCirc));
		iTween.MoveBy(alert1.gameObject, iTween.Hash("y", -1f, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeInCirc));
		yield return new WaitForSeconds(0.5f);
		StopCoroutine("act_walk");

		yield return new WaitForSeconds(0.2f);
		alert1.innerStyles.Add("visibility", "hidden");
		alert2.innerStyles.Add("visibility", "hidden");
		
		StopCoroutine("act_walk");
		act_uv_y = 1;
		act_x_vec = -1;
		StartCoroutine("act_walk", 12);
		// The actor walks back to its starting x, and the mon box follows half a second later.
		iTween.MoveTo(act.gameObject, iTween.Hash("x", act_pos.x, "islocal", true, "time", 2, "easetype", iTween.EaseType.linear));
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", act_pos.x, "islocal", true, "delay", 0.5f, "time", 2f, "easetype", iTween.EaseType.linear));
		
		yield return new WaitForSeconds(3);
		
		// モンがてくてくして行ったり来たり・・・
		while ( true )
		{
			act_x_vec = 1;
			mons[0].innerStyles.Add("visibility", "hidden");
			mons[1].innerStyles.Add("visibility", "visible");
			iTween.MoveTo(act.gameObject, iTween.Hash("x", -act_pos.x-2, "islocal", true, "time", 3, "easetype", iTween.EaseType.linear));
			iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -act_pos.x-2, "islocal", true, "delay", UnityEngine.Random.Range(0.5f,1), "time", 3, "easetype", iTween.EaseType.linear));
		
			yield return new WaitForSeconds(4.5f);
	
			act_x_vec = -1;
			mons[0].innerStyles.Add("visibility", "visible");
			mons[1].innerStyles.Add("visibility", "hidden");
			iTween.MoveTo(act.gameObject, iTween.Hash("x", act_pos.x, "islocal", true, "time", 3, "easetype", iTween.EaseType.linear));
			iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", act_pos.x, "islocal", true, "delay", UnityEngine.Random.Range(0.5f,1), "time", 3, "easetype", iTween.EaseType.linear));
			
			yield return new WaitForSeconds(4.5f);
		}
	}
	
	/// <summary>
	/// Script for the last stage: the actor and the mons meet in the middle, then a particle effect
	/// marks an endless series of fight rounds.
	/// </summary>
	IEnumerator start_anim2()
	{
		var body = doc.GetElementById("alert-box");
		body.innerStyles.Add("opacity", "0");
		anims.Add(new AnimDelegate(0f, 1f, 0.5f, iTween.EaseType.linear)).SetFunc((fval)=>{
			body.innerStyles.Add("opacity", fval+string.Empty);
			return true;
		});
		yield return new WaitForSeconds(0.5f);
		var title = doc.GetElementById("alert-title");
		title.domText.text = Data.adventure.name;
		anims.Add(new AnimDelegate(0f, 1f, 1f, iTween.EaseType.linear)).SetFunc((fval)=>{
			title.innerStyles.Add("opacity", fval+string.Empty);
			return true;
		});
		StartCoroutine("serif");
		
		act = doc.GetElementById("act");
		var mon_box = doc.GetElementById("mon-box");
		var mons = mon_box.GetElementsByClassName("mon");
		var alert1 = doc.GetElementById("alert-mark-right");
		var alert2 = doc.GetElementById("alert-mark-left");
		mons[1].innerStyles.Add("visibility", "hidden");

		var act_pos = act.transform.localPosition;
		act_x_vec = 1;
		act_uv_y = 1;
		StartCoroutine("act_walk", 6);
		StartCoroutine("mon_fuwa", mons);
		iTween.MoveTo(act.gameObject, iTween.Hash("x", 0f, "islocal", true, "time", 3, "easetype", iTween.EaseType.linear));
		iTween.MoveTo(mon_box.gameObject, iTween.Hash("x", -1.5f, "islocal", true, "time", 3f, "easetype", iTween.EaseType.linear));
		
		yield return new WaitForSeconds(3);
		StopCoroutine("act_walk");
		
		mon_fuwa_stop = true;
		DrawAct(1);
		
		yield return new WaitForSeconds(1f);
		alert1.innerStyles.Add("left", "5%");
		alert1.innerStyles.Add("visibility", "visible");
		alert2.innerStyles.Add("visibility", "visible");

		yield return new WaitForSeconds(0.4f);
		alert1.innerStyles.Add("visibility", "hidden");
		alert2.innerStyles.Add("visibility", "hidden");
		
		StopCoroutine("mon_fuwa");

		// ぼこすかまん
		var bokosuka = (Transform)Instantiate(vbokosuka);
		bokosuka.parent = act.parent.transform;
		bokosuka.renderer.sortingOrder = act.renderer.sortingOrder+1;
		bokosuka.localPosition = -Vector3.up * 1.8f + Vector3.right * 0.3f;
		bokosuka.localEulerAngles = Vector3.zero;
		var bokop = bokosuka.GetComponent<ParticleSystem>();
		
		// The effect follows the fighters through boko_middle, but emits only between Play and
		// Stop in each round.
		StartCoroutine("boko_middle", new object[]{bokosuka, act.transform, mon_box.transform});
		bokop.Stop();
		
		float rtime = 0;
		// Per round the actor moves dx-2.3 in total and the mon box 2.3-dx, so the first round (dx
		// 2) leaves them 0.3 apart from their start and later rounds (dx 2.3) return both to where
		// they began.
		float dx = 2f;
		
		while ( true )
		{
			// begin
			StopCoroutine("act_walk");
			DrawAct(2);
			iTween.MoveBy(act.gameObject, iTween.Hash("x", dx, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));
			iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", -dx, "islocal", true, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));
			yield return new WaitForSeconds(0.5f);
			DrawAct(1);
			yield return new WaitForSeconds(0.3f);

			// fight
			StartCoroutine("mon_yoko", mons);
			rtime = UnityEngine.Random.Range(0.5f, 0.6f);
			iTween.MoveBy(act.gameObject, iTween.Hash("x", -2.3f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", 2.3f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			StartCoroutine("act_walk", 3);
			
			yield return new WaitForSeconds(rtime/4);
			// Particles start a quarter of the way into the clash.
			bokop.Play();
			yield return new WaitForSeconds(rtime/4*3);
			rtime = UnityEngine.Random.Range(0.8f, 1f);
			iTween.MoveBy(act.gameObject, iTween.Hash("x", -0.6f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", -0.5f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			yield return new WaitForSeconds(rtime);
			rtime = UnityEngine.Random.Range(1.5f, 2f);
			iTween.MoveBy(act.gameObject, iTween.Hash("x", 1f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", 0.9f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			
			StopCoroutine("act_walk");
			DrawAct(2);
			yield return new WaitForSeconds(rtime/2);
			StartCoroutine("act_walk", 2);
			yield return new WaitForSeconds(rtime/2);

			// end
			rtime = UnityEngine.Random.Range(0.5f, 1f);
			iTween.MoveBy(act.gameObject, iTween.Hash("x", -0.4f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			iTween.MoveBy(mon_box.gameObject, iTween.Hash("x", -0.4f, "islocal", true, "time", rtime, "easetype", iTween.EaseType.easeOutBack));
			yield return new WaitForSeconds(rtime/2);
			
			bokop.Stop();
			yield return new WaitForSeconds(rtime/2);
			Debug.Log("Loop");
			dx = 2.3f;
			
			// mon_yoko is restarted at the next clash, so the mons shake only during fights.
			StopCoroutine("mon_yoko");
		}
	}
	
	/// <summary>
	/// Each frame, puts the effect at the midpoint of actor and mon box, shifted 0.7 right and 1.5
	/// down; an actor at x 0 and a box at x -2 give x -0.3.
	/// </summary>
	IEnumerator boko_middle(object[] objs)
	{
		var bokop = (Transform)objs[0];
		var act = (Transform)objs[1];
		var mon_box = (Transform)objs[2];
		while ( true )
		{
			bokop.localPosition = (act.localPosition - mon_box.localPosition) / 2 + mon_box.localPosition + Vector3.up * -1.5f + Vector3.right * 0.7f;
			yield return 0;
		}
	}
	
	protected bool mon_fuwa_stop = false;
	
	/// <summary>
	/// Bobs every mon between y 0 and 1; after mon_fuwa_stop is set, it eases them toward zero,
	/// moving a fraction of deltaTime*2 of the remaining distance each frame.
	/// </summary>
	IEnumerator mon_fuwa(NodeList mons)
	{
		float time = 0;
		while ( true )
		{
			time += Time.deltaTime * 4;
			foreach ( DomNode mon in mons )
			{
				mon.transform.localPosition = Vector3.up * ( Mathf.Sin(time) * 0.5f + 0.5f ); 
			}
			if ( mon_fuwa_stop ) break;
			yield return 0;
		}
		while ( true )
		{
			foreach ( DomNode mon in mons )
			{
				mon.transform.localPosition = Vector3.Lerp( mon.transform.localPosition, Vector3.zero, Time.deltaTime*2 ); 
			}
			yield return 0;
		}
	}
	
	IEnumerator mon_yoko(NodeList mons)
	{
		float time = 0;
		while ( true )
		{
			time += Time.deltaTime * UnityEngine.Random.Range(5f, 10f);
			foreach ( DomNode mon in mons )
			{
				// The x offset swings between 0 (sin 1) and -0.4 (sin -1), at a speed re-rolled
				// from 5 to 10 every frame.
				mon.transform.localPosition = Vector3.right * ( Mathf.Sin(time) * 0.5f - 0.5f ) * 0.4f; 
			}
			yield return 0;
		}
	}
	
	/// <summary>
	/// Cycles the frames 0,1,2,1 at speed frames per second; with speed 6, after 0.5 s walk_seek is
	/// 3, giving index 3 and frame 1.
	/// </summary>
	protected IEnumerator act_walk(float speed)
	{
		var walk_nos = new int[]{0,1,2,1};
		int old_walk_no = -1;
		
		int old_act_uv_y = act_uv_y;
		int old_act_x_vec = act_x_vec;

		float walk_seek = 0;
		while(true)
		{
			walk_seek += Time.deltaTime * speed;
			int walk_idx = (int)walk_seek % walk_nos.Length;
			int walk_no = walk_nos[walk_idx];

			// Redraws only when the frame, row or facing changes, so changes that other coroutines
			// make to act_uv_y or act_x_vec appear on the next frame.
			if ( old_walk_no != walk_no || old_act_uv_y != act_uv_y || old_act_x_vec != act_x_vec )
			{
				DrawAct(walk_no);
				old_walk_no = walk_no;
				old_act_uv_y = act_uv_y;
				old_act_x_vec = act_x_vec;
			}

			yield return 0;
		}
	}
	
	protected void DrawAct(int walk_no)
	{
		if ( !act_mh )
		{
			act_mh = MeshHelper.Attach(act);
			init_uvs = act_mh.mesh.uv;
		}
		// Restoring the initial UVs first keeps offsets from stacking over repeated calls.
		act_mh.mesh.uv = init_uvs;
		if ( act_x_vec < 0 )
		{
			// When facing left, the same frame offset is applied, then the UVs are mirrored
			// horizontally and moved back by a fixed amount.
			act_mh.MoveUV( Vector2.right * walk_no * 0.296875f - Vector2.up * act_uv_y * 0.4375f );
			act_mh.ScaleUV(-Vector2.right + Vector2.up );
			act_mh.MoveUV( -Vector2.right * 7 / 64 );
		}
		else
		{
			act_mh.MoveUV( Vector2.right * walk_no* 0.296875f - Vector2.up * act_uv_y * 0.4375f );
		}
	}
	
	protected IEnumerator remove_anim()
	{
		var body = (DomNode)doc.GetElementsByTagName("body");
		body.innerStyles.Add("additional-order", "120");
		body.innerStyles.Add("texture-color", "#ffffff00");
		// Slides the panel up over 0.6 real seconds, ignoring the time scale, and waits the same
		// real time before handing over.
		iTween.MoveBy(doc.gameObject, iTween.Hash("y", 10, "islocal", true, "time", 0.6f, "ignoretimescale", true, "easetype", iTween.EaseType.easeInQuart));
		yield return VTime.WaitRealSecond(0.6f);
		
		MapTiles.Instance.story_started = true;
		// Ordinary stories start battle music, passive skills and, until the tutorial is first
		// cleared, the tutorial stage; LayoutStoryEnd only plays UI music.
		if ( ! (this is LayoutStoryEnd) )
		{
			PanelChoice.Instance.PlayBGM("Sounds/battle_bm", 0.4f);
			Characters.Instance.AddPassiveSkills();
			if( !Tutorial.Instance.is_firstcleared ) {
				Tutorial.Instance.StartStage();
			}
		}
		else
		{
			PanelChoice.Instance.PlayBGM("Sounds/ui_bm", 0.3f);
		}
		
		// Destroying the panel also ends all of its running coroutines, including the endless
		// animation loops.
		GameObject.Destroy(gameObject);
	}

}
