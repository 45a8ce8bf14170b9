/*
 * Animates one reel that scrolls a mesh's UVs through NUM cells. Setting index starts a spin
 * toward that cell. Update then scrolls for duration seconds after delay, slows and stops exactly
 * on the cell, and calls stop_callback. start stays true for the extra wait the callback returns.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

public class ChuckerReel : MonoBehaviour {
	public float duration = 4.0f;
	
	MeshHelper mh;
	Vector2[] init_uvs;
	Vector2[] original_uvs;
	
	public const int NUM = 16;

	bool stop = true;
	
	public int height = 1;
	
	public float delay = 0;
	float timer = 0;
	
	float last_wait = 0;
	float last_timer = 0;
	
	bool _start = false;
	public bool start { get { return _start; } }

	float vindex = 0;
	int _index = 0;
	public int index {
		set {
			_index = value;
			_start = true;
			stop = false;
			timer = 0.0f;
		}
		get { return _index; }
	}
	
	public delegate float StopCallback(int x, int index);
	public StopCallback stop_callback;
	
	int _x;
	/// <summary>
	/// Resets the UVs to the originals, stretches them by height, shifts them by column x and keeps
	/// the result as the base for ReDraw. Before Start runs, only _x is stored.
	/// </summary>
	public int x {
		set {
			_x = value;

			if(original_uvs != null) {			
				mh.mesh.uv = original_uvs;
				
				mh.ScaleUV(new Vector2(1, height));
				mh.MoveUV(new Vector2(_x, -(height - 1) / 2f));
				init_uvs = mh.mesh.uv;
			}
		}
		get { return _x; }
	}

	//要素数;回数の割合
	int[] rands = new int[NUM] { 
		1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1};
	
	void Start () {
		mh = GetComponent<MeshHelper>();
		
		mh.Scale(new Vector3(1, height, 1));
		
		original_uvs = mh.mesh.uv;
		
		// Reapplies x now that the original UVs exist.
		x = _x;
	}

	/// <summary>
	/// Wraps around: index 15 with dy 2 gives 1.
	/// </summary>
	public int GetIndex(int dy) {
		return (index + NUM + dy) % NUM;
	}
	
	/// <summary>
	/// Weighted pick: with all 16 weights at 1 the sum is 16, and rnd 5 first falls under the
	/// running sum at i = 5.
	/// </summary>
	public void Rand() {
		int denominator = 0;
		for(int i = 0; i < rands.Length; i++) {
			denominator += rands[i];
		}
		int rnd = UnityEngine.Random.Range(0, denominator);
		
		denominator = 0;
		for(int i = 0; i < rands.Length; i++) {
			denominator += rands[i];
			if(rnd < denominator) {
				index = i;
				break;
			}
		}
	}
	
	void Update () {
		if(_start) {			
			timer += Time.deltaTime;
			
			float dura = timer - delay;
			if(dura < 0) return;
			
			if(stop) {
				if(last_wait <= timer - last_timer) {
					_start = false;
				}
			}
			else {
				float draw_speed = 5;
				
				// The reel slows to 0.3× speed two cells before the target and to 0.1× one cell
				// before it.
				if(duration <= timer) {
					if(((int)vindex + 2) % NUM == _index % NUM) vindex += draw_speed * Time.deltaTime * 0.3f;
					else if(((int)vindex + 1) % NUM == _index % NUM) vindex += draw_speed * Time.deltaTime * 0.1f;
					else vindex += draw_speed * Time.deltaTime;
					
					if((int)(vindex + 1) % NUM == (_index + 1) % NUM) {
						stop = true;
						
						vindex = _index;
						
						last_timer = timer;
						last_wait = 0;
						if(stop_callback != null) last_wait = stop_callback(_x, _index);
					}
				}
				else {
					vindex += draw_speed * Time.deltaTime;
				}
				while(NUM < vindex) vindex -= NUM;
				ReDraw(vindex);
			}
		}
	}

	void ReDraw(float draw_idx) {
		Vector2[] uvs = new Vector2[init_uvs.Length];
		Array.Copy(init_uvs, uvs, init_uvs.Length);
		MeshHelper.MoveUV(Vector2.up * draw_idx, ref uvs);

		mh.mesh.uv = uvs;
	}
}
