/*
 * Drives the in-stage header. Each frame it copies the coin and crystal counts from Data into the
 * header, and it shows the adventure name with a floor counter. The score text and its animation
 * are handled by the score_up coroutine. The text nodes are looked up lazily in Update, and
 * score_up starts once the score node is found. OnReady gathers the child colliders so
 * CheckHeaderCollider can test rays against the header, and it removes the pause button during the
 * tutorial. A single static Instance is set in Awake, so the header that awoke last is the one
 * returned.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutHeaderStage : LayoutPanel
{
	XmlLayout.DomText score;
	XmlLayout.DomText coin_num;
	XmlLayout.DomText crystal_num;
	XmlLayout.DomText adventure_name;
	XmlLayout.DomNode coin_icon;
	List<Collider> cols;
	static LayoutHeaderStage me = null;
	public static LayoutHeaderStage Instance { get { return me; } }
	public XmlLayout.DomNode CoinIcon { get { return coin_icon; } }
	void Awake()
	{
		me = this;
	}
	protected override void OnLoad ()
	{
		base.OnLoad ();
		coin_icon = doc.GetElementById ("coin-icon");
	}
	protected override void OnReady ()
	{
		base.OnReady ();
		// The list is filled only here, so CheckHeaderCollider needs OnReady to have run first.
		// The header's own root collider is left out, so only child elements count as hits.
		cols = new List<Collider>();
		foreach(Collider col in GetComponentsInChildren<Collider>())
		{
			if(col.gameObject!=gameObject)cols.Add(col);
		}	
		if(Tutorial.Instance.is_tutorial)
		{
			doc.GetElementById ("pause").Remove ();
		}
		StartCoroutine("test");
	}
	IEnumerator test()
	{
		XmlLayout.DomNode timing = doc.GetElementById ("time-state");
		if(!timing)yield break;
		while(true)
		{
			// Shows max_combo_timer rounded up to one decimal place: 1.23 becomes CeilToInt(12.3)
			// = 13, shown as 1.3.
			timing.domText.text = (Mathf.CeilToInt(Puzzle.Instance.max_combo_timer * 10f) / 10f).ToString()+string.Empty;
			yield return 0;
		}
	}
	protected override void Update ()
	{
		// coin_num doubles as the lookup flag: while it is unset, all four nodes are fetched again
		// on every frame.
		if(!coin_num)
		{
			score = (XmlLayout.DomText)doc.GetElementById ("score");
			coin_num = (XmlLayout.DomText)doc.GetElementById ("coin_num");
			crystal_num = (XmlLayout.DomText)doc.GetElementById ("crystal_num");
			adventure_name = (XmlLayout.DomText)doc.GetElementById ("adventure-name");
			if(score)
			{
				StartCoroutine("score_up");
			}
		}
		
		if(crystal_num)
		{
			crystal_num.text = Data.crystal_num.ToString("#,0");	
		}
		
		if(coin_num)
		{
			coin_num.text = Data.coin_num.ToString("#,0");	
		}
		
		if(Data.adventure != null)
		{
			Dungeon dungeon = Data.adventure.dungeons[MapTiles.Instance.now];

			if(adventure_name)
			{
				int now = MapTiles.Instance.now;
				// The count leaves out two dungeon entries. With 7 dungeons the label reads now/5,
				// and once now reaches 6 it becomes GOAL.
				int max = Data.adventure.dungeons.Count-2;
				string label = now+"/"+max;
				if(max < now)
				{
					label = "GOAL";
				}
				adventure_name.text = dungeon.adventure.name+"\n("+label+")";
			}
		}
		
		base.Update ();
	}
	public void ChangeHeader()
	{
		LayoutHeader lh = gameObject.AddComponent<LayoutHeader>();
		lh.path = "resources:/UIs/header.xml";
		// Swaps to the general header: a LayoutHeader on the same object loads header.xml, then
		// this stage header's document object and this component are destroyed.
		Destroy(doc.gameObject);
		Destroy(this);
	}
	IEnumerator check_coin_up()
	{
		int old = Data.coin_num;

		XmlLayout.DomNode node = doc.GetElementById("coin_num");
		XmlLayout.StyleValue sval = node.GetStyle("character-height");
		XmlLayout.AnimDelegate anim = null;
		while(true)
		{
			yield return 0;

			// On each rise in coins the previous pulse is removed, so only one runs at a time. The
			// text height pops from 110% back to its styled size over 0.2 seconds.
			if(old < Data.coin_num)
			{
				if(anim!=null)anims.Remove(anim);
				anim = anims.Add(new XmlLayout.AnimDelegate(sval.fval * 1.1f, sval.fval,0f,0.2f,iTween.EaseType.easeInBack))
					.SetFunc(delegate(float fval) {
					node.innerStyles.Add("character-height",fval.ToString());
					return true;
				});
			}
			old = Data.coin_num;
		}
	}
	IEnumerator score_up()
	{
		XmlLayout.StyleValue sval = score.GetStyle("character-height");
		XmlLayout.AnimDelegate anim = null;
		int old = Data.party.iscore;
		while(true)
		{
			yield return 0;

			if(old < Data.party.iscore)
			{
				int now = Data.party.iscore;
				// The score text counts up from the last shown value to the new one with a bounce
				// over 0.5 seconds, while its height pulses down from 150%.
				anim = anims.Add(new XmlLayout.AnimDelegate((float)old,(float)now,0f,0.5f,iTween.EaseType.easeOutBounce))
					.SetFunc(delegate(float fval) {
					score.text = Mathf.RoundToInt(fval).ToString("#,0");
					return true;
				});
				old = now;

				anim = anims.Add(new XmlLayout.AnimDelegate(sval.fval * 1.5f, sval.fval,0f,0.2f,iTween.EaseType.easeOutCirc))
					.SetFunc(delegate(float fval) {
					score.innerStyles.Add("character-height",fval.ToString());
					return true;
				});
				
				// Waiting 0.2 real seconds groups rapid gains. Rises during the wait are picked up
				// on the next pass and animate from the last shown score.
				yield return VTime.WaitRealSecond(0.2f);
			}
		}
	}
	public bool CheckHeaderCollider(Ray ray)
	{
		RaycastHit hit;
		foreach(Collider col in cols)
		{
			if(col.Raycast(ray,out hit,float.MaxValue))
			{
				return true;
			}
		}
		return false;
	}
	protected override bool OnDown (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "pause")
		{
			Places.Instance.PauseAlert();
			return true;
		}
		// The slow and fast buttons step max_combo_timer by 0.1 per press, and the time-state
		// readout started in OnReady shows the result.
		if(node.id == "slow")
		{
			Puzzle.Instance.max_combo_timer += 0.1f;
			return true;
		}
		if(node.id == "fast")
		{
			Puzzle.Instance.max_combo_timer -= 0.1f;
			return true;
		}
		if(node.id == "puzzle")
		{
			Puzzle.Instance.Shuffle();
			return true;
		}
		return base.OnDown (node, evt);
	}
	
}
