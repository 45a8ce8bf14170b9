/*
 * Builds a monster's sprite from its Status: it loads the texture, sizes the mesh and touch box,
 * and registers a touch that makes the parent the target in Places. Every frame after the intro,
 * it turns halfway toward the camera's rotation and shakes after damage. It also keeps a scope
 * marker while its owner is the current target.
 */
using UnityEngine;

public class MonsterCharacter : MonoBehaviour {
	public const string RESOURCE_MONSTER = "Monsters";

	public Transform vscope;
	Transform scope;

	public const int TEXTURE_NORMAL_WIDTH = 64;
	public const float MAGIN_BOTTOM = 0.42f;

	Vector2 _size;
	public Vector2 size { get { return _size; } }
	float damage_time;

	// ステータスオーナー
	public StatusOwner owner { get { return transform.parent.GetComponent<StatusOwner>(); } }
	public Status status { get { return owner.status; } }

	// 作成
	public void Make() {


		Texture2D texture = (Texture2D)MakeTexture(status.no);
		// テクスチャを設定
		renderer.material.mainTexture = texture;
		
		// サイズを調整
		Vector2 chara_size = new Vector2(1, status.texture_h / (float)status.texture_w) * (status.texture_w / (float)TEXTURE_NORMAL_WIDTH);
		renderer.sortingOrder = 1;
		MeshHelper mh = GetComponent<MeshHelper>();
		// Order matters here: the 0.5 shift is applied before scaling, while MAGIN_BOTTOM is added
		// after scaling.
		mh.Move(Vector3.up * 0.5f);
		mh.Scale(chara_size);
		mh.Move(Vector3.up * MAGIN_BOTTOM);
		_size = chara_size;
		
		// タッチする領域を調整
		((BoxCollider)collider).center = Vector3.up * (chara_size.y / 2 + MAGIN_BOTTOM);
		((BoxCollider)collider).size = new Vector3(chara_size.x, chara_size.y, 0.1f);
		
		// タッチを設定
		TouchSide ts = GetComponent<TouchSide>();
		ts.OnTouch(OnMonsterTouch);
	}

	// モンスターがタッチされた
	private bool OnMonsterTouch(TouchSide.Event evt)
	{
		if (!status.die) {
			Places.Instance.SetTargetMonster(transform.parent.GetComponent<StatusOwner>());
		}
		return true;
	}

	void Update() {
		if (!transform.parent) {
			return;
		}
		bool maked = false;

		Monster monster = transform.parent.GetComponent<Monster> ();
		if (monster) {
			maked = monster.maked;
		}

		if (maked) {
			// Halfway between no rotation and the camera's rotation.
			var lerpQuad = Quaternion.Lerp(Quaternion.identity, Quaternion.Euler(Camera.main.transform.eulerAngles), 0.5f);
			transform.eulerAngles = lerpQuad.eulerAngles;

			// The shake amplitude is damage_time capped at 1 and multiplied by 0.2. There is no
			// shake while the game is paused.
			if (0 < damage_time && Time.timeScale != 0) {
				float vibration = damage_time;
				if (1 < vibration) {
					vibration = 1;
				}
				transform.localPosition = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), -0.1f) * vibration * 0.2f;
			} else {
				transform.localPosition = Vector3.zero;
			}

		}
		// The shake decays each frame by a factor of 1 - 2 * deltaTime, about 0.967 at 60 fps.
		damage_time *= 1.0f - Time.deltaTime * 2;

		if (owner == Places.Instance.target_monster) {
			if (!scope) {
				scope = (Transform)Instantiate(vscope);
				scope.renderer.sortingOrder = 8;
				scope.parent = transform;
				scope.localPosition = Vector3.up * size.y /2;
			}
		} else if (scope) {
			Destroy(scope.gameObject);
		}
	}

	public void Damage(int damage) {
		if (damage_time < 0) damage_time = 0;
		// For example, 50 damage against 500 max_hp adds 1.0, which is a full-strength shake.
		damage_time += damage / (float)status.max_hp * 10.0f;
	}

	public void SetTransparent(bool transparent) {
	}

	public static XmlLayout.File.TextureInfo MakeTexture(int no) {
		Texture2D texture = null;
		// Numbers up to the default resource count + 1 come from bundled PNG bytes. Higher numbers
		// come from server data, and null is returned when that data is missing.
		if (no <= Status.GetDefaultResourceLength() + 1) {
			TextAsset content = (TextAsset)Resources.Load(RESOURCE_MONSTER+"/"+no+".png");	
			// A 16x16 texture is created first, and LoadImage replaces its size with the image's.
			texture = new Texture2D (16, 16, TextureFormat.ARGB32, false);
			texture.LoadImage(content.bytes);
			texture.mipMapBias = -1f;
		} else {
			object data = ServerData.IndividualFiles.GetMonsterDetail (no);
			if (data == null) {
				return null;
			} 
			texture = ServerData.Bytes2Texture ((byte[])data);
		}
		return new XmlLayout.File.TextureInfo (texture);
	}

	public static object Texture(System.Uri uri, ref string fragment) {
		// The URI path is parsed as the monster number.
		int no = int.Parse (uri.AbsolutePath);
		return MakeTexture (no);
	}
}
