/*
 * Component for a pickable item, holding its type, a lazily built ItemResult and the catch
 * sequence. Catch records the catching Status, plays a sound and makes the body kinematic.
 * CatchAnim later runs catch_anim, which strips physics, spins the item and parents it above the
 * catcher's CharacterChucker. It then hands the result to that chucker through RunCatch and drops
 * the item away. catcher must be set by Catch first, or the catch steps cannot find the right
 * character.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Item : MonoBehaviour {
	/// <summary>
	/// None is -1, and End marks one past the last real type.
	/// </summary>
	public enum ItemType {
		None = -1,
		Dice = 0,
		Gem = 1,
		Ring = 2,
		Pendent = 3,
		Ingot = 4,
		PotionBottle = 5,
		PotionFlask = 6,
		Purse = 7,
		Sack = 8,
		ChestSmall = 9,
		ChestLarge = 10,
		ChestStone = 11,
		JewelryBox = 12,
		Urn = 13,
		Scroll = 14,
		Book = 15,
		Barrel = 16,
		Crate = 17,
		PotionVial = 18,
		PotionTall = 19,
		MagicLamp = 20,
		End = 21,
	}

	public int texture_idx;
	public int mesh_idx;

	public const float CATCH_WAIT = 2.0f;

	public ItemType item_type = ItemType.None;

	ItemResult _result;
	/// <summary>
	/// Built from this item on first read, then reused.
	/// </summary>
	public ItemResult result {
		get {
			if (_result == null) {
				_result = new ItemResult (this);
			}
			return _result;
		}
	}

	/// <summary>
	/// Several types share an icon, e.g. Gem and Pendent both give 99; any unmatched value,
	/// including None and End, gives -1.
	/// </summary>
	public static int GetMapTileIcon (ItemType item_type) {
		switch (item_type) {
		case ItemType.Dice: return 102;
		case ItemType.Gem: return 99;
		case ItemType.Ring: return 96;
		case ItemType.Pendent: return 99;
		case ItemType.Ingot: return 78;

		case ItemType.PotionBottle: return 100;
		case ItemType.PotionFlask: return 101;
		case ItemType.Purse: return 79;
		case ItemType.Sack: return 79;
		case ItemType.ChestSmall: return 93;
		case ItemType.ChestLarge: return 93;
		case ItemType.ChestStone: return 93;
		case ItemType.JewelryBox: return 103;
		case ItemType.Urn: return 80;
		case ItemType.Scroll: return 98;
		case ItemType.Book: return 97;
		case ItemType.Barrel: return 104;
		case ItemType.Crate: return 81;
		case ItemType.PotionVial: return 100;
		case ItemType.PotionTall: return 101;
		case ItemType.MagicLamp: return 82;
		}
		return -1;
	}

	public void SetItemType (ItemType litem_type) {
		this.item_type = litem_type;
	}

	public bool gwall_flag;

	public Status catcher;

	public virtual void Catch (Status status) {
		catcher = status;
		Sounds.Play ("Sounds/get_item", transform);

		StartCoroutine ("check_places_finish");
	}

	protected virtual IEnumerator check_places_finish () {
		rigidbody.isKinematic = true;
		yield break;
	}

	public virtual void CatchAnim () {
		// The Unity null check skips items that are already destroyed.
		if (this) {
			StartCoroutine ("catch_anim");
		}
	}

	public virtual void RunCatch () {
		foreach (var c in Characters.Instance.characters) {
			// Only the first character whose status matches gets the result; if none matches,
			// nothing is added.
			if (c.status == catcher) {
				var ch = c.GetComponent <CharacterChucker> ();
				ch.AddItemResult (result);
				break;
			}
		}
	}

	protected Vector3 catch_euler = Vector3.right * 30;
	protected virtual IEnumerator catch_anim () {
		// Physics and colliders are removed so iTween alone moves the item from here on.
		Destroy (rigidbody);
		{
			var collider = GetComponentsInChildren <Collider> ();
			foreach (var col in collider) col.enabled = false;
		}

		yield return 0;

		iTween.RotateTo (gameObject, iTween.Hash (
			"rotation", catch_euler - Vector3.right * (60 - Camera.main.transform.eulerAngles.x) + Vector3.up * 360F * 3,
			"islocal", false,
			"time", 1.5f,
			"easetype", iTween.EaseType.easeOutBack
		));

		int idx = Data.party.GetCharacterIndex (catcher);
		var cc = Characters.Instance.characters [idx].GetComponent <CharacterChucker> ();
		transform.parent = cc.transform;
		// Each catch raises plus_item_y, so items caught by the same character stack one unit
		// higher each time.
		cc.plus_item_y++;
		var pos = Vector3.up * (1 + cc.plus_item_y);
		iTween.MoveTo (gameObject, iTween.Hash (
			"position", pos,
			"islocal", true,
			"time", 1.5f,
			"easetype", iTween.EaseType.easeOutBack
		));
		yield return new WaitForSeconds (0.5f);

		// The result is granted halfway through, while the item is still rising toward the
		// character.
		RunCatch ();

		yield return new WaitForSeconds (0.5f);

		pos = -Vector3.up * 3;
		iTween.MoveTo (gameObject, iTween.Hash (
			"position", pos,
			"islocal", true,
			"time", 0.5f,
			"easetype", iTween.EaseType.easeInBack
		));
	}

	public virtual bool catch_wait { get { return false; } }

	protected void Init () {
		// Only items with gwall_flag set start the make_wait coroutine.
		if (gwall_flag) {
			StartCoroutine ("make_wait");
		}
	}
}
