/*
 * Scales its mesh once, then rewrites the coin label every frame with thousands separators, e.g.
 * 1234567 shows as "1,234,567".
 */
using UnityEngine;

public class StagePanel : MonoBehaviour {
	
	TextMesh cointext = null;
	public Vector3 scale = Vector3.one;
	
	void Start () {
		MeshHelper mh = GetComponent<MeshHelper>();
		mh.Scale(scale);
		
		cointext = transform.FindChild("CoinNum").GetComponent<TextMesh>();
		cointext.GetComponent<FontOutline>().cmr = Camera.main;
	}
	
	void Update () {
		cointext.text = string.Format("{0:#,0}", Data.coin_num);
	}
}
