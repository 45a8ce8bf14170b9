/*
 * Layout panel that, when choice_id is set, keeps only the img or layout children of body with
 * that id, leaves other tags alone, and calls loaded_callback once ready.
 */
using UnityEngine;
using System.Collections.Generic;

public class Parts : LayoutPanel {
	public delegate void loaded();

	public loaded loaded_callback;
	public string choice_id;

	protected override void OnLoad() {
		base.OnLoad();
		if (!string.IsNullOrEmpty(choice_id)) {
			foreach (XmlLayout.DomNode child in doc.GetElementByTagName("body").childNodes) {
				// 画像方式にしないと間に合わないらしい・・・。
				switch (child.tagName) {
				case "img":
				case "layout":
					if (child.id != choice_id) {
						child.Remove();
					}
					break;
				}
			}
		}
	}

	protected override void OnReady() {
		base.OnReady();
		if (loaded_callback != null) {
			loaded_callback.Invoke();
		}
	}
}
