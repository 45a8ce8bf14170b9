/*
 * Hands out grid slots and fills its child Puzzle. Once the map's story starts, it reserves 45
 * pieces, pausing 0.05 s after every fifth one (i = 0, 5, 10…).
 */
using UnityEngine;
using System.Collections;

public class WinPanelPool : MonoBehaviour{
	public Puzzle puzzle;
		
	int next_cnt = 0;

	static WinPanelPool me = null;
	public static WinPanelPool Instance{
		get{
			return me;
		}
	}
	public Vector3 NextPos(){
		// 25 columns 0.4 apart from x -4.8, rows going down; count 27 gives (-4.0, -0.4, 0) in
		// local space.
		Vector3 p = new Vector3(next_cnt % 25 * 0.4f - 4.8f, next_cnt / 25 * 0.4f * -1, 0);
		next_cnt ++;
		return transform.TransformPoint(p);
	}
	
	void Awake(){
		me = this;
		puzzle = GetComponentInChildren<Puzzle>();
	}
	void Start () {
		StartCoroutine("start_puzzle");
	}
	IEnumerator start_puzzle(){
		while(!MapTiles.Instance.story_started){
			yield return 0;
		}
		int len = 45;
		if(45 < len){
			len = 45;
		}
		for(int i=0;i<len;i++){
			puzzle.AddReserve( );
			if(i % 5 == 0){
				yield return new WaitForSeconds(0.05f);
			}
		}
	}
}
