/*
 * Computes the height of an ad band for portrait layouts and reports the screen area left below
 * it, caching the height after the first read.
 */
using UnityEngine;

public class AdPanelAssistant : PanelAssistant {
	// 縦置き想定
	private static float cached_ad_height = -1f;
	public static float AD_HEIGHT {
		get {
			if (0f <= cached_ad_height) {
				return cached_ad_height;
			}
			int[] baseDPIs = {120, 160, 240, 320, 480};
			float[] scales = {0.75f, 1f, 1.5f, 2f, 3f};
			// With no DPI reading the band is 8.5% of screen height; otherwise it is 50 times a
			// density scale, lowered until 320 times it fits the width: dpi 300 and width 500 give
			// 1.5, so 75.
			float height = 0.085f * Screen.height;
			float dpi = Screen.dpi;
			if (dpi != 0) {
				int base_dpi_no = baseDPIs.Length - 1;
				for (int i=0; i<baseDPIs.Length; ++i) {
					if (dpi <= baseDPIs[i]) {
						base_dpi_no = i;
						break;
					}
				}
				while (Screen.width < 320 * scales[base_dpi_no] && 0 < base_dpi_no) {
					--base_dpi_no;
					if (base_dpi_no <= 0) {
						base_dpi_no = 0;
						break;
					}
				}
				float scale = scales[base_dpi_no];
				height = scale * 50;
			}
			cached_ad_height = height;
			return height;
		}
	}

	public override Rect ScreenSize() {
		return new Rect(0, 0+AD_HEIGHT, Screen.width, Screen.height-AD_HEIGHT);
	}
}
