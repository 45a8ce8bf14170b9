/*
 * Plays the full-screen cut-in shown when a character fires its active skill, then creates the
 * skill object. Awake freezes game time. OnLoad fills the layout with the skill name, note,
 * property icon and character image, queues slide and fade animations, and starts stop_wait.
 * OnReady tints the background, adds a particle backdrop and pre-runs the particles. Because
 * timeScale is 0, Update steps particles by real time and stop_wait waits in real seconds. At the
 * end stop_wait fades the panel out, restores timeScale, creates the skill object on the caster
 * and destroys the panel.
 */
using UnityEngine;
using System.Collections;

public class ActiveSkillPanel : LayoutPanel
{
	/// <summary>
	/// Set in Awake, so it refers to the most recently created panel.
	/// </summary>
	private static ActiveSkillPanel me = null;
	public static ActiveSkillPanel Instance
	{
		get { return me; }
	}
	
	public Transform vback;
	public Status status;		// アクティブスキルを撃つ本人。
	
	public Status position_status;

	/// <summary>
	/// Stays null until OnReady, which makes Update skip particle stepping before then.
	/// </summary>
	private ParticleSystem [] particles = null;
	private float particle_alpha = 0.5f;
	private float particle_old_time;

	void Awake() {
		// Time stays frozen for the whole cut-in; stop_wait sets it back to 1 after the fade.
		Time.timeScale = 0;		// どんなに重くても止めておく。
		me = this;
	}
	
	// プロパティ等配置
	protected override void Start () {
		base.Start ();
		float height = size.y;
		size = new Vector3(3,3,0);	// どうせ全部フルで使うので解像度関係なく
		PanelAssistant pa = GetComponent<PanelAssistant>();
		// The collider is centred at (x/2,-y/2), so it covers the 3x3 area to the right of and
		// below the panel origin.
		pa.colliderCenter = new Vector3(size.x/2, -size.y/2, size.z/2);
		pa.colliderSize = size;
		
		Bgm bgm = PanelChoice.Instance.PlayBGM("Sounds/askill_bm");
		bgm.audio.volume = 1;
	}

