/*
 * Shows the notice board and, the first time it opens on each new UTC day, a chain of reward
 * alerts. Only an exact LayoutInfoList runs the notice and reward code; subclasses get just the
 * base setup and the text_height resizing. The chain is built back to front as callbacks: streak
 * bonus, then cumulative bonus, then helper results, then invitation results or a review request.
 * Each alert's OK starts the next one. When no new day has begun, the chain starts at the helper
 * step.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class LayoutInfoList : LayoutMenu 
{
	protected override void OnReady()
	{
		base.OnReady();
		StartCoroutine("text_height");

		if(GetType()!=typeof(LayoutInfoList))return;

		string msg = string.Empty;
		List<string> texts = ServerData.GetInformations();
		foreach(string text in texts)
		{
			msg += text+"\n\n";
		}
	
		XmlLayout.DomNode node = doc.GetElementByClassName("info");
		node.domText.text = msg;
		// With no notices the joined text is empty, so a no-notices message is shown instead.
		if(node.domText.text == string.Empty)node.domText.text = "現在、お知らせはありません。";
		
		LayoutAlert.ClickCallback invitation_func = null;
		if(ServerData.server_invitationpoints != null)
		{
			if(ServerData.server_invitationpoints.Count != 0)
			{
				string invitation_message = "■招待結果■\n\n";
				int add_friendpoint = 0;
				int add_coin = 0;
				{
					int cnt = 0;
					// Only key 1 of the invitation counts is read. Each invitee is worth 100
					// friend points and 1000 coins, so 2 invitees give 200 and 2000.
					ServerData.server_invitationpoints.TryGetValue(1,out cnt);
					invitation_message += cnt + "人が招待コードを入力しました。";
					add_friendpoint += 100 * cnt;
					add_coin += 1000 * cnt;
				}
				invitation_message += "\n";
				if(add_friendpoint!=0)
				{
					invitation_func = delegate() {
						invitation_message += Messages.Message.CalcPresent("invitation_bonus",0,0,add_friendpoint,add_coin,null);
					
						// The counts are cleared and saved when this alert is built, after the
						// reward text has been added.
						ServerData.server_invitationpoints.Clear();
						Data.Save();
						LayoutAlert alert = PanelChoice.Instance.CreateAlert();
						alert.message_mode = true;
						alert.SetText(invitation_message);
						alert.SetSubmit("OK",null);
					};
				}
			}
		}
		
		LayoutAlert.ClickCallback helper_func = null;
		if(ServerData.server_friendpoints != null)
		{
			if(ServerData.server_friendpoints.Count != 0)
			{
				string helper_message = "■助っ人結果■\n\n";
				int add_friendpoint = 0;
				// Key 1 counts adventurers helped and key 2 counts friends helped, at 5 and 10
				// points each: 3 and 2 give 15 + 20 = 35.
				for(int i = 1;i <= 2;i++)
				{
					int cnt = 0;
					ServerData.server_friendpoints.TryGetValue(i,out cnt);
					if(i == 2)
					{
						helper_message += cnt + "人のフレンドの助っ人をしました。";
						add_friendpoint += 10 * cnt;
					}
					else
					{
						helper_message += cnt + "人の冒険者と\n";
						add_friendpoint += 5 * cnt;
					}
				}
				helper_message += "\n";
				if(add_friendpoint!=0)
				{
					helper_func = delegate() {
						helper_message += Messages.Message.CalcPresent("helper_bonus",0,0,add_friendpoint,0,null);
					
						ServerData.server_friendpoints.Clear();
						Data.Save();
						LayoutAlert alert = PanelChoice.Instance.CreateAlert();
						alert.message_mode = true;
						helper_message += "\n現在" + Data.friend_point.ToString("#,0") + "ポイントです。";
						alert.SetText(helper_message);
						alert.SetSubmit("OK",null);
					};
				}
			}
		}

		LayoutAlert.ClickCallback review_func = null;

		// Without a helper result this delegate stands in for the helper step. It captures
		// review_func as a variable, so the assignment further down is still seen when it runs.
		// Invitation results take priority over the review request.
		if(helper_func==null)helper_func = delegate() { if(invitation_func!=null)invitation_func(); else if(review_func!=null)review_func(); };
		// Counts whole days since the last recorded login. One day continues the streak, two or
		// more restart it at 1 after the increment below, and zero skips all login bonuses.
		System.TimeSpan span = DateTime.UtcNow - Data.one_date;
		if(1 <= span.Days)
		{
			if(2 <= span.Days)
			{
				Data.one_day_cnt = 0;
			}
			Data.one_date = DateTime.UtcNow;
			Data.one_day_cnt++;
			Data.total_day_cnt++;
			
			ResourceStrings st = null;
			// A bonus table saved from the server is preferred, and the bundled login_bonus
			// resource is the fallback.
			string login_bonus = (string)SavePath.DeSerialize("login_bonus.txt","serverterms");
			if(login_bonus != null)
			{
				st = ResourceStrings.Parse(login_bonus);
			}
			if(st == null)
			{
				st = new ResourceStrings("login_bonus");
			}
			
			int x_day = 0;
			for(int i = 0;i < st.Count;i++)
			{
				ResourceHash hash = st[i];
				// x_day is the highest day among the streak rows (total 0), and longer streaks are
				// capped to it. With days 1 to 7, a 9-day streak gets the day-7 reward.
				if(hash.Int("total") == 0 && x_day < hash.Int("day"))x_day = hash.Int("day");
			}
			
			int cnt = Data.one_day_cnt;
			if(x_day < cnt)cnt = x_day;
			
			int total_count = Data.total_day_cnt;
			
			ResourceHash total_hash = null;
			ResourceHash one_hash = null;
			for(int i = 0;i < st.Count;i++)
			{
				ResourceHash hash = st[i];
				if(hash.Int("total") == 0)
				{
					if(hash.Int("day") == cnt)
					{
						one_hash = hash;
					}
				}
				else
				{
					// Cumulative rows match only on the exact total day count, so a day whose
					// count has no row gets no cumulative reward.
					if(hash.Int("day") == total_count)
					{
						total_hash = hash;
					}
				}
			}
			LayoutAlert.ClickCallback one_func = null;
			if(total_hash != null)
			{
				one_func = delegate() {
					
						string total_message = "\n■通算ログインボーナス■\n\n";
							total_message += "通算"+Data.total_day_cnt+"日目！\n\n";
						Status total_status = null;
						{
							ResourceHash monster = total_hash.Hash("monster");
							if(monster.Int("no") != 0)
							{	
								total_status = new Status(monster.Int("no"));
							}
						}
						total_message += Messages.Message.CalcPresent("total_login_bonus",Data.one_day_cnt,total_hash.Int("crystal"),total_hash.Int("friend"),total_hash.Int("coin"),total_status);
						Data.Save();
						LayoutAlert alert = PanelChoice.Instance.CreateAlert();
						alert.message_mode = true;
						alert.SetText(total_message);
						alert.SetSubmit("OK",helper_func);
					};
			}
			// With no cumulative reward, the streak alert's OK goes straight to the helper step.
			if(one_func == null)
			{
				one_func = delegate() {
					helper_func();
				};
			}
			if(one_hash != null)
			{
				
				string one_message = "\n■連続ログインボーナス■\n\n";
				one_message += "連続"+Data.one_day_cnt+"日目！\n\n";
				Status mons = null;
				{
					ResourceHash monster = one_hash.Hash("monster");
					if(monster.Int("no") != 0)
					{	
						mons = new Status(monster.Int("no"));
					}
				}
				one_message += Messages.Message.CalcPresent("continue_login_bonus",Data.one_day_cnt,one_hash.Int("crystal"),one_hash.Int("friend"),one_hash.Int("coin"),mons);
				Data.Save();
				
				LayoutAlert alert = PanelChoice.Instance.CreateAlert();
				alert.message_mode = true;
				alert.SetText(one_message);
				alert.SetSubmit("OK",one_func);
				
				// A review request is offered on every fifth streak day until the player has
				// chosen to review once.
				if(Data.one_day_cnt % 5 == 0 && PlayerPrefs.GetInt("review_click",0) == 0)
				{

					review_func = delegate() {
						string review_message = "<height=80%>いつも遊んでくれてありがとう！\n\nもしよかったら、\nぷにバトの楽しい思い出をレビューしてね\n\nレビューを書いて\nフレンドポイント200ptＧＥＴ！</height>";
						if(ServerData.server_invitationpoints != null)ServerData.server_invitationpoints.Clear();
						Data.Save();
						LayoutAlert review_alert = PanelChoice.Instance.CreateAlert();
						review_alert.SetText(review_message);
						review_alert.SetSubmit("レビューする",delegate() {
							// Setting review_click stops further requests. The store page then
							// opens and a 200 friend point bonus text is shown.
							PlayerPrefs.SetInt("review_click",1);
							Application.OpenURL("https://play.google.com/store/apps/details?id=com.example.game.app");
							string message = "レビューを書いてくれてありがとう！\n\n";
							message += Messages.Message.CalcPresent("review_bonus",Data.one_day_cnt,0,200,0,null);
							Data.Save();
							LayoutAlert alert = PanelChoice.Instance.CreateAlert();
							alert.message_mode = true;
							alert.SetText(message);
							alert.SetSubmit("OK",null);
						});
						review_alert.SetCancel("また後で",null);
					};
				}
				
			
			}
			else
			{
				// No streak row matches this day, so the chain starts at the cumulative step.
				one_func();
			}
		}
		else
		{
			helper_func();
		}
	}
	public override void OnDelete ()
	{
		Reward.Instance.CheckAppcReward("rew_crystal_1");
		base.OnDelete ();
	}
	IEnumerator text_height()
	{
		XmlLayout.DomNode text = doc.GetElementByClassName("info");
		XmlLayout.DomNode scroll = doc.GetElementByClassName("info-wrapper");
		float old_height = 0f;
		while(true)
		{
			if(!text)yield break;
			// Gives the height in layout units: the rendered world height divided by the node's
			// zoom.
			float height = text.renderer.bounds.size.y / text.zoom;
			if(height != old_height)
			{
				scroll.innerStyles.Add("height",height+string.Empty);
				scroll.cache.parent.SendRedraw(XmlLayout.DomNode.Redraw.Cache);
				old_height = height;
			}
			yield return 0;
		}
	}
	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id== "submit" || node.id == "cancel")
		{
			PanelChoice.Instance.Back();
			return true;
		}
		return base.OnTouch (node, evt);
	}
}
