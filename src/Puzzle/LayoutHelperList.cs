/*
 * Builds the list of possible helpers for an adventure. Helpers and friends are reloaded from the
 * server if they are missing or failed, then a coroutine waits until both are loaded before
 * running the base setup and filling the list, helpers first. If neither list has anyone, an alert
 * offers to depart without a helper or to go back. Touching go-stage opens the party-helper panel,
 * and touching a character node opens the character panel; each panel receives the touched node as
 * before_node.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutHelperList : LayoutPanel 
{
	public override bool back_reload { get { return false; } }
	protected override void OnReady ()
	{
		XmlLayout.DomNode node = doc.GetElementByClassName("line-box");
		if(node)
		{
			Debug.Log("helper_state:"+ServerData.helper_state);
			if(ServerData.helper_state == GLog.Values.State.Error || ServerData.helper_state == GLog.Values.State.NoLoad)
			{
				Debug.Log("ServerData.LoadHelpers");
				ServerData.LoadHelpers();
			}
			Debug.Log("friend_state:"+ServerData.friend_state);
			if(ServerData.friend_state == GLog.Values.State.Error || ServerData.friend_state == GLog.Values.State.NoLoad)
			{
				Debug.Log("ServerData.LoadFriends");
				ServerData.LoadFriends();
			}
			StartCoroutine("wait_loaded",node);
		}
	}
	IEnumerator wait_loaded(XmlLayout.DomNode line_box)
	{
		// Any state below Loaded counts as pending, so this waits until both lists have finished
		// loading.
		while(ServerData.helper_state < GLog.Values.State.Loaded || ServerData.friend_state < GLog.Values.State.Loaded)
		{
			Debug.Log("helper_state+friend_state:" + ServerData.helper_state + ", " + ServerData.friend_state );
			yield return 0;
		}
		
		List<ServerData.OtherUser> users = new List<ServerData.OtherUser>();
		foreach(ServerData.OtherUser user in ServerData.get_helpers())
		{
			users.Add(user);
		}
		foreach(ServerData.OtherUser user in ServerData.get_friends(ServerData.FriendOrder.Friend))
		{
			users.Add(user);
		}

		// The base setup runs only here, after the data is ready, rather than in OnReady.
		base.OnReady ();
		
		if(users.Count == 0)
		{
			LayoutAlert alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("助っ人もフレンドも\n取得できませんでした。\n\nこのまま冒険を始めますか？");
			// Departing opens party-helper without setting before_node, so no helper row is passed
			// on.
			alert.SetSubmit("出発する",delegate() {
				ResetFocus();
				LayoutPanel panel = PanelChoice.Instance.Create("party-helper");
				if(panel)
				{
					PanelChoice.Instance.ChangeCurrent(panel);
				}
			});
			alert.SetCancel ("しない",delegate() {
				PanelChoice.Instance.Back();
			});
		}
		else
		{
			ScrollList scroll_list = Liner(".line-box",".line",users);
			scroll_list.show_margin = 1f;
		}
	}
	protected override bool OnTouch (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "go-stage")
		{
			ResetFocus();
			LayoutPanel panel = PanelChoice.Instance.Create("party-helper");
			if(panel)
			{
				panel.before_node = node;
				PanelChoice.Instance.ChangeCurrent(panel);
				return true;
			}
			// The touch counts as handled even when the panel could not be created.
			return true;
		}
		if(node["character"] != null)
		{
			ResetFocus();
			LayoutPanel panel = PanelChoice.Instance.Create("character");
			if(panel)
			{
				panel.before_node = node;
				PanelChoice.Instance.ChangeCurrent(panel);
				return true;
			}
			return true;
		}
		return base.OnTouch (node,evt);
	}
	protected override void SetLine (XmlLayout.DomNode node, int idx, object obj)
	{
		ServerData.OtherUser user = (ServerData.OtherUser)obj;
		XmlLayout.DomText text = (XmlLayout.DomText)node.GetElementByClassName("name");
		text.text = user.name;
		
		// Each row template carries both a helper badge and a friend badge; the one that does not
		// apply is removed.
		if(user.is_friend)
		{
			node.GetElementByClassName("helper").Remove();
		}
		else
		{
			node.GetElementByClassName("friend").Remove();
		}
		
		
		XmlLayout.DomText date = (XmlLayout.DomText)node.GetElementByClassName("last-play");
		date.text = user.last_play;
		
		XmlLayout.DomText rt = (XmlLayout.DomText)node.GetElementByClassName("rt");
		// The rank shown is the level derived from the user's experience.
		rt.text = "ランク."+Status.ExpToLevel(user.exp).ToString("#,0");

		LayoutCharacterList.SetCharacterLine(node.GetElementByClassName("monster"),user.rnd_status);
		node["user"] = user;
	}
	protected override bool OnLongDown (XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node["character"] != null)
		{
			ResetFocus();
			LayoutPanel panel = PanelChoice.Instance.Create("character");
			if(panel)
			{
				panel.before_node = node;
				PanelChoice.Instance.ChangeCurrent(panel);
				return true;
			}
			return true;
		}
		return base.OnLongDown (node, evt);
	}
}
