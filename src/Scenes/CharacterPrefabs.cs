/*
 * Registers the prefabs used by the monster screens. If PanelEffects/Bingo already loads, they
 * were made earlier and nothing is done. Each effect is a bare GameObject with a ParticleSystem,
 * created inside Engine.Prefabs() and registered under its load path.
 */
using UnityEngine;

public partial class Scenes
{
	// モンスター画面のプレハブ: 図鑑のビンゴ、合成のエフェクト、詳細の背景
	static void CharacterPrefabs()
	{
		if(Resources.Load("PanelEffects/Bingo")) {
			return;
		}
		using(Engine.Prefabs()) {
			// 図鑑のビンゴ: 子のdemoEffectBurningPointsが線にそって走る
			var bingo = new GameObject("Bingo");
			bingo.AddComponent<BingoEffect>().size = 3f;
			// The burning points effect is parented under the Bingo object, so it belongs to the
			// same prefab.
			CharacterEffect("demoEffectBurningPoints").transform.parent = bingo.transform;
			Engine.RegisterPrefab("PanelEffects/Bingo", bingo);

			// 進化合成(LayoutCharacterComposeSum)
			Engine.RegisterPrefab("PanelEffects/HOTOnCharacterBase", CharacterEffect("HOTOnCharacterBase"));
			Engine.RegisterPrefab("PanelEffects/CFXM_GroundAura", CharacterEffect("CFXM_GroundAura"));
			Engine.RegisterPrefab("PanelEffects/CFXM_Flash", CharacterEffect("CFXM_Flash"));
			// パワーアップ合成(LayoutCharacterSum)
			Engine.RegisterPrefab("CartoonEffects/CFXM_CircularLightWall", CharacterEffect("CFXM_CircularLightWall"));
			Engine.RegisterPrefab("CartoonEffects/CFXM_Flash", CharacterEffect("CFXM_Flash"));

			// 詳細画面のレア度の背景(LayoutCharacter.SetCharacterDetail): DetailBacks/<属性><bit>
			foreach(Status.Property prop in System.Enum.GetValues(typeof(Status.Property))) {
				for(int bit = 0; bit < 4; bit++) {
					// For each property value P, this registers DetailBacks/P0 through
					// DetailBacks/P3. The object itself is named without the folder, as P0 to P3.
					Engine.RegisterPrefab("DetailBacks/" + prop + bit, CharacterEffect(prop + "" + bit));
				}
			}
		}
	}

	// パーティクルのエフェクト
	static GameObject CharacterEffect(string name)
	{
		var go = new GameObject(name);
		go.AddComponent<ParticleSystem>();
		return go;
	}
}
