using UnityEngine;

public partial class Scenes
{
	// パズルバトルのシーン
	static void Stage()
	{
		var cmr = UICamera();
		Common(cmr);
	}
}
