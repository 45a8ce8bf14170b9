/*
 * Scales its mesh and box collider by size and shifts the UVs to a colour tile picked by prop. For
 * example, prop 3 gives the offset (3, -1).
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider))]
public class MonsterBase : MonoBehaviour {
	public float size = 1f;

	public void Make(float size, Status.Property prop) {
		this.size = size;
		MeshHelper helper = MeshHelper.Attach(this);

		// サイズ
		helper.Scale(Vector3.one * size);
		var monster_collider = (BoxCollider)collider;
		monster_collider.size *= size;

		// 色
		helper.MoveUV(new Vector2((byte)prop % 4, -(byte)prop / 2));

	}
}
