/*
 * Adds a vertical scroll panel to menus. OnLoad slides and fades in each vline of the scroll-panel
 * with a staggered start. ScrollLine adds up the drag distance. Update then clamps the offset,
 * positions the scrollbar and redraws the panel's children.
 */
using UnityEngine;

public class LayoutMenu : LayoutPanel 
{
	Vector3 scroll = Vector3.zero;
	protected XmlLayout.DomNode scroll_panel = null;
	protected XmlLayout.DomNode scrollbar = null;
	protected override void OnLoad ()
	{
		base.OnLoad ();
		scroll_panel = (XmlLayout.DomNode)doc.GetElementsByClassName("scroll-panel");
		if(scroll_panel)
		{
			scrollbar = scroll_panel.GetElementByTagName("scrollbar");
			XmlLayout.NodeList vlines = scroll_panel.GetElementsByClassName("vline");
			int num = 0;
			foreach(XmlLayout.DomNode vline in vlines)
			{
				XmlLayout.StyleValue sval = vline.GetStyle("space-left");
				XmlLayout.DomNode snode = vline;
				// Each line slides from 200 units further right back to its styled space-left,
				// starting 0.05 s after the previous line, so the third line starts after 0.1 s.
				anims.Add(new XmlLayout.AnimDelegate(sval.fval + 200f,sval.fval,num * 0.05f,0.3f,iTween.EaseType.easeOutBack))
					.SetFunc(delegate(float fval) {
					snode.innerStyles.Add("space-left",fval.ToString());
					return true;
				});
				anims.Add(new XmlLayout.AnimDelegate(0f,1f,num * 0.05f,0.3f,iTween.EaseType.linear))
					.SetFunc(delegate(float fval) {
					snode.innerStyles.Add("opacity",fval.ToString());
					return true;
				});
				num++;
			}

		}
	}
	bool scroll_edge;
	protected override void Update ()
	{

		if(scroll_panel)
		{
			scroll_edge = false;
			Vector3 scroll_size = scroll_panel.cache.size;
			Vector3 iner_size = scroll_panel.cache.innserSizeAtLast;

				// Clamps the offset between 0 and the inner height minus the visible height. When
				// the content fits, both checks fire and the offset ends at 0.
				if(iner_size.y - scroll_size.y <= scroll.y)
				{
					scroll.y = iner_size.y - scroll_size.y;
					scroll_edge = true;
				}
				
				if(scroll.y < 0f)
				{
					scroll.y = 0f;
					scroll_edge = true;
				}
				
			if(scrollbar)
			{
				float rate_height = 0f;
				// Bar height and top are fractions of the content height: a visible height of 400,
				// an inner height of 1000 and an offset of 300 give 40% height at 30% top.
				if(iner_size.y != 0f)rate_height = scroll_size.y / iner_size.y;
				// rate_top stays 1 when there is nothing to scroll, which hides the bar.
				float rate_top = 1f;
				if(0f < (iner_size.y - scroll_size.y))rate_top = scroll.y / iner_size.y;
				if(1f <= rate_top)
				{
					scrollbar.innerStyles.Add("visibility","hidden");
				}
				else
				{
					scrollbar.innerStyles.Add("visibility","visible");
				}
				scrollbar.innerStyles.Add("height",(rate_height*100f)+"%");
				scrollbar.innerStyles.Add("top",(rate_top*100f)+"%");
			}


			scroll_panel.scrollVec = scroll;

			foreach(XmlLayout.DomNode node in scroll_panel.childNodes)
			{
				node.SendRedraw(XmlLayout.DomNode.Redraw.Position);
			}
		}
		base.Update ();
	}
	
	
	protected override bool ScrollLine (XmlLayout.DomNode node,Vector3 vec)
	{
		if(scroll_panel)
		{
			scroll.y += vec.y;
			// Returns false when the last Update clamped the offset at an edge.
			return !scroll_edge;
		}
		return false;
	}
}
