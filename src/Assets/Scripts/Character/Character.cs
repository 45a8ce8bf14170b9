/*
 * Builds the quad that shows a character. Make keeps the Status, attaches a mesh, maps the icon
 * texture onto it and scales the quad to the given width. MakeTexture finds the icon image by
 * character number, either from bundled resources or from server data. It returns null when none
 * is found. Icon turns a URI path holding a number into a character icon for XML layouts.
 */
using UnityEngine;

/// <summary>
/// キャラクター表示処理担当コンポーネント
/// </summary>
public class Character : MonoBehaviour {
	public Status status;		// これで HP表示とか出来る様に。
	
	public static Color32 DIE_COLOR = new Color32(85,85,85,255);		// 死の象徴 グレー

	public void Make(Status status,float width) {
		this.status = status;
		
		MeshHelper mh = MeshHelper.Attach(this);
		XmlLayout.File.TextureInfo ti = MakeTexture(status.no);
		// When no texture is found, the quad keeps its default material and UVs.
		if (ti != null) {
			renderer.material.mainTexture = ti.texture;
			mh.ScaleUV(new Vector2(ti.rect.width,ti.rect.height));
			mh.MoveUV (new Vector2(ti.rect.x,ti.rect.y));
		}
		
		Vector3 size = Vector3.one * width;
		Vector3 bias = Vector3.zero;
		// 0.96 leaves a small gap around the quad, and lifting it half its height raises it above
		// its origin.
		mh.Scale(size*0.96f);
		mh.Move(Vector3.up * size.y/2f + bias);
	}
	const string RESOURCE_MONSTER = "MonsterIcons";
	public static XmlLayout.File.TextureInfo MakeTexture(int no) {
		Texture2D tex = null;
		// 標準キャラの場合はResources中のを使う。
		if (no <= Status.GetDefaultResourceLength()) {
			TextAsset binary = (TextAsset)Resources.Load( RESOURCE_MONSTER + "/" + no + ".png");
			if (binary) {
				// LoadImage replaces the 16x16 placeholder size with the image's own size; a mip
				// bias of -1 keeps the icon sharper.
				tex = new Texture2D(16,16,TextureFormat.ARGB32,false);
				tex.LoadImage(binary.bytes);
				tex.mipMapBias = -1;
			}else{
				return null;
			}
		}else{
			object bytes = ServerData.IndividualFiles.GetMonsterIcon(no);
			if (bytes == null) return null;
			tex = ServerData.Bytes2Texture((byte[])bytes);
		}
		return new XmlLayout.File.TextureInfo(tex);
	}

	// XML レイアウトでキャラクターを表示したいとき入れる。
	public static object Icon (System.Uri uri , ref string fragment) {
		// The path must be a plain integer, or int.Parse throws.
		int char_no = int.Parse(uri.AbsolutePath);
		return PanelChoice.Instance.GetCharacterIcon(char_no);
	}
}
