/*
 * Shows one help entry. The title comes from the touched row's name, and the note comes from
 * LayoutHelpList's full resource list at the row's stored idx, so that list must still exist when
 * this panel opens.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutHelp : LayoutInfoList 
{
	public override bool back_reload { get { return false; } }
	protected override void OnReady ()
	{
		StartCoroutine ("ready");
	}
	IEnumerator ready()
	{
		int idx = (int)before_node["idx"];
		((XmlLayout.DomText)doc.GetElementById("title-text")).Format((string)before_node["name"]);
		ResourceHash hash = LayoutHelpList.Instance.resource_datas[idx];

		string note = hash["note"];
		base.OnReady ();

		XmlLayout.DomNode text_node = doc.GetElementByClassName("info");
		text_node.domText.text = note;
		yield break;
	}
}
