/*
 * Wraps one row of the "items" resource table, found by item type, texture index and mesh index,
 * or built directly from given values, chain entries and effect text. At construction the row's
 * "chains" entries become a map from position offset to a multiplier scaled by the owning
 * character's luck, and cper holds the multiplier for the current offset. Next copies the result
 * one signed step along, sharing the same map, and gives null once the offset reaches 5 either
 * way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 武器の純粋リソースデータ
/// </summary>
public class ItemResult
{
	private ResourceHash	hash;

	public int	ridx = 0;
	public int	vec = 0;

	//	連鎖（攻撃力、防御力）
	private Dictionary<int, float>	chains = new Dictionary<int, float>();
	public float	cper = 1;

	private const string			RESOURCE_DATA = "items";
	/// <summary>
	/// コンストラクタ：item_typeを使って初期化する
	/// </summary>
	public ItemResult(Item item)
	{
		hash = Hash(item.item_type, item.texture_idx, item.mesh_idx);

		Init(item.catcher);
	}
	public ItemResult(Status status, ResourceHash vals, ResourceHash ichanins, string etext)
	{
		hash = new ResourceHash();
		hash["vals"] = vals.ToString();
		hash["chains"] = ichanins.ToString();
		hash["etext"] = etext;

		Init(status);
	}
	private ItemResult(ItemResult src, int vec)
	{
		hash = src.hash;
		this.vec = vec;
		
		// The map is shared with src rather than rebuilt, so the luck scaling done once in Init
		// carries over to every step.
		chains = src.chains;		//	流用
		ridx = src.ridx + vec;
		
		if(chains.ContainsKey(ridx)) {
			cper = chains[ridx];
		} else {
			// An offset with no chain entry gets a multiplier of 0.
			cper = 0;
		}
	}

	private static ResourceStrings		resource_datas = null;

	private void	Init(Status status)
	{
		int		cidx = Data.party.GetCharacterIndex(status);
		int		luk = Data.party.luks[cidx];

		var		chain_hash = hash.Hash("chains");
		foreach(var kv in chain_hash) {
			// Example: entry "2" = "150" with luck 20 gives 150 / 100 × (1 + 20 / 100) = 1.5 × 1.2
			// = 1.8 at offset 2.
			chains.Add(int.Parse(kv.Key), int.Parse(kv.Value) / 100f * (1 + luk / 100f));
		}

		if(chains.ContainsKey(0)) {
			cper = chains[0];
		} else {
			cper = 0;
		}
	}
	public static ResourceHash	Hash(Item.ItemType item_type, int texture_idx, int mesh_idx)
	{
		
		// The table is loaded on first use and then shared by every instance.
		if(resource_datas == null) {
			resource_datas = new ResourceStrings(RESOURCE_DATA);
		}
		
		var		fhash = new ResourceHash();
		fhash["type"] = item_type.ToString();
		fhash["tex"] = texture_idx.ToString();
		fhash["mesh"] = mesh_idx.ToString();
		
		var	ids = resource_datas.Select(fhash);
		if(0 < ids.Count) {
			return ids[0];
		} else {
			return null;
		}
	}
	public ItemResult	Next(int vec)
	{
		var	rs = new ItemResult(this, vec);
		// ridx adds up across calls: from 0, Next(2) three times gives 2, 4, then 6, which returns
		// null.
		if(5 <= Mathf.Abs(rs.ridx)) {
			return null;
		}
		return rs;
	}

	public string	name { get { return hash["name"];				}	}	//	ゲームデータ bundle
	
	public ResourceHash			vals { get { return hash.Hash("vals");				}	}
	
	public string	note { get { return hash["note"];				}	}
	public string	effect_text { get { return hash["etext"];			}	}
}