	protected override void OnLoad ()
	{
		base.OnLoad ();
		XmlLayout.DomNode icon = doc.GetElementById("detail-icon");
		if (icon) {
			icon.attributes["src"] = "propicon:"+(int)status.prop;
			((XmlLayout.DomText)doc.GetElementById("prop-text")).text = Status.PropertyName(status.prop) + "属性";
		}
		
		XmlLayout.DomNode prop_text = doc.GetElementById("prop-text");
		
		XmlLayout.DomNode img = doc.GetElementById("detail-img");
		if (img) {
			// 台座ぴったりより若干大きくする。
			img.attributes["src"] = "character:"+status.no;
			// Enlarges the image 1.2 times, capped so its width is at most 256. For texture_w 240
			// the factor becomes about 1.067, giving width 256.
			float factor = 1.2f;
			float max_factor = 256f / status.texture_w;
			if (max_factor<factor) factor = max_factor;
			img.innerStyles.Add("width",status.texture_w * factor+"");
			img.innerStyles.Add("height",status.texture_h * factor+"");
			// Raises the image by however much it is taller than 200 and centres it within 512
			// horizontally.
			img.innerStyles.Add("top",-(status.texture_h*factor-200)+"");
			img.innerStyles.Add("left",-(status.texture_w*factor-512)/2+"");
		}
		
		XmlLayout.DomText name = (XmlLayout.DomText)doc.GetElementById("name");
		name.text = status.active_skill.name;
		
		XmlLayout.DomNode note = doc.GetElementById ("note");
		XmlLayout.DomText note_text = (XmlLayout.DomText)note.GetElementById ("note-text");
		note_text.text = status.active_skill.white_note;
		
		// 動き定義
		anim_realtime = true;
		
		// Fades the whole layout from opacity 0 to 1.
		anims.Add (new XmlLayout.AnimDelegate (0,1,0,0.25f)).SetFunc ((float fval) => {
			doc.innerStyles.Add ("opacity", fval+"");
			return true;
		});
		
		anims.Add (new XmlLayout.AnimDelegate (-2,0,0,0.25f,iTween.EaseType.easeInExpo)).SetFunc ((float fval) => {
			doc.transform.localPosition = Vector3.forward * fval;
			return true;
		});
		
		XmlLayout.StyleValue prev = img.GetStyle("left");
		// Slides the image from 36 to 16 right of its layout position while the note slides the
		// other way below, leaving room for stop_wait's further moves.
		anims.Add (new XmlLayout.AnimDelegate (prev.Get(0) + 36,prev.Get(0) + 16,0.3f,0.2f ,iTween.EaseType.easeOutSine)).SetFunc ((float fval) => {
			img.innerStyles.Add ("left", fval+"");
			return true;
		});
		
		anims.Add (new XmlLayout.AnimDelegate (0,1,0.3f,0.2f)).SetFunc ((float fval) => {
			icon.innerStyles.Add ("opacity", fval+"");
			prop_text.innerStyles.Add ("opacity", fval+"");
			return true;
		});
		
		anims.Add (new XmlLayout.AnimDelegate (0,1,0.3f,0.2f)).SetFunc ((float fval) => {
			note.innerStyles.Add ("opacity", fval+"");
			img.innerStyles.Add ("opacity", fval+"");
			return true;
		});
		prev = note.GetStyle("space-left");
		anims.Add (new XmlLayout.AnimDelegate (prev.Get(0) - 36,prev.Get(0) - 16,0.3f,0.2f ,iTween.EaseType.easeOutSine)).SetFunc ((float fval) => {
			note.innerStyles.Add ("space-left", fval+"");
			return true;
		});
		
		
		
		// Started after all entry animations are queued, since its first wait is timed against
		// them.
		StartCoroutine("stop_wait");
	}
	
