/*
 * Load first makes sure the shared prefabs exist and then builds the named scene; an unknown name
 * builds no scene objects. Every scene goes through UICamera and Common. Common's PanelChoice
 * reads the UIs/Panel prefab, which MakePrefabs registers.
 */
using UnityEngine;
using System;

/// <summary>
/// シーンとプレハブ: Unityのシーンファイル(title, periphery, stage)とプレハブが持つオブジェクトと
/// インスペクタの値を作る。エンジンのシーンローダーから呼ばれる
/// </summary>
public partial class Scenes
{
	public const int UI_LAYER = 5;
	const float PANEL_WIDTH = 5.12f;

	public static void Load(string level)
	{
		// This must run before the switch, because Common loads UIs/Panel.
		MakePrefabs();
		TutorialPrefabs();
		switch(level) {
		case "title":
			Title();
			break;
		case "periphery":
			Periphery();
			break;
		case "stage":
			Stage();
			break;
		}
	}

	#region シーン
	static void Title()
	{
		var cmr = UICamera();
		var choice = Common(cmr);
		choice.first_xml = "title";
	}

	// UIを映すメインカメラ。パネルはこの子になる
	static Camera UICamera()
	{
		var go = new GameObject("Main Camera");
		go.tag = "MainCamera";
		go.layer = UI_LAYER;
		var cmr = go.AddComponent<Camera>();
		cmr.fieldOfView = 60f;
		cmr.nearClipPlane = 0.3f;
		cmr.farClipPlane = 1000f;
		var td = go.AddComponent<TouchDirector>();
		// The mask allows only the UI layer, 1 << 5 = 32. The stage scene widens it.
		td.layer_mask = 1 << UI_LAYER;
		return cmr;
	}

	// どのシーンにもあるもの
	static PanelChoice Common(Camera cmr)
	{
		var choice = Child("PanelChoice", cmr.transform).AddComponent<PanelChoice>();
		// This is the panel prefab that MakePrefabs registered.
		choice.vpanel = ((GameObject)Resources.Load("UIs/Panel")).transform;
		Panel(choice, "loading", typeof(LayoutLoading));
		// These scene-wide objects are created again in every scene that is loaded.
		new GameObject("DataIniter").AddComponent<DataIniter>();
		new GameObject("Tutorial").AddComponent<Tutorial>();
		new GameObject("AdMobManager").AddComponent<AdMobManager>();
		var ga = new GameObject("GoogleAnalytics").AddComponent<GoogleAnalytics>();
		ga.traking_id = "UA-00000000-1";
		ga.app_name = "PuniPuniBattlers";
		ga.bundle_id = "jp.co.solletro.punipuni";
		return choice;
	}

	// シーンに置かれたパネル(インスペクタでpathを指定したもの)
	static LayoutPanel Panel(PanelChoice choice, string href, Type type)
	{
		return choice.Create("resources:/UIs/" + href + ".xml", type);
	}

	static GameObject Child(string name, Transform parent)
	{
		var go = new GameObject(name);
		// A child takes its parent's layer, so children of the UI camera land on layer 5, which
		// the touch mask hits.
		go.layer = parent.gameObject.layer;
		go.transform.parent = parent;
		go.transform.localPosition = Vector3.zero;
		return go;
	}
	#endregion シーン

	#region プレハブ
	static void MakePrefabs()
	{
		// The panel prefab doubles as a marker that this block has already run.
		if(Resources.Load("UIs/Panel")) {
			return;
		}
		using(Engine.Prefabs()) {
			// PanelChoice.vpanel
			Engine.RegisterPrefab("UIs/Panel", NewPanel("Panel"));

			// 読み込み中のくるくる
			var circle = Quad("LoadingCircle", "UIs/imgs/loading");
			// Only one eighth of the texture's width is shown at a time.
			circle.renderer.material.mainTextureScale = new Vector2(1f / 8f, 1f);
			circle.AddComponent<LoadingAnim>();
			Engine.RegisterPrefab("PanelEffects/LoadingCircle", circle);
		}
	}

	// 画面幅に合わせるXMLレイアウトのパネル
	static GameObject NewPanel(string name)
	{
		var panel = new GameObject(name);
		panel.layer = UI_LAYER;
		panel.transform.localPosition = new Vector3(0, 0, 10);
		var col = panel.AddComponent<BoxCollider>();
		col.isTrigger = true;
		// The collider is 5.12 wide and 5.12 × 1136 / 640 ≈ 9.09 tall, the same ratio as the
		// 640×1136 screen. It has zero depth and is a trigger.
		col.size = new Vector3(PANEL_WIDTH, PANEL_WIDTH * 1136f / 640f, 0);
		var pa = panel.AddComponent<PanelAssistant>();
		pa.fit = PanelAssistant.Fit.WIDTH;
		pa.vertical = PanelAssistant.Vertical.UP;
		pa.horizontal = PanelAssistant.Horizontal.LEFT;
		return panel;
	}

	// テクスチャを貼った板
	static GameObject Quad(string name, string texture)
	{
		var go = new GameObject(name);
		// Uses the built-in quad mesh, with a new transparent unlit material for each call.
		go.AddComponent<MeshFilter>().sharedMesh = (Mesh)Resources.GetBuiltinResource(typeof(Mesh), "Quad.fbx");
		var material = new Material(Shader.Find("Unlit/Transparent"));
		material.mainTexture = (Texture2D)Resources.Load(texture, typeof(Texture2D));
		go.AddComponent<MeshRenderer>().sharedMaterial = material;
		return go;
	}
	#endregion プレハブ
}
