/*
 * Shows the stage background and drives the change into each dungeon stage. Start polls each frame
 * until Data.adventure exists and then sets the texture. next_stage spawns the stage's monsters,
 * after the boss alert when needed, and hands the stage's items to the character in slot 0.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GWall : MonoBehaviour {	
	public const string RESOURCE_PATH = "Places";

	public Transform vgwall;
	public Transform vbosspanel;
	public Material side_material;

	public bool animating = false;

	public static bool walking = false;
	static GWall me;
	public static GWall Instance { get { return me; } }

	void Awake() {
		me = this; 
	}
	
	IEnumerator Start() {
		while(true) {
			if(Data.adventure != null) {
				int back_no = Data.adventure.back_no;
				
				// ファイルからのテクスチャ取得を試みます
				
				Texture tex = null;
	
				// A downloaded background file is tried first, falling back to the bundled
				// back<number> texture.
				object back_text_obj = ServerData.IndividualFiles.Get("bks/" + back_no + ".png");
				if(back_text_obj != null) {
					tex = ServerData.Bytes2Texture((byte[])back_text_obj);
				}
				
				if(tex == null) {
					string tex_name = "back" + back_no;
					tex = ResourceTexture.Load(RESOURCE_PATH, tex_name);
				}
				
				renderer.material.mainTexture = tex;
				break;
			}
			yield return 0;
		}
	}

	public void NextStage() {
		StartCoroutine("next_stage");

	}
		
	IEnumerator next_stage() {
		animating = true;
		
		Dungeon dungeon = Data.CurrentDungeon();
		List<Status> monsters = dungeon.monsters;
		int[] items = dungeon.items;
		
		if(dungeon.is_boss) {
			StartCoroutine("play_alert");			
		}
		
		// 回廊の一部にエネミーが出現しない可能性があるためこの判定があります
		if(0 < monsters.Count) {
			// walking stays true while monsters are placed, including the 2.7 s boss wait.
			walking = true;
			// ボス前のアラートを聴かせます
			if(dungeon.is_boss) {
				yield return new WaitForSeconds(2.7f);
			}
	
			Places.Instance.MakeMonsters(monsters.ToArray());		
			walking = false;
		}
		// マップのアイテムはリーダーが拾う
		foreach(int item_no in items) {
			// Each item becomes a new GameObject with a Rigidbody and is queued on the chucker in
			// slot 0, so slot 0 must be occupied.
			Item item = new GameObject("Item").AddComponent<Item>();
			item.gameObject.AddComponent<Rigidbody>();
			item.SetItemType((Item.ItemType)item_no);
			Characters.Instance.characters[0].GetComponent<CharacterChucker>().AddItem(item);
		}

		animating = false;
	}
	
	/// <summary>
	/// Plays the alert three times while the boss panel shows, switches the BGM from battle to boss
	/// music, and advances the BossWait tutorial step.
	/// </summary>
	IEnumerator play_alert() {
		Sounds.Play("Sounds/alert_boss", null);
		Transform bosspanel = (Transform)Instantiate(vbosspanel);
		bosspanel.parent = Camera.main.transform;
		bosspanel.localPosition = Vector3.forward * 10;
		bosspanel.localEulerAngles = Vector3.zero;

		yield return new WaitForSeconds(0.6f);
		yield return new WaitForSeconds(0.7f);
		
		PanelChoice.Instance.ReleaseBGM("Sounds/battle_bm");
		
		Sounds.Play("Sounds/alert_boss", null);
		yield return new WaitForSeconds(1.3f);
		
		Sounds.Play("Sounds/alert_boss", null);
		PanelChoice.Instance.PlayBGM("Sounds/boss_bm", 0.4f);
		
		if(Tutorial.Instance.seek == Tutorial.SeekNo.BossWait) {
			Tutorial.Instance.NextSeek();
		}
	}
}
