/*
 * Shows the capsule menu and gates each draw. ready fills the capsule list and terms through
 * wait_load on a worker thread, preloads each capsule image one per frame, and then lays out rows
 * through Liner. SetLine fills in one row from its resource, computes its price and stores
 * crystal, friend and daily on the row node. OnTouch reads those values back through CheckBoxNum
 * and CheckCrystal and swallows a "cupsule" touch until there is box space and enough currency.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using XmlLayout;

public class LayoutCupsuleMenu : LayoutPanel {
	/// <summary>
	/// Maps a capsule no to its computed term. wait_load fills it and SetLine reads prices and
	/// labels from it.
	/// </summary>
	Dictionary<string, ResourceHash> terms;
	List<ResourceHash> capsule_resource_datas;
	List<XmlLayout.File.TextureInfo> cached_textures = new List<XmlLayout.File.TextureInfo>();
	
	protected override void OnLoad () {
		base.OnLoad();
	}
	
	protected override void OnReady () {
		StartCoroutine("ready");
	}
	
	IEnumerator ready () {
        capsule_resource_datas = new List<ResourceHash>();
        terms = new Dictionary<string, ResourceHash>();
        // wait_load fills both collections in place, so they are only read after it finishes.
        yield return StartCoroutine(wait_load (capsule_resource_datas, terms));
		
		foreach (var capsule in capsule_resource_datas) {
			var file = new XmlLayout.File(capsule["img"]);
			cached_textures.Add(file.texture);
			yield return 0;
		}
		
		yield return 0;

		base.OnReady();
		
		var line_box = doc.GetElementByClassName("line-box");
		
		if (line_box) {
			var scroll_list = Liner(".line-box", ".line", capsule_resource_datas);
            scroll_list.show_margin = 1;
		}
	}

    /// <summary>
    /// A saved capsules.txt overrides the defaults. term_capsules.txt is only read when
    /// capsules.txt exists, and the default terms are used otherwise. A capsule is listed only if
    /// at least one term row matches its no and CalcTerm reports visible as "show". Capsules with
    /// no matching terms get no terms entry either. The worker writes both collections, so the
    /// caller must wait for this enumerator to finish.
    /// </summary>
    public static IEnumerator wait_load(List<ResourceHash> capsule_resource_datas, Dictionary<string, ResourceHash> terms)
    {
        var default_resource_datas = new ResourceStrings("default_capsules");
        var default_term_resource_datas = new ResourceStrings("default_term_capsules");

        var rt = new RunThread(() => {
            ResourceStrings capsules = null;
            ResourceStrings term_capsules = default_term_resource_datas;

            string text = (string)SavePath.DeSerialize("capsules.txt", "serverterms");
            if (text != null)
            {
                capsules = ResourceStrings.Parse(text);

                text = (string)SavePath.DeSerialize("term_capsules.txt", "serverterms");
                if (text != null)
                    term_capsules = ResourceStrings.Parse(text);
            } 
            else
            {
                capsules = default_resource_datas;
                term_capsules = default_term_resource_datas;
            }

            foreach (ResourceHash capsule in capsules)
            {
                var t_capsule = new ResourceHash();
                t_capsule["no"] = capsule["no"];

                var t_terms = term_capsules.Select(t_capsule);
                if (t_terms.Count == 0)
                {
                }
                else
                {
                    var term = ServerData.CalcTerm(t_terms);
                    terms[capsule["no"]] = term;

                    if (term["visible"] == "show")
                    {
                        capsule_resource_datas.Add(capsule);
                    }
                }
            }

        });

        while (rt.alive)
        {
            yield return 0;
        }
    }
	
	protected override void SetLine (DomNode node, int idx, object obj) {
		ResourceHash resource = (ResourceHash) obj;
		var text = (XmlLayout.DomText) node.GetElementByClassName("name");
		text.text = resource["name"];
		node["capsule"] = resource;
		int friend_point = resource.Int("friend");
		int crystal_num = resource.Int("crystal");
		int daily_flag = resource.Int("daily");
		if (terms != null && terms.ContainsKey(resource["no"])) {
			crystal_num = ServerData.CalcTerm(terms[resource["no"]], "crystal", crystal_num, crystal_num);
		}

		// The price never drops below 1; a term that computes 0 still costs 1 crystal.
		if (crystal_num < 1) {
			crystal_num = 1;
		}
		
		var vdom = node.GetElementByClassName("crystal");
		// The price label is removed for daily capsules and shows the friend-point cost when one
		// is set; otherwise it shows the crystal cost.
		if (0 < daily_flag) {
			vdom.domText.Remove();
		} else if (0 < friend_point) {
			vdom.domText.Format(friend_point);
		} else {
			vdom.domText.Format(crystal_num);
		}
		
		var fp_econnomy = node.GetElementByClassName("friend-point");
		if (0 < friend_point) {
			fp_econnomy.domText.Format(Data.friend_point);
		} else {
			fp_econnomy.Remove();
		}

		var nodenote = node.GetElementByClassName("note");
		if (nodenote) {
			nodenote.domText.text = resource["note"];
		}
		
		var nodeimg = node.GetElementByClassName("back-img");
		if (nodeimg) {
			nodeimg.attributes["src"]= resource["img"];
		}

		if (terms != null && terms.ContainsKey(resource["no"])) {
			var term = terms[resource["no"]];
			var plus_limit = node.GetElementByClassName("plus");
            if (plus_limit)
            {
                plus_limit.domText.text = ServerData.TermText(term);
            }
			var limit_limit = node.GetElementByClassName("limit");
            if (limit_limit)
            {
                limit_limit.domText.text = ServerData.LimitText(term["TIME_LIMIT"]);
            }
		}

		var bonus_node = node.GetElementByClassName("bonus");
		if (bonus_node)
		{
			// One star per rpmax slot, filled up to the saved draw count; e.g. rpmax 5 with 2
			// draws gives ★★☆☆☆.
			int now_num = LayoutCupsule.GetRarePerNum(resource["no"]);
			int max_num = resource.Int("rpmax");
			string bonus_text = "回数ボーナス:";
			for (int ii = 0; ii < max_num; ++ii)
			{
				if (ii < now_num) {
					bonus_text += "★";
				}
				else {
					bonus_text += "☆";
				}
			}
			bonus_node.domText.text = bonus_text;
		}
		
		// CheckCrystal reads these back, and LayoutCupsule's before_node reads the same keys.
		node["crystal"] = crystal_num;
		node["friend"] = friend_point;
		node["daily"] = daily_flag;
	}
	
	/// <summary>
	/// Returning true consumes the touch when a check fails and has already shown its alert.
	/// </summary>
	protected override bool OnTouch (DomNode node, TouchSide.Event evt) {
		if (node.attributes["href"] == "cupsule") {
			if (!CheckBoxNum(node, evt)) {
				return true;
			}
			if (!CheckCrystal(node, evt)) {
				return true;
			}
		}
		
		return base.OnTouch(node, evt);
	}
	
	 /// <summary>
	 /// The box counts as full when the stored monsters reach the max. Choosing to expand re-enters
	 /// OnTouch once the purchase callback fires, so the draw continues.
	 /// </summary>
	 bool CheckBoxNum(DomNode node, TouchSide.Event evt) {
		if (Data.player.max_monster_box_num <= Data.statuses.Count) {
			var alert = PanelChoice.Instance.CreateAlert();
			alert.SetText("モンスターボックスがいっぱいです。" + "\n\n" + "クリスタルを1つ使用してモンスターボックスを5匹分、拡張しますか？");
			alert.SetSubmit("拡張する", () => {
				LayoutShopMenu.AddMaxMonsterBoxNum(() => {
					OnTouch(node, evt);
				});
			});
			alert.SetCancel("しない");
			return false;
		}
		return true;
	}
	
	 /// <summary>
	 /// The friend-point cost is checked first. A daily capsule with no friend cost skips the
	 /// currency check. When crystals are short, the shop is opened with the needed amount, and its
	 /// callback retries this touch.
	 /// </summary>
	 bool CheckCrystal(DomNode node, TouchSide.Event evt) {
		int crystal_num = (int) node["crystal"];
		int friend_point = (int) node["friend"];
		int daily_flag = (int) node["daily"];
		
		if (0 < friend_point) {
			if (Data.friend_point < friend_point) {
				var alert = PanelChoice.Instance.CreateAlert();
				alert.SetText("フレンドポイントが足りません。\nフレンドといっぱい冒険をしてください。");
				alert.SetSubmit("OK");
				return false;
			}
		} else if (daily_flag <= 0) {
			if (Data.crystal_num < crystal_num) {
				var alert = PanelChoice.Instance.CreateAlert();
				alert.SetText("クリスタルが足りません。ショップでクリスタルを購入しましょう。");
				alert.SetSubmit("ショップへ", () => {
					var shop = LayoutShopMenu.GoShop();
					shop.need_amount = crystal_num;
					shop.shop_callback = () => {
						OnTouch(node, evt);
					};
				});
				return false;
			}
		}
		return true;
	}
	
}
