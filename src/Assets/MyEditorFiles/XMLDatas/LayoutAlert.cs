/*
 * Builds a dialog whose text, labels, callbacks and message_mode must be set before the layout
 * loads, since OnLoad reads them once to fill and restyle the document. With no cancel label only
 * a single submit button remains. A touch on either button runs its callback and starts
 * remove_anim, which clears both callbacks, slides the dialog up and destroys the object after 0.6
 * seconds of real time.
 */
using UnityEngine;
using System.Collections;

// Show Alert Dialog

public class LayoutAlert : LayoutMenu
{
	// Callback when loading is finished
	protected override void OnLoad()
	{
		base.OnLoad();
		
		XmlLayout.DomText dom_text = (XmlLayout.DomText)doc.GetElementById("alert-text");
		dom_text.text = this.text;
		
		if(this.submit_label != null) {
			XmlLayout.DomText submit_text = (XmlLayout.DomText)(XmlLayout.DomNode)doc.GetElementsBySelector("#submit>text");
			submit_text.text = this.submit_label;
		}
		
		if(this.cancel_label == null) {
			XmlLayout.NodeList double_list = doc.GetElementsByClassName("double");
			foreach(XmlLayout.DomNode double_btn in double_list){
				// Replaces every occurrence of the substring, so a class of "btn double" becomes
				// "btn single".
				double_btn.attributes["class"] = double_btn.attributes["class"].Replace("double", "single");
			}
			
			doc.GetElementById("cancel").innerStyles.Add("existence", "nil");
			doc.GetElementById("submit").innerStyles.Add("left", "120");
		}else{
			XmlLayout.DomText cancel_text = (XmlLayout.DomText)(XmlLayout.DomNode)doc.GetElementsBySelector("#cancel>text");
			cancel_text.text = this.cancel_label;
		}
		
		// Message mode drops the alert mark and box back, restyles the text and plays a sound; the
		// plain alert drops the message back instead.
		if(message_mode){
			doc.GetElementById("alert-mark").Remove();
			doc.GetElementById("alert-text").innerStyles.Add("height", "280");
			doc.GetElementById("alert-text").innerStyles.Add("character-height", "20");
			doc.GetElementById("alert-text").innerStyles.Add("font-family", "normal");
			doc.GetElementById("alert-text").innerStyles.Add("character-color", "black");
			doc.GetElementById("alert-text").innerStyles.Add("space-top", "60%");
			
			doc.GetElementById("alert-box").innerStyles.Add("height", "476");
			doc.GetElementById("alert-box-back").Remove();
			doc.GetElementByClassName("button-box").innerStyles.Add("space-top", "-110");
			
			Sounds.Play("Sounds/bonus", null);
		}else{
			doc.GetElementById("message-box-back").Remove();
		}
		
		StartCoroutine("start_anim");
	}
	
	// Set Alert Text
	public void SetText(string text)
	{
		this.text = text;
	}
	
	public void SetText(string text, params object[] vals)
	{
		// For example SetText("{0} left", 3) stores "3 left"; a call with the text alone picks the
		// overload above, so braces in it are kept as written.
		this.text = string.Format(text, vals);
	}
	
	// Set Submit Button Text
	public void SetSubmit(string label, ClickCallback func = null)
	{
		this.submit_label = label;
		this.submit_func = func;
	}
	
	// Set Cancel Button Text
	public void SetCancel(string label, ClickCallback func = null)
	{
		this.cancel_label = label;
		this.cancel_func = func;
	}
	
	// Callback when touch XmlNode
	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "submit"){
			if(submit_func != null){
				// The callback runs while the dialog is still shown, before the exit animation
				// starts.
				submit_func();
			}
			
			StartCoroutine("remove_anim");
			return true;
		}else if(node.id == "cancel"){
			if(cancel_func != null){
				cancel_func();
			}
			
			StartCoroutine("remove_anim");
			return true;
		}
		
		return base.OnTouch(node, evt);
	}
	
	private System.Collections.IEnumerator start_anim()
	{
		if(message_mode){
			doc.transform.localPosition = Vector3.forward * -10;
			// The message slides in along z from -10, the alert drops from 10 units above;
			// ignoretimescale keeps both moving whatever the time scale.
			iTween.MoveTo(doc.gameObject, iTween.Hash("z", 0, "islocal", true, "time", 0.6f, "ignoretimescale", true, "easetype", iTween.EaseType.easeOutElastic));
		}else{
			doc.transform.localPosition = Vector3.up * 10;
			iTween.MoveTo(doc.gameObject, iTween.Hash("y", 0, "islocal", true, "time", 0.6f, "ignoretimescale", true, "easetype", iTween.EaseType.easeOutBack));
		}
		
		yield break;
	}
	
	private System.Collections.IEnumerator remove_anim()
	{
		// Clearing both callbacks keeps a further touch during the 0.6 second exit from running
		// them again.
		submit_func = null;
		cancel_func = null;
		
		// 機能制限
		XmlLayout.DomNode body = (XmlLayout.DomNode)doc.GetElementsByTagName("body");
		body.innerStyles.Add("additional-order", "120");
		body.innerStyles.Add("texture-color", "#ffffff00");
		
		iTween.MoveBy(doc.gameObject, iTween.Hash("y", 10, "islocal", true, "time", 0.6f, "ignoretimescale", true, "easetype", iTween.EaseType.easeInQuart));
		// Waits real seconds, matching the ignoretimescale move, before the whole object is
		// destroyed.
		yield return VTime.WaitRealSecond(0.6f);
		Destroy(gameObject);
	}
	
	// text 
	public string text;
	public string submit_label;
	public string cancel_label;
	
	public delegate void ClickCallback();
	
	// callback
	private ClickCallback submit_func;
	private ClickCallback cancel_func;
	
	// type alert or message
	public bool message_mode;
}
