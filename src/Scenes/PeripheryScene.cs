/*
 * Menu scene: the shared UI camera and panels, starting on info-list, with the footer and header
 * panels added. It also registers the character prefabs and the stage prefabs.
 */
using UnityEngine;

public partial class Scenes
{
	// メニューのシーン: 上にヘッダー、下にフッター、その間に画面
	static void Periphery()
	{
		var cmr = UICamera();
		var choice = Common(cmr);
		choice.first_xml = "info-list";
		Panel(choice, "footer", typeof(LayoutFooter));
		Panel(choice, "header", typeof(LayoutHeader));
		CharacterPrefabs();
		// パーティ画面のリーダースキル(ASkillObj)が読むもの
		StagePrefabs();
	}
}
