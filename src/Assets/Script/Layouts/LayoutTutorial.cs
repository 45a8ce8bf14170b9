/*
 * Shows a tutorial message that slides in from the right and points a finger at its box when a
 * submit callback is set. On any touch it runs that callback, slides out to the left and destroys
 * itself. Text, callback and vertical position are set through the public methods.
 */
using UnityEngine;
using System.Collections;

public class LayoutTutorial : LayoutMenu
{
	public string text;
	public delegate void ClickCallback();
	public TouchSide back_touch_side { get { return GetComponentInChildren<TouchSide>(); } }

	ClickCallback submit_func = null;
	/// <summary>
	/// Vertical position as a fraction of the height. It is stored here when Vertical is called
	/// before doc exists and is applied in OnLoad, so 0.5 gives top 50%.
	/// </summary>
	float reserve_vertical = 0.5f;

	protected override void OnLoad ()
	{
		base.OnLoad ();
		
		(doc.GetElementById("tutorial-text") as XmlLayout.DomText).text = text;
		XmlLayout.DomNode node = doc.GetElementById("tutorial-position");
		node.innerStyles.Add("top", reserve_vertical*100+"%");
		
		StartCoroutine("start_anim");
	}
	
	public void SetText(string text) {
		this.text = text;
	}
	
	public void SetText(string text, params object[] vals) {
		this.text = string.Format(text, vals);
	}
	
	public void SetSubmit(ClickCallback func) {
		this.submit_func = func;
	}
	
	public void Vertical(float per) {
		if(doc) {
			XmlLayout.DomNode node = doc.GetElementById("tutorial-position");
			node.innerStyles.Add("top", per*100+"%");
		}
		else {
			reserve_vertical = per;
		}
	}
	
	public void Remove() {
		StartCoroutine("remove_anim");
	}
	
	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		// Every touch, on any node, calls the callback and then closes the tutorial.
		if(submit_func != null) {
			submit_func();
		}
		StartCoroutine("remove_anim");
		return true;
	}
	
	IEnumerator start_anim()
	{
		doc.transform.localPosition = Vector3.right*10;
		iTween.MoveTo(doc.gameObject, iTween.Hash("x", 0, "islocal", true, "time", 0.6f
				, "ignoretimescale", true, "easetype", iTween.EaseType.easeOutBack));
		yield return new WaitForSeconds(0.6f);
		if(submit_func != null) {
			// The finger is placed 2.5 units right of and 2.8 below the box's world position, once
			// the 0.6 s slide-in has ended.
			Tutorial.Instance.GetFinger(doc.GetElementById("tutorial-box").transform.position+new Vector3(2.5f,-2.8f,0));
		}
		yield break;
	}
	
	IEnumerator remove_anim()
	{
		if(submit_func != null) {
			Tutorial.Instance.RemoveFinger();
		}
		// Clearing the callback first means a touch during the 0.3 s exit starts remove_anim again
		// but cannot run the callback a second time.
		submit_func = null;
		
		XmlLayout.DomNode body = (XmlLayout.DomNode)doc.GetElementsByTagName("body");
		body.innerStyles.Add("additional-order", "120");
		
		iTween.MoveBy(doc.gameObject, iTween.Hash("x", -10, "islocal", true, "time", 0.3f
				, "ignoretimescale", true, "easetype", iTween.EaseType.easeInQuart));
		yield return VTime.WaitRealSecond(0.3f);
		
		GameObject.Destroy(gameObject);
		yield break;
	}
}
