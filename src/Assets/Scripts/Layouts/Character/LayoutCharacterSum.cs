/*
 * Plays the merge animation after a level-up. The base monster is shown with the material monsters
 * from LayoutCharacterUp; the materials rise, fly into the base's lower-right area and fade, then
 * the base shakes and fades under a light effect. A character detail panel then replaces this one.
 * Footer buttons are disabled from load until the panel is deleted, and loading also tells the
 * previous LayoutCharacterUp panel to reload when it is returned to. Any touch sets anim_type to
 * 2, which skips the remaining waits that are gated on anim_type 1.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutCharacterSum : LayoutCharacter
{
	public override int animate_type
	{
		get
		{
			return AnimateType.None;
		}
	}

	public override Status status
	{
		get
		{
			return LayoutCharacterUp.base_status;
		}
	}

	public Status base_status
	{
		get
		{
			return LayoutCharacterUp.base_status;
		}
	}

	public Status[] add_statuses
	{
		get
		{
			return LayoutCharacterUp.add_statuses;
		}
	}

	public override void OnDelete()
	{
		LayoutFooter.Instance.EnableButtons(true);
		base.OnDelete();
	}

	protected List<Transform> sub_characters = new List<Transform>();

	protected DomNode main_node;
	protected override void OnLoad()
	{
		LayoutFooter.Instance.EnableButtons(false);
		base.OnLoad();
		NodeList sub_nodes = doc.GetElementsByClassName("monster");

		main_node = doc.GetElementById("detail-img");
		main_node["character"] = status;
		// The exp and slot count saved by LayoutCharacterUp's OnLoad travel on this node, which
		// later becomes the detail panel's before_node.
		main_node["add_exp"] = LayoutCharacterUp.add_exp;
		main_node["add_status_num"] = LayoutCharacterUp.add_status_num;
		main_character = main_node.transform;

		int idx = 0;

		// There must be no more monster nodes than slots. Empty slots hide their node and are left
		// out of the animation.
		foreach (DomNode n in sub_nodes)
		{
			Status status = add_statuses[idx];
			LayoutCharacterList.SetCharacterLine(n, status);
			n["character"] = status;
			n["index"] = idx;

			if (status == null)
			{
				n.innerStyles.Add("existence", "nil");
			}
			else
			{
				sub_characters.Add(n.transform);
			}

			idx++;
		}

		((LayoutCharacterUp)PanelChoice.Instance.before).SetSumed();
	}

	protected override void OnReady()
	{
		base.OnReady();

		StartCoroutine("anim");
	}

	protected int anim_type;
	protected override bool OnTouch(DomNode node, TouchSide.Event evt)
	{
		anim_type = 2;
		return base.OnTouch(node, evt);
	}

	protected Transform main_character;
	protected Vector3 center;
	protected int main_sortingorder;
	protected virtual IEnumerator anim()
	{
		// Waits one frame before reading positions and bounds.
		yield return 0;

		anim_type = 1;
		Vector3 img_size = main_character.renderer.bounds.size;
		Vector3 pos = main_character.position;

		iTween.MoveTo(main_character.gameObject, iTween.Hash(
			"position", pos,
			"time", 0.3f,
			"easetype", iTween.EaseType.easeOutCirc
		));

		// Takes the first material's size, so at least one material must be present.
		Vector3 sub_size = sub_characters[0].GetComponent<DomNode>().spacedSize;

		yield return new WaitForSeconds(1f);

		foreach (Transform sub in sub_characters)
		{
			iTween.MoveTo(sub.gameObject, iTween.Hash(
				"position", sub.position + Vector3.up * 2f + Vector3.forward * -1f,
				"time", 0.3f,
				"easetype", iTween.EaseType.easeOutCirc
			));
		}

		yield return new WaitForSeconds(0.3f);

		// The point where materials converge, offset from the base's position by half the size
		// difference. For example, a 4x4 base and a 1x1 material give 1.5 down and 1.5 right.
		center =
			main_character.transform.position
			+ Vector3.up * -(img_size.y - sub_size.y) / 2f
			+ Vector3.right * (img_size.x - sub_size.x) / 2f;

		int cnt = 0;

		foreach (Transform sub in sub_characters)
		{
			// Each material starts 0.2 s after the previous one; on arrival, sub_end spawns a
			// flash at center.
			iTween.MoveTo(sub.gameObject, iTween.Hash(
				"position", center,
				"delay", 0.2f * cnt,
				"time", 0.3f,
				"easetype", iTween.EaseType.easeInBack,
				"oncomplete", "sub_end",
				"oncompletetarget", gameObject
			));
			iTween.FadeTo(sub.gameObject, iTween.Hash(
				"alpha", 0,
				"delay", 0.2f * (cnt + 1) + 0.2f,
				"time", 0.2f
			));

			cnt++;
		}

		if (anim_type == 1)
		{
			yield return new WaitForSeconds(0.3f);
		}

		// The shake lasts 0.2 s per material plus 0.5 s, so 3 materials shake for 1.1 s.
		iTween.ShakePosition(main_character.gameObject, new Vector3(0.4f, 0.4f, 0f), cnt * 0.2f + 0.5f);

		AudioSource audio = Sounds.Play("Sounds/character_sum");
		audio.volume *= 3f;

		GameObject effect = (GameObject)GameObject.Instantiate(Resources.Load<GameObject>("CartoonEffects/CFXM_CircularLightWall"));
		effect.transform.parent = main_character;
		effect.transform.localPosition = Vector3.up * -img_size.y + Vector3.right * img_size.x / 2f;
		// Effect renderers are drawn one sorting order above the base image.
		main_sortingorder = main_character.renderer.sortingOrder;

		foreach (
			Renderer rend in effect.GetComponentsInChildren<Renderer>())
		{
			rend.sortingOrder = main_sortingorder + 1;
		}

		if (anim_type == 1)
		{
			yield return new WaitForSeconds(cnt * 0.2f);
		}

		if (anim_type == 1)
		{
			yield return new WaitForSeconds(0.5f);
		}

		iTween.FadeTo(main_character.gameObject, iTween.Hash(
			"alpha", 0,
			"time", 1f
		));

		if (anim_type == 1)
		{
			yield return new WaitForSeconds(1f);
		}

		// Replaces this panel with a character panel opened from main_node.
		LayoutPanel panel = PanelChoice.Instance.Create("character");
		panel.before_node = main_node;

		PanelChoice.Instance.ChangeCurrent(panel);
		PanelChoice.Instance.Remove(this);
	}

	/// <summary>
	/// Called through iTween's oncomplete as each material reaches center, and places a flash
	/// there.
	/// </summary>
	public void sub_end()
	{
		Debug.Log("sub_end");

		GameObject effect = (GameObject)GameObject.Instantiate(Resources.Load<GameObject>("CartoonEffects/CFXM_Flash"));
		effect.transform.position = center;

		foreach (
			Renderer rend in effect.GetComponentsInChildren<Renderer>())
		{
			rend.sortingOrder = main_sortingorder + 1;
		}
	}
}
