/*
 * A header panel showing crystals, coins, stamina and rank; the last instance to wake is the
 * static Instance. Each Update looks up the four text elements until crystal_num is found and the
 * document exists. It then rewrites them from Data on every frame, for example 12345 coins as
 * "12,345" and stamina as "30/50". Any element that is missing is skipped.
 */
using UnityEngine;
using System.Collections;

public class LayoutHeader : LayoutPanel
{
	XmlLayout.DomText crystal_num;
	XmlLayout.DomText coin_num;
	XmlLayout.DomText stamina;
	XmlLayout.DomText lv;
	static LayoutHeader me = null;
	public static LayoutHeader Instance { get { return me; } }
	void Awake()
	{
		me = this;
	}
	protected override void Update ()
	{
		if(!crystal_num && doc)
		{
			crystal_num = (XmlLayout.DomText)doc.GetElementById ("crystal_num");
			coin_num = (XmlLayout.DomText)doc.GetElementById ("coin_num");
			stamina = (XmlLayout.DomText)doc.GetElementById ("stamina");
			lv = (XmlLayout.DomText)doc.GetElementById ("lv");
		}
		if(crystal_num)
		{
			crystal_num.text = Data.crystal_num.ToString("#,0");
		}
		if(coin_num)
		{
			coin_num.text = Data.coin_num.ToString("#,0");
		}
		if(stamina)
		{
			stamina.text = Data.player.stamina + "/" + Data.player.max_stamina;
		}
		if(lv)
		{
			lv.text = "Rank " + Data.player.lv;
		}
		base.Update ();
	}
}
