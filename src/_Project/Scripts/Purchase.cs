/*
 * Wraps the Unibiller in-app purchase events for one component, passing readiness and purchase
 * results on to the two callbacks set in Init. Cancelled and failed purchases both reach the
 * purchase callback as (null, null), so callers can't tell them apart. OnDestroy removes the
 * handlers that Init added.
 */
using UnityEngine;

public class Purchase : MonoBehaviour {
	public delegate void OnReadyCallback (PurchasableItem[] items);
	public delegate void OnPurchasedCallback (PurchasableItem item, string receipt);

	OnReadyCallback on_ready;
	OnPurchasedCallback on_purchased;

	/// <summary>
	/// Static, so the last ready state is shared by every instance; it stays CRITICAL_ERROR until a
	/// ready event arrives.
	/// </summary>
	static UnibillState last_state = UnibillState.CRITICAL_ERROR;
	public void Init (OnReadyCallback on_ready_callback, OnPurchasedCallback on_purchased_callback) {
		on_ready = on_ready_callback;
		on_purchased = on_purchased_callback;
		
		Unibiller.onBillerReady += onBillerReady;
		Unibiller.onTransactionsRestored += onTransactionsRestored;
		Unibiller.onPurchaseCancelled += onCancelled;
		Unibiller.onPurchaseFailed += onFailed;
		Unibiller.onPurchaseCompleteEvent += onPurchased;
		
		if (!Unibiller.Initialised) {
			Unibiller.Initialise ();
		} else {
			// 読み込みが終わってるなら呼ばれない可能性もあるらしいので手動で
			onBillerReady (last_state);
		}
	}

	public void Buy (string id) {
		Unibiller.initiatePurchase (Unibiller.GetPurchasableItemById (id), "");
	}

	/// <summary>
	/// The Unibiller events are static, so without this they would keep calling into a destroyed
	/// component.
	/// </summary>
	void OnDestroy () {
		Unibiller.onBillerReady -= onBillerReady;
		Unibiller.onTransactionsRestored -= onTransactionsRestored;
		Unibiller.onPurchaseCancelled -= onCancelled;
		Unibiller.onPurchaseFailed -= onFailed;
		Unibiller.onPurchaseCompleteEvent -= onPurchased;
	}

	void onBillerReady (UnibillState state) {
		last_state = state;
		Debug.Log ("onBillerReady:" + state);
		if (on_ready != null) {
			if (state == UnibillState.SUCCESS) {
				on_ready (Unibiller.AllPurchasableItems);
			}
			else {
				// Any state other than SUCCESS reports null instead of an item list.
				on_ready (null);
			}
		}
	}

	private void onTransactionsRestored (bool success) {
		Debug.Log("Transactions restored.");
	}

	void onPurchased (PurchaseEvent e) {
		// 購入出来た
		Debug.Log ("Purchase OK: " + e.PurchasedItem.Id);
		Debug.Log (string.Format ("{0} has now been purchased {1} times.", e.PurchasedItem.name, Unibiller.GetPurchaseCount (e.PurchasedItem))); // 購入した回数
		if (on_purchased != null) {
			on_purchased (e.PurchasedItem, e.Receipt);
		}
	}

	void onCancelled (PurchasableItem item) {
		Debug.Log ("Purchase cancelled: " + item.Id);
		if (on_purchased != null) {
			on_purchased (null, null);
		}
	}
	
	void onFailed (PurchasableItem item) {
		Debug.Log ("Purchase failed: " + item.Id);
		if (on_purchased != null) {
			on_purchased (null, null);
		}
	}
}
