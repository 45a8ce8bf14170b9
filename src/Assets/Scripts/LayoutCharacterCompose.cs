/*
 * Works out which characters the selected materials can combine into, draws one at random weighted
 * by each result's per value, and lays the candidates out with widths in proportion to their odds.
 * CalcCompose runs the search on a worker thread, loads the result icons and then sets composed.
 * ready and show_button both wait on composed before they show anything. The results go into the
 * static composes and selected_compose_idx, which LayoutCharacterComposeSum reads afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using XmlLayout;
using Values = GLog.Values;

public class LayoutCharacterCompose : LayoutCharacterUp {
	/// <summary>
	/// Stays −1 when no result has been drawn, for example when there are fewer than two materials
	/// or no results.
	/// </summary>
	public static int selected_compose_idx = -1;
	public static List<Status.ComposeStatus> composes = null;
	bool composed;
	static System.Random compose_rand = new System.Random();

	public override Status status {
		get {
			return null;
		}
	}
	protected override bool can_next {
		get {
			// Combining needs at least one result, at least one material and enough coins for the
			// summed cost.
			return 0 < LayoutCharacterCompose.composes.Count
			&& 0 < add_statuses_len
			&& compose_coin <= Data.coin_num;
		}
	}
	public static int compose_coin {
		get {
			int sum = 0;
			// Null material slots are skipped, so the cost is the sum over the filled slots only.
			for (int ii = 0; ii < add_statuses.Length; ii++) {
				if (add_statuses [ii] != null) {
					sum += add_statuses [ii].compose_coin;
				}
			}
			return sum;
		}
	}
	protected override void OnLoad ()
	{
		// The search is started before base.OnLoad so it can run while the rest of the panel
		// loads.
		StartCoroutine ("CalcCompose");
		base.OnLoad ();
		add_coin = compose_coin;
		var need = (DomText)this.doc.GetElementById("need-coin");
		if (need) {
			need.Format (compose_coin);
		}
	}
	protected override IEnumerator show_button ()
	{
		while (!composed) {
			yield return 0;
		}
		doc.GetElementById ("composed-box").innerStyles.Add ("visibility", "visible");
		ShowButton ();
	}
	protected override void OnReady ()
	{
		StartCoroutine ("ready");
	}
	IEnumerator ready()
	{
		var main = doc.GetElementById ("main");
		// The main area is hidden until the results exist, because the layout below needs
		// composes.
		main.innerStyles.Add ("existence", "nil");
		while (!composed) {
			yield return 0;
		}
		main.innerStyles.Add ("existence", "exist");
		var box = doc.GetElementById ("composed-list");
		var origin = box.GetElementByClassName ("monster");
		var wsval = origin.GetStyle ("width");
		var hsval = origin.GetStyle ("height");
		var ohead = (DomNode)this.doc.GetElementsBySelector("#composed-head>.line");
		var box_width = box.cache.spacedSize.x / origin.zoom;
		var origin_width = origin.cache.spacedSize.x / origin.zoom;
		var origin_space = (origin.cache.spacedSize.x - origin.cache.size.x) / origin.zoom;
		// Each candidate's share of the box width is clamped between one template width (min_per)
		// and twice that (max_per).
		var min_per = origin_width / box_width;
		var max_per = min_per * 2;
		var pers = new float[composes.Count];
		var tpers = new int[composes.Count];
		var sum_per = 0f;
		for (int ii = 0; ii < composes.Count; ii++) {
			var per = composes [ii].per;
			pers [ii] = per;
			sum_per += per;
		}
		// Shares are normalised to sum to 1 and raised to min_per, while the labels use the raw
		// rounded percentage. With per values 3 and 1 the shares are 0.75 and 0.25 and the labels
		// read 75% and 25%. If min_per is 0.3, the 0.25 share is drawn at 0.3.
		for (int ii = 0; ii < composes.Count; ii++) {
			pers [ii] /= sum_per;
			if (pers [ii] < min_per) {
				pers [ii] = min_per;
			}
			tpers [ii] = UnityEngine.Mathf.RoundToInt(composes [ii].per / sum_per * 100);
		}
		var max_height = 0f;
		var max_hheight = 0f;
		var sum_width = 0f;
		for (int ii = 0; ii < composes.Count; ii++) {
			var node = origin.AppendClone ();
			var head = ohead.AppendClone ();
			LayoutCharacterList.SetCharacterLine (node, composes [ii].status);
			var per = pers [ii];
			var tper = tpers [ii];
			if (max_per < per) {
				per = max_per;
			}
			// Width and height scale the template's style size so the node fills per × box_width.
			var width = wsval.fval * per * box_width / origin_width;
			var height = hsval.fval * per * box_width / origin_width;
			node.innerStyles.Add ("width", width.ToString ());
			node.innerStyles.Add ("height", height.ToString ());
			head.innerStyles.Add ("width", width.ToString ());
			// The arrow grows with the share, from 20 up to 146 at per = 1. Its percent text is
			// scaled by allow_width / 96.
			var allow_width = 20f + per * 126f;
			var allow = head.GetElementByClassName ("composed-arrow");
			allow.innerStyles.Add ("width", allow_width.ToString ());
			allow.innerStyles.Add ("height", allow_width.ToString ());
			allow.innerStyles.Add ("space-left", ((width - allow_width)/2).ToString ());
			var per_text = (DomText)head.GetElementByClassName ("composed-per");
			per_text.text = tper + "%";
			per_text.innerStyles.Add ("character-height", (allow_width/96*per_text.GetStyle("character-height").fval).ToString ());
			if (max_height < height) {
				max_height = height;
			}
			if (max_hheight < allow_width) {
				max_hheight = allow_width;
			}
			sum_width += per*box_width;
		}
		box.parent.innerStyles.Add ("height", (max_height + max_hheight).ToString ());
		// The summed widths are centred by splitting the leftover box width evenly on both sides
		// of the list and the header.
		box.innerStyles.Add ("space-left", ((box_width - sum_width)/2).ToString ());
		ohead.parent.innerStyles.Add ("height", max_hheight.ToString ());
		ohead.parent.innerStyles.Add ("space-left", ((box_width - sum_width)/2).ToString ());
		// The templates are destroyed only after every clone has been made from them.
		Destroy (origin.gameObject);
		Destroy (ohead.gameObject);
		scroll_panel.SendRedraw (DomNode.Redraw.All);
		base.OnReady ();

	}
	IEnumerator CalcCompose()
	{
		composed = false;
		selected_compose_idx = -1;
		var sum_genom = new Status.Genom ();
		int cnt = 0;
		for (int ii = 0; ii < add_statuses.Length; ii++) {
			if (add_statuses [ii] != null) {
				sum_genom.Add (add_statuses [ii].genom);
				cnt++;
			}
		}
		// Fewer than two materials cannot combine, so the result list is left empty and the panel
		// is ready at once.
		if (cnt < 2) {
			composes = new List<Status.ComposeStatus> ();
			composed = true;
			yield break;
		}
		var rt = new RunThread (() => {
			composes = Status.CanComposes(sum_genom, 4);
			if (composes.Count == 0) {
				return;
			}
			float sum_per = 0;
			for (int ii = 0; ii < composes.Count; ii++) {
				sum_per += composes[ii].per;
			}
			// This is a weighted draw. rf falls in [0, sum), and the first result whose running
			// sum reaches rf is chosen. With per values 3 and 1, rf = 3.5 passes 3 and picks index
			// 1.
			float rf = (float)(compose_rand.NextDouble() * sum_per);
			sum_per = 0;
			for (int ii = 0; ii < composes.Count; ii++) {
				sum_per += composes[ii].per;
				if (rf <= sum_per) {
					selected_compose_idx = ii;
					break;
				}
			}
		});

		// The coroutine waits, a frame at a time, for the worker thread, which writes composes and
		// selected_compose_idx.
		while (rt.alive) {
			yield return 0;
		}
		var mimgs = new ServerData.IndividualFiles ();
		foreach (var compose in composes) {
			mimgs.AddMonster (compose.status.no);
			yield return 0;
		}
		var waiting_img = 0;
		mimgs.Load ((bool success) => {
			if (success) {
				waiting_img = 1;
			} else {
				waiting_img = 2;
			}
		});
		while (waiting_img == 0) {
			yield return 0;
		}
		// If the icons fail to load, an alert goes back and composed stays false, so ready and
		// show_button never go on.
		if (waiting_img == 2) {
			var alert = PanelChoice.Instance.CreateAlert ();
			alert.SetText ("サーバーとの接続に失敗しました。");
			alert.SetSubmit ("ＯＫ", delegate {
				PanelChoice.Instance.Back ();
			});
			
			yield break;
		}

		composed = true;
		ShowButton ();
	}
}
