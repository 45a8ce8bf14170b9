/*
 * Skill panel that slides down into view and back up out of view. Start sets its size, computes
 * the shown position pos and parks it one unit above. OnLoad collects the skill lines and hides
 * the panel until Show(true).
 */
using UnityEngine;

public class SkillPanel : LayoutPanel
{

	XmlLayout.NodeList skill_lines;


	static SkillPanel me = null;
	public static SkillPanel Instance
	{
		get
		{
			return me;
		}
	}
	void Awake ()
	{
		me = this;
	}

	// Use this for initialization
	protected override void Start ()
	{
		size = new Vector3 (5.5f, 3f, 1);
		base.Start ();

		pos = new Vector3 (-size.x / 2, size.y + 1.8f, -0.2f);
		transform.localPosition = pos;
		transform.localPosition = pos + Vector3.up * 1;
	}

	protected override void OnLoad ()
	{
		base.OnLoad ();
		// Rows filled by DrawSkill from the party.
		skill_lines = doc.GetElementsBySelector ("#skill-box .line");
		gameObject.SetActive (false);
	}

	protected override void OnReady ()
	{
		base.OnReady ();
	}


	Vector3 pos = Vector3.zero;
	bool old_show = false;
	public void Show (bool show_flag)
	{
		// Repeated calls with the same value are ignored; since old_show starts false, the first
		// Show(false) does nothing.
		if (old_show == show_flag) {
			return;
		}
		if (show_flag) {
			gameObject.SetActive (true);
			// Both tweens share one name, so each move addresses the same named tween.
			iTween.MoveTo (gameObject, iTween.Hash (
				"name", "skilldrag",
				"position", pos,
				"islocal", true,
				"time", 0.5f,
				"ignoretimescale", true,
				"easetype", iTween.EaseType.easeOutBack
			));
		} else {
			iTween.MoveTo (gameObject, iTween.Hash (
				"name", "skilldrag",
				"position", pos + Vector3.up * 1,
				"islocal", true,
				"time", 0.5f,
				"ignoretimescale", true,
				"easetype", iTween.EaseType.easeInBack,
				"oncomplete", "hide"
			));
		}
		old_show = show_flag;
	}
	/// <summary>
	/// Called by name by iTween's oncomplete after the hide slide.
	/// </summary>
	void hide ()
	{
		gameObject.SetActive (false);
	}
	
	public void DrawSkill ()
	{
		LayoutParty.DrawSkills(Data.party, skill_lines);
	}
}
