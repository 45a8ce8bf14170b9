/*
 * Runs the loading screen between scenes. Show fades it in and starts server_check, which
 * downloads queued monster files and, once per run, a missing background image. It then clears the
 * panel stack and removes the header and footer. Next it waits for logging and, in the title
 * scene, for friend data, and finally loads the target scene asynchronously. The screen stays up
 * for at least 2 seconds, and Update animates one to three trailing dots on the loading text.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class LayoutLoading : LayoutPanel 
{

	string loading_str;
	XmlLayout.DomNode text;
	float timer;
	static LayoutLoading me = null;
	public static LayoutLoading Instance { get { return me; } }
	void Awake()
	{
		me = this;
	}
	protected override void OnLoad ()
	{
		base.OnLoad ();
		// Starts hidden. Show activates it and ignores calls while it is already shown.
		gameObject.SetActive(false);
		text = doc.GetElementById("loading-str");
		loading_str = ((XmlLayout.DomText)text).text;
		ResourceStrings st = new ResourceStrings("loadings");
		// A random row of the loadings resource supplies the hint text.
		int no = UnityEngine.Random.Range(0,st.Length);
		ResourceHash mon = st[no];
		doc.GetElementById("hint-str").domText.text = mon["note"];
		if(AdMobManager.instance)
		{
			AdMobManager.instance.show();
		}
	}
	
	public void Show(string level)
	{
		if(gameObject.activeSelf)return;
		gameObject.SetActive(true);
		
		StartCoroutine("server_check",level);
		anims.Add(new XmlLayout.AnimDelegate(0f,1f,1f,iTween.EaseType.easeOutBack))
			.SetFunc(delegate(float fval) {
			doc.innerStyles.Add("opacity",fval.ToString());
			return true;
		});
	}
	
	
	List<int> loading_monsters = new List<int>(); 
	
	/// <summary>
	/// Queues a monster number for download; a number already in the queue is not added again.
	/// </summary>
	public void AddMonsterNo(int no)
	{
		if(!loading_monsters.Contains(no))
		{
			loading_monsters.Add(no);
		}
	}
	
	IEnumerator server_check(string level)
	{
	
		float start_time = Time.realtimeSinceStartup;
		if(PanelChoice.Instance)
		{
			PanelChoice.Instance.ReleaseAllBGM();
		}
		
		GoogleAnalytics.Instance.ForceSendLog();
		
		bool background_flag = true;
		


		while(true)
		{
			ServerData.IndividualFiles mimgs = new ServerData.IndividualFiles();
				

				// Takes up to 10 queued monsters per batch, one per frame. The outer loop repeats
				// until the queue is empty.
				while(mimgs.Count < 10)
				{
					if(loading_monsters.Count == 0)break;
					mimgs.AddMonster(loading_monsters[0]);
					loading_monsters.RemoveAt(0);
					yield return 0;
				}


			
				if(background_flag)
				{
					if(Data.adventure!=null)
					{
						string tex_name = "back"+Data.adventure.back_no;
						Texture2D back_tex = ResourceTexture.Load("Places",tex_name);
						// The background is downloaded only when there is no bundled texture for
						// the adventure's back_no.
						if(!back_tex) mimgs.Add("bks/"+Data.adventure.back_no+".png");
					}
					background_flag = false;
				}
				
				// Holds 0 while loading, 1 on success and 2 on failure, as set by the Load
				// callback.
				int waiting_img = 0;
				mimgs.Load (delegate(bool success) {
					if(success)
					{
						waiting_img = 1;
					}
					else waiting_img = 2;
				});
				
				while(waiting_img == 0)yield return 0;
				
				if(waiting_img == 2)
				{
					// A failure while entering a stage stops here with an alert whose OK reloads
					// the current scene. For any other level, downloading stops and scene loading
					// carries on.
					if(level == "stage")
					{
						gameObject.SetActive(false);
						LayoutAlert alert = PanelChoice.Instance.CreateAlert();
						alert.SetText("サーバーとの接続に失敗しました。");
						
							alert.SetSubmit("ＯＫ",delegate() {
								Application.LoadLevel(Application.loadedLevelName);
						});
						yield break;
					}
					break;
				}
				if(loading_monsters.Count == 0)break;
		}		
		
		loading_monsters.Clear();
		if(PanelChoice.Instance)
		{
			PanelChoice.Instance.AllRemove();
		}
		
		if(transform.parent.GetComponentInChildren<LayoutHeader>())
		{
			Destroy(transform.parent.GetComponentInChildren<LayoutHeader>().gameObject);
		}
		
		if(transform.parent.GetComponentInChildren<LayoutFooter>())
		{
			Destroy(transform.parent.GetComponentInChildren<LayoutFooter>().gameObject);
		}
		while(GLog.Instance.log_state != GLog.Values.State.NoLoad)
		{
			yield return 0;
		}
		if(Application.loadedLevelName == "title")
		{
			// In the title scene the wait ends when term values fail, when both friend lists are
			// loaded, or when logging starts loading.
			while(
				ServerData.term_values.state != GLog.Values.State.Error
				&&
				(ServerData.friend_state < GLog.Values.State.Loaded 
					|| ServerData.friendorder_state < GLog.Values.State.Loaded 
					)
					&& GLog.Instance.log_state != GLog.Values.State.Loading
					)
			{
				yield return 0;
			}
		}
		while(Time.realtimeSinceStartup - start_time < 2f)yield return 0;
		
		Resources.UnloadUnusedAssets();
		GC.Collect();
		Application.LoadLevelAsync(level);
	}
	protected override void Update ()
	{
		base.Update ();
		timer += Time.deltaTime;
		int time = (int)timer;
		string code = string.Empty;
		// Adds time % 3 + 1 dots: one dot at 0.5 s, two at 1.2 s, three at 2.9 s, and one again at
		// 3.1 s.
		for(int i = 0;i < time % 3 + 1;i++)
		{
			code += ".";
		}
		((XmlLayout.DomText)text).text = loading_str + code;
	}
}
