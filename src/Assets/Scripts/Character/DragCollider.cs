/*
 * Turns touch drags on the character strip into slot indices for Characters.DragMove and ends a
 * drag with DragUp; a tap without movement does nothing.
 */
using System.Xml.Serialization;
using UnityEngine;

public class DragCollider : MonoBehaviour {
	public BoxCollider col;
	Vector3 first_pos = Vector3.zero;
	Vector3 move_pos = Vector3.zero;
	
	void Start () {
		col = GetComponent<BoxCollider>();
		
		Vector3 size = col.size;
		size.y = 1.0f;
		col.size = size;
		
		TouchSide touchside = TouchSide.Attach(this);
		touchside.OnDown(ondown);
		touchside.OnMove(onmove);
		touchside.OnUp(onup);
		touchside.OnFlick((TouchSide.Event evt) => {
			return false;
		});

	}

	int move_state = 0; // 0:非移動 1:クリック down待ち 2:ドラッグ移動中

	bool ondown(TouchSide.Event evt) {
		// The collider is three units tall while a touch is held and one unit otherwise.
		Vector3 size = col.size;
		size.y = 3.0f;
		col.size = size;
		
		first_pos = evt.FirstHit.point;
		move_pos = first_pos;
		move_pos.y = 0;
		move_state = 1;
		return true;
	}
	
	bool onmove(TouchSide.Event evt) {
		if (0 < move_state) {
			move_state = 2;
			Vector3 moved = evt.frameVector;
			move_pos += moved;
			
			// Maps x across the collider's width to one of 5 slots: with width 10, x = −1 gives
			// 0.4 × 5, which is slot 2.
			float movex = (first_pos.x + col.size.x / 2) / col.size.x;
			int c_first_cidx = (int)(movex * 5);

			movex = (move_pos.x + col.size.x / 2) / col.size.x;
			int c_cidx = (int)(movex * 5);

			Characters.Instance.DragMove(move_pos, c_first_cidx, c_cidx);
			return true;
		}
		return false;
	}
	
	bool onup(TouchSide.Event evt) {
		Vector3 size = col.size;
		size.y = 1.0f;
		col.size = size;
		
		if(move_state == 1) {
			move_state = 0;
// ドラッグ以外では今のところスキルを使用しません
		}
		else if(move_state == 2) {
			move_state = 0;
			Characters.Instance.DragUp();
		}
		return false;
	}
}
