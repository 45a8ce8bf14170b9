/*
 * Lists help categories from the help_categorys resource. Each row is tagged with its name and a
 * 1-based number that the help list uses as its category filter.
 */
using UnityEngine;

public class LayoutHelpCategoryList : LayoutPanel 
{
	public override bool back_reload { get { return false; } }
	public ResourceStrings resource_datas;
	protected override void OnReady ()
	{
		base.OnReady ();
		resource_datas = new ResourceStrings("help_categorys");
		XmlLayout.DomNode node = doc.GetElementByClassName("line-box");
		if(node)
		{
			ScrollList list = Liner(".line-box",".line",resource_datas);
			list.show_margin = 1f;
		}
	}
	protected override void SetLine (XmlLayout.DomNode node, int idx, object obj)
	{
		ResourceHash hash = (ResourceHash)obj;
		XmlLayout.DomText text = (XmlLayout.DomText)node.GetElementByClassName("name");
		text.text = hash["name"];
		node["name"] = hash["name"];
		// Row 0 gets no 1, which matches cat "1" in the helps resource.
		node["no"] = idx+1;
	}
}
