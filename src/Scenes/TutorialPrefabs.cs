/*
 * Builds the tutorial's finger quad and cursor prefabs inside Engine.Prefabs() and registers them
 * under PanelEffects; if the cursor prefab can already be loaded from Resources, neither prefab is
 * built again.
 */
using UnityEngine;

public partial class Scenes
{
	// チュートリアルのプレハブ: 指(Tutorial.GetFinger, Puzzle のヒント)、対象を囲むカーソル(Tutorial.CreateCursor)
	static void TutorialPrefabs()
	{
		if(Resources.Load("PanelEffects/TutorialCursor")) {
			return;
		}
		using(Engine.Prefabs()) {
			var finger = Quad("TutorialFinger", "UIs/imgs/white");
			finger.transform.localScale = Vector3.one * 0.5f;
			Engine.RegisterPrefab("PanelEffects/TutorialFinger", finger);

			// パーティクルで対象のまわりに枠を描く(レンダラは ParticleSystem のもの。自分の位置には何も描かない)
			var cursor = new GameObject("TutorialCursor");
			cursor.AddComponent<ParticleSystem>();
			cursor.AddComponent<MeshRenderer>().enabled = false;
			cursor.AddComponent<TutorialCursor>();
			Engine.RegisterPrefab("PanelEffects/TutorialCursor", cursor);
		}
	}
}
