/*
 * Lists the help entries of one category, chosen by the no stored on the touched category row. It
 * exposes the full help resource through a static Instance, which the detail panel reads.
 */
using UnityEngine;

public class LayoutHelpList : LayoutPanel 
{
   	public static LayoutHelpList Instance { get { return me; } }
	static LayoutHelpList me = null;
	void Awake()
	{
		me = this;
	}
	public override bool back_reload { get { return false; } }
	public ResourceStrings resource_datas;
	protected override void OnReady ()
	{
		base.OnReady ();
		((XmlLayout.DomText)doc.GetElementById("title-text")).Format((string)before_node["name"]);
		int no = (int)before_node["no"];

		resource_datas = new ResourceStrings("helps");
		ResourceHash search = new ResourceHash();
		search["cat"] = no.ToString();

		// Select keeps the rows whose cat equals the category number; for example, no 2 keeps the
		// rows with cat "2".
		ResourceStrings st = resource_datas.Select(search);

		XmlLayout.DomNode node = doc.GetElementByClassName("line-box");
		if(node)
		{
			ScrollList list = Liner(".line-box",".line",st);
			list.show_margin = 1f;
		}
	}
	protected override void SetLine (XmlLayout.DomNode node, int idx, object obj)
	{
		ResourceHash hash = (ResourceHash)obj;
		XmlLayout.DomText text = (XmlLayout.DomText)node.GetElementByClassName("name");
		text.text = hash["name"];
		node["name"] = hash["name"];
		// Stores hash.idx rather than the row's position, because LayoutHelp looks it up in the
		// unfiltered resource_datas.
		node["idx"] = hash.idx;
	}
}
