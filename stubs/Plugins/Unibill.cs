// Stand-in for Unibill (Outlinegames' in-app purchase plugin for Unity): Unibiller, PurchasableItem,
// PurchaseEvent, UnibillState, only the members the game calls (Purchase.cs, LayoutShopList.cs).
// There is no store here. The items come from unibillInventory.txt next to Plugins.dll (tab-separated:
// id, title, description, price string, currency). Every purchase answers unpaid (onPurchaseFailed);
// only a test's own call to Unibiller.NextPurchaseSucceedsForTest makes the next one succeed.
// Events are raised at once, inside the call that causes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public enum UnibillState
{
	SUCCESS,
	SUCCESS_WITH_ERRORS,
	CRITICAL_ERROR,
}

public class PurchasableItem
{
	public string Id { get; private set; }
	public string name { get; private set; }
	public string localizedTitle { get; private set; }
	public string localizedDescription { get; private set; }
	public string localizedPriceString { get; private set; }
	public string isoCurrencySymbol { get; private set; }

	internal PurchasableItem(string id, string title, string description, string price, string currency)
	{
		Id = id;
		name = title;
		localizedTitle = title;
		localizedDescription = description;
		localizedPriceString = price;
		isoCurrencySymbol = currency;
	}
}

public class PurchaseEvent
{
	public PurchasableItem PurchasedItem { get; private set; }
	public string Receipt { get; private set; }

	internal PurchaseEvent(PurchasableItem item, string receipt)
	{
		PurchasedItem = item;
		Receipt = receipt;
	}
}

public static class Unibiller
{
	public const string InventoryFileName = "unibillInventory.txt";

	public static event Action<UnibillState> onBillerReady;
	public static event Action<bool> onTransactionsRestored;
	public static event Action<PurchasableItem> onPurchaseCancelled;
	public static event Action<PurchasableItem> onPurchaseFailed;
	public static event Action<PurchaseEvent> onPurchaseCompleteEvent;

	static PurchasableItem[] items = new PurchasableItem[0];
	static readonly Dictionary<string, int> purchase_counts = new Dictionary<string, int>();
	static bool next_succeeds;
	static string next_receipt;

	public static bool Initialised { get; private set; }

	public static PurchasableItem[] AllPurchasableItems { get { return (PurchasableItem[])items.Clone(); } }

	// Loads the inventory and raises onBillerReady: SUCCESS, or CRITICAL_ERROR if the file is missing
	// or unreadable (Initialised stays false then, so the next shop visit tries again).
	public static void Initialise()
	{
		UnibillState state;
		string path = FindInventory();
		if (path == null) {
			Debug.LogError("Unibill: " + InventoryFileName + " not found next to Plugins.dll");
			state = UnibillState.CRITICAL_ERROR;
		} else {
			try {
				items = ReadInventory(path);
				Initialised = true;
				state = UnibillState.SUCCESS;
			} catch (Exception e) {
				Debug.LogError("Unibill: cannot read " + path + ": " + e.Message);
				state = UnibillState.CRITICAL_ERROR;
			}
		}
		if (onBillerReady != null) onBillerReady(state);
	}

	public static PurchasableItem GetPurchasableItemById(string id)
	{
		foreach (var item in items) {
			if (item.Id == id) return item;
		}
		return null;
	}

	public static int GetPurchaseCount(PurchasableItem item)
	{
		int n;
		return item != null && purchase_counts.TryGetValue(item.Id, out n) ? n : 0;
	}

	// No store: the purchase fails (onPurchaseFailed), unless a test has called
	// NextPurchaseSucceedsForTest just before.
	public static void initiatePurchase(PurchasableItem item, string developerPayload = "")
	{
		if (item == null) {
			Debug.LogError("Unibill: trying to purchase a null PurchasableItem");
			return;
		}
		if (!Initialised) {
			Debug.LogError("Unibill: not initialised");
			if (onPurchaseFailed != null) onPurchaseFailed(item);
			return;
		}
		if (next_succeeds) {
			next_succeeds = false;
			string receipt = next_receipt;
			next_receipt = null;
			int n;
			purchase_counts.TryGetValue(item.Id, out n);
			purchase_counts[item.Id] = n + 1;
			if (onPurchaseCompleteEvent != null) onPurchaseCompleteEvent(new PurchaseEvent(item, receipt));
			return;
		}
		Debug.Log("Unibill: no store here, purchase of " + item.Id + " is not paid");
		if (onPurchaseFailed != null) onPurchaseFailed(item);
	}

	// Test hook, for tests only: the next initiatePurchase of an item succeeds with this receipt,
	// then purchases fail again. Nothing else (setting, environment, file) can turn this on.
	public static void NextPurchaseSucceedsForTest(string receipt)
	{
		next_succeeds = true;
		next_receipt = receipt;
	}

	static string FindInventory()
	{
		var dirs = new List<string>();
		Assembly asm = typeof(Unibiller).Assembly;
		try { dirs.Add(Path.GetDirectoryName(asm.Location)); } catch (Exception) { }
		try { dirs.Add(Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath)); } catch (Exception) { }  // original folder when shadow-copied
		dirs.Add(AppDomain.CurrentDomain.BaseDirectory);
		foreach (var dir in dirs) {
			if (string.IsNullOrEmpty(dir)) continue;
			string path = Path.Combine(dir, InventoryFileName);
			if (File.Exists(path)) return path;
		}
		return null;
	}

	// id <TAB> title <TAB> description <TAB> price string <TAB> currency; blank lines and # comments skipped.
	// "\n" in the title or description stands for a line break.
	static PurchasableItem[] ReadInventory(string path)
	{
		var list = new List<PurchasableItem>();
		foreach (var raw in File.ReadAllLines(path, Encoding.UTF8)) {
			string line = raw.TrimEnd('\r');
			if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
			string[] f = line.Split('\t');
			if (f.Length < 5) throw new FormatException("expected 5 tab-separated fields: " + line);
			list.Add(new PurchasableItem(f[0].Trim(), f[1].Replace("\\n", "\n"), f[2].Replace("\\n", "\n"), f[3].Trim(), f[4].Trim()));
		}
		return list.ToArray();
	}
}