	protected override void OnReady ()
	{
		base.OnReady ();
		// 色つるす
		XmlLayout.DomNode back = doc.GetElementById("back");
		// The background takes the property colour darkened to 90%.
		back.innerStyles.Add("texture-color",(new WebColor(Status.PropertyColor(status.prop)) * 0.9f).ToStringX ());
		// The loop runs once, adding one backdrop tinted with property 0's colour lightened by
		// 0.5, at particle_alpha opacity.
		for (int i=0;i<1;i++) {
			Transform newback = Instantiate(vback) as Transform;
			newback.parent = back.transform;
			newback.localEulerAngles = Vector3.zero;
			newback.localPosition = new Vector3(-1, -0.55f, 0);
			newback.renderer.sortingOrder = back.renderer.sortingOrder + 1;
			Color pstart = new WebColor(Status.PropertyColor((Status.Property)i)) + 0.5f;
			pstart.a = particle_alpha;
			newback.GetComponent<ParticleSystem>().startColor =  pstart;
		}
		// Collected after the backdrop is added so its particles are included; simulating 2
		// seconds first means they start already spread out.
		particles = GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem particle in particles) {
			// 予め少し進めておく
			particle.Simulate (2f,true,false);
		}
		// Baseline for the real-time delta Update uses.
		particle_old_time = Time.realtimeSinceStartup;
		Sounds.Play("Sounds/attack_super1");
	}
	// 動き終るの待ってキャラも焦点化
	IEnumerator stop_wait() {
		// WaitForSeconds uses scaled time and would never finish with timeScale 0, so the waits
		// here count real seconds.
		yield return VTime.WaitRealSecond(0.5f);
		// 引き寄せて
		XmlLayout.DomNode img = doc.GetElementById("detail-img");
		XmlLayout.DomNode note = doc.GetElementById("note");
		XmlLayout.StyleValue prevA = img.GetStyle("left");
		// Over 1.25 seconds the image drifts 32 left and the note 32 right.
		anims.Add (new XmlLayout.AnimDelegate (prevA.Get(0),prevA.Get(0) - 32,0,1.25f)).SetFunc ((float fval) => {
			img.innerStyles.Add ("left", fval+"");
			return true;
		});
		XmlLayout.StyleValue prevB = note.GetStyle("space-left");
		anims.Add (new XmlLayout.AnimDelegate (prevB.Get(0),prevB.Get(0) + 32,0,1.25f)).SetFunc ((float fval) => {
			note.innerStyles.Add ("space-left", fval+"");
			return true;
		});
		
		yield return VTime.WaitRealSecond(1.15f);
		
		// Emission stops shortly before the exit slide so the backdrop thins out first.
		foreach (ParticleSystem particle in particles) {
			particle.Stop();
		}
		yield return VTime.WaitRealSecond(0.1f);
		
		prevA = img.GetStyle("left");
		// The image moves to an absolute left of -64 and the note 64 further right. The fade
		// ignores timeScale because time is still frozen.
		anims.Add (new XmlLayout.AnimDelegate (prevA.Get(0),-64,0,0.3f ,iTween.EaseType.easeOutQuint)).SetFunc ((float fval) => {
			img.innerStyles.Add ("left", fval+"");
			return true;
		});
		prevB = note.GetStyle("space-left");
		anims.Add (new XmlLayout.AnimDelegate (prevB.Get(0),prevB.Get(0) + 64,0,0.3f ,iTween.EaseType.easeOutQuint)).SetFunc ((float fval) => {
			note.innerStyles.Add ("space-left", fval+"");
			return true;
		});
		iTween.FadeTo(gameObject,iTween.Hash("alpha",0,"time",0.2f,"delay",0,"ignoretimescale",true));



		yield return VTime.WaitRealSecond(0.3f);
		
		// Time resumes only after the fade, so the skill object starts in running game time.
		Time.timeScale = 1;
		Skill skill = status.active_skill;
		// The caster's party index is used to pick its StatusOwner from
		// Characters.Instance.characters, so both lists must share the same order.
		int idx = Data.party.GetCharacterIndex(status);
		CreateASkillObj( skill , Characters.Instance.characters[idx] );
		
		Destroy(gameObject);
	}
	
	
	/// <summary>
	/// Returns null when the skill or its component type is missing. Otherwise it adds a component
	/// of type skill.obj on a new child of the owner, so the object moves with the owner.
	/// </summary>
	public static ActiveSkills.ASkillObj CreateASkillObj( Skill skill , StatusOwner owner ){
		if (skill != null && skill.obj != null) {
			GameObject ga = new GameObject();
			ga.transform.parent = owner.transform;
			ga.transform.localEulerAngles = Vector3.zero;
			ga.transform.localPosition = new Vector3(0,0,0);
			ActiveSkills.ASkillObj asobj = ga.AddComponent(skill.obj) as ActiveSkills.ASkillObj;
			asobj.status = owner.status;
			asobj.skill = skill;
			ga.name = skill.obj.ToString();
			// 特定のアクティブスキルを覚えておく
			if(asobj.is_canlast) {
				last_skill_no = skill.no;
			}
			return asobj;
		}
		return null;
	}

	protected override void Update ()
	{
		base.Update ();
		if (particles == null) return;
		
		// 時間は経過しているので思い切りパーティクル動かす。
		float delta_time = Time.realtimeSinceStartup - particle_old_time;
		foreach (ParticleSystem particle in particles) {
			particle.Simulate (delta_time,true,false); // ここで強制的に時間経過
		}
		particle_old_time = Time.realtimeSinceStartup;
	}
	/// <summary>
	/// 最後のアクティブスキルで登場コメントを出すの。
	/// </summary>
	public static int last_skill_no;
}
