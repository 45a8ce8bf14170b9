using UnityEngine;

public partial class Scenes
{
	// メニューのシーン
	static void Periphery()
	{
		var cmr = UICamera();
		Common(cmr);
	}
}
