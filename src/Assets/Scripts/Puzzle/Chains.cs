/*
 * Draws the current chain of puzzle blocks with particles every frame. It puts a glow at each
 * block in Puzzle.Instance.chains and a dotted line between each consecutive pair. The particles
 * live about three frames, so the drawing follows the chain as it changes. Clear and Add keep a
 * separate list of positions.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// つながり表示処理。
/// </summary>
public class Chains : MonoBehaviour {
	List<Vector3> vecs = new List<Vector3> ();

	// Use this for initialization
	void Start () {
	}
	
	private static Chains me = null;
	public static Chains Instance {
		get { return me; }
	}
	void Awake () {
		me = this;
	}
	
	public void Clear() {
		vecs.Clear ();
	}
	public void Add(Vector3 pos) {
		vecs.Add (pos);
	}
	
	// Update is called once per frame
	void Update () {
		if (1<=Puzzle.Instance.chains.Count) {
			for(int i=0;i<Puzzle.Instance.chains.Count;i++) {
				PuzzleBlock block = Puzzle.Instance.chains[i];
				// A missing block ends this frame's drawing, including all connecting lines.
				if (!block) return;		//連鎖し過ぎるとNULLになるので。
				Vector3 pos = block.transform.position;
				
				Color col = Color.white;
				// A small opaque core of size 0.5 plus a faint 1.2 halo, both living three
				// frame-times.
				particleSystem.Emit(pos,Vector3.zero,0.5f,Time.deltaTime * 3f,col);
				col.a = 0.2f;
				particleSystem.Emit(pos,Vector3.zero,1.2f,Time.deltaTime * 3f,col);
			}
			for(int i=1;i<Puzzle.Instance.chains.Count;i++) {
				PuzzleBlock prev = Puzzle.Instance.chains[i-1];
				PuzzleBlock next = Puzzle.Instance.chains[i];
				
				Vector3 delta = next.transform.position - prev.transform.position;
				
				// Steps of 0.025 give 40 dots per link, at t from 0 to 0.975, so each dotted line
				// stops just short of the next block.
				for(float t=0;t<1;t+=0.025f) {
					Vector3 pos = prev.transform.position + delta * t;
					Color col = Color.white;
					particleSystem.Emit(pos,Vector3.zero,0.1f,Time.deltaTime * 3f,col);
					col.a = 0.2f;
					particleSystem.Emit(pos,Vector3.zero,0.2f,Time.deltaTime * 3f,col);
				}
			}
		}
	}
}
