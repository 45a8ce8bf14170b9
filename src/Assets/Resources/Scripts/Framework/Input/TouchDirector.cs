/*
 * Routes left-button mouse input from a camera to TouchSide components. On press it raycasts
 * through every collider in layer_mask and keeps the TouchSides that the enebles delegates accept.
 * It orders them by the sorting order of their first child Renderer, highest first, then by
 * squared distance from the camera, nearest first, and calls CallDown on each. While the button is
 * held and on release it calls CallMove, CallWait and CallUp on that same list. Each call receives
 * the end flag gathered from earlier calls, so an earlier target can mark the gesture as consumed
 * for later ones. Awake stores the instance in a static field.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/**
	TouchSideにイベント通知を行う。
*/
public class TouchDirector : MonoBehaviour
{
	public class Event
	{
		public Vector3 ScreenPosition = Vector3.zero;

		public Vector3 ScreenVector = Vector3.zero;

		public Vector3 ScreenVelocity = Vector3.zero;

		public float ScreenLength;

		/// <summary>
		/// Taken from Camera.main when the Event is built. SetCamera replaces it.
		/// </summary>
		private Camera cmr = Camera.main;

		RaycastHit hit;
		
		public void SetCamera(Camera cmr){ this.cmr = cmr; }
		
		public Ray ray{
			get{
				return cmr.ScreenPointToRay(ScreenPosition);
			}
		}

		public Ray rayOld{
			get{
				return cmr.ScreenPointToRay(ScreenPosition - ScreenVector);
			}
		}

		public bool Hit(Collider collider){
			return collider.Raycast(ray, out hit, float.MaxValue);
		}

		/// <summary>
		/// Gives the world movement on the target's surface from the previous screen point
		/// (ScreenPosition minus ScreenVector) to the current one. If either ray misses, the result
		/// is zero.
		/// </summary>
		public Vector3 DiffWorldVector(Collider target){
			bool ret = target.Raycast(ray, out hit, float.MaxValue);
			RaycastHit oldhit;
			ret &= target.Raycast(rayOld, out oldhit, float.MaxValue);
			
			if( ret ){
				return hit.point - oldhit.point;
			}
			
			return Vector3.zero;
		}

		/// <summary>
		/// The current and previous points each use the first collider in array order that their
		/// ray hits. These may be different colliders.
		/// </summary>
		public Vector3 DiffWorldVector(Collider[] targets){
			bool ret = false;
			RaycastHit oldhit;
			Ray r = ray;
			foreach( Collider t in targets ){
				ret = t.Raycast(r, out oldhit, float.MaxValue);
				if( ret ){
					hit = oldhit;
					break;
				}
			}

			if( ret ){
				r = rayOld;
				foreach( Collider t in targets ){
					ret = t.Raycast(r, out oldhit, float.MaxValue);
					if( ret ){
						return hit.point - oldhit.point;
					}
				}
			}
			
			return Vector3.zero;
		}
		
		public Collider HitCollider(){
			return HitCollider(0);
		}

		/// <summary>
		/// A non-zero mask tries the masked layers first, then falls back to all layers. The result
		/// also fills hit, which HitPosition reads.
		/// </summary>
		public Collider HitCollider(int layerMask){
			if(layerMask!=0 && Physics.Raycast(ray, out hit, float.MaxValue, layerMask) )
				return hit.collider;
			if( Physics.Raycast(ray, out hit, float.MaxValue) )
				return hit.collider;
			return null;
		}

		public Vector3 HitPosition{
			get{ return hit.point; }
		}
	}

	const float MOVE_INCH = 0.1f;	//移動イベントが発生したと判定する移動距離(インチ指定)

	public enum EventType{
		Scroll = 1,
		Touch = 2,
		Swipe = 3,
		Flick = 4,
	}
	
	/**
		重なっている場合によって無効にするかどうか
	*/
	public delegate bool EnableEvent( TouchSide ts );
	public event EnableEvent enebles;

	const int MOVE_PIXEL = 16;
	public static int move_slen = MOVE_PIXEL*MOVE_PIXEL;//移動イベントが発生したと判定する移動距離*2(px指定)
	public static bool stop;//入力停止フラグ

	Camera cmr;

	private bool zoom_mode;
	private bool move_stop_down;
	private bool wait_end;
	List<TouchSide> touchsides = new List<TouchSide>();

	public LayerMask layer_mask = 0;

	private static TouchDirector me;
	
	public static TouchDirector Instance{ get{ return me; } }
	
	void Awake(){
		me=this;
		cmr = GetComponent<Camera>();
		if( ! cmr ){
			cmr = Camera.main;
		}
		// The drag threshold is kept squared so it can be compared with sqrMagnitude. At 320 dpi,
		// 0.1 inch is 32 px, which gives 1024. Below 160 dpi, or when dpi is unknown (0), the 16
		// px minimum applies, which gives 256.
		float dpi = Screen.dpi;
		if( 0 < dpi ){
			move_slen = Mathf.FloorToInt(dpi*MOVE_INCH * (dpi*MOVE_INCH));
		}
		if( move_slen < MOVE_PIXEL*MOVE_PIXEL ){
			move_slen = MOVE_PIXEL*MOVE_PIXEL;
		}
	}
	
	public void ClearEnableEvent(){
		enebles = null;
	}
	
	void Update(){
		
		Vector3 mousePos = Input.mousePosition;
		
		if( ! zoom_mode ){
			//タッチイベント
			if( Input.GetMouseButtonDown(0) && !stop ){
				TouchSide ts = null;
				Ray ray = cmr.ScreenPointToRay(mousePos);
				RaycastHit[] hits = Physics.RaycastAll(ray, cmr.farClipPlane, layer_mask);
				
				touchsides.Clear();

				if( 0 < hits.Length ){
					//優先順位別に
					SortedDictionary<int,SortedDictionary<float,List<RaycastHit>>> hitList = new SortedDictionary<int, SortedDictionary<float, List<RaycastHit>>>();
					foreach( RaycastHit hit in hits ){
						ts = hit.collider.GetComponent<TouchSide>();
						if( ts ){
							
							//必要なければnull.
							if( enebles != null ){
								bool int_flag = false;
								// One delegate returning true is enough to admit this TouchSide.
								// When enebles is null, every TouchSide passes.
								foreach( EnableEvent event_on in enebles.GetInvocationList() ){
									if( event_on != null && event_on(ts) ){
										int_flag = true;
										break;
									}
								}
								if( ! int_flag ){
									continue;
								}
							}

							// Hits at exactly the same squared distance share one list and keep
							// raycast order.
							float lengthSqr = (hit.point - cmr.transform.position).sqrMagnitude;

							int priority = 0;

							// A TouchSide with no Renderer in its children gets priority 0.
							Renderer rend = ts.GetComponentInChildren<Renderer>();
							if( rend ){
								priority = rend.sortingOrder;
							}

							SortedDictionary<float,List<RaycastHit>> priorityList = null;
							if( ! hitList.TryGetValue( priority, out priorityList) ){
								priorityList = new SortedDictionary<float, List<RaycastHit>>();
								hitList[priority] = priorityList;
							}

							List<RaycastHit> list = null;
							if( ! priorityList.TryGetValue(lengthSqr, out list) ){
								list = new List<RaycastHit>();
								priorityList[lengthSqr] = list;
							}
							list.Add(hit);
						}
					}
					
					wait_end = false;
					move_stop_down = false;
					bool end = false;
					int[] keys = new int[hitList.Keys.Count];
					hitList.Keys.CopyTo(keys, 0);
					// The keys are walked from last to first, so the highest sorting order comes
					// first. Each inner dictionary then yields its lists by ascending distance.
					for (int i = keys.Length - 1; 0 <= i; i--)
					{
						SortedDictionary<float,List<RaycastHit>> list = hitList[keys[i]];
						foreach( KeyValuePair<float,List<RaycastHit>> hitdic in list ){
							List<RaycastHit> hitlist = hitdic.Value;
							foreach( RaycastHit hit in hitlist ){
								ts = hit.collider.GetComponent<TouchSide>();
								// A disabled TouchSide is neither notified nor kept for move and
								// up.
								if( ! ts.enabled ){ continue; }
								// If a target is still dragging or flick-animating when pressed,
								// the release starts with end true. CallUp then skips its tap
								// callback.
								if( ts.isMoving ){ move_stop_down = true; }
								touchsides.Add( ts );
								end |= ts.CallDown(cmr, hit, mousePos, end);
							}
						}
					}
				}
			}
			//スワイプ移動イベント
			else if( Input.GetMouseButton(0) ){
				bool end = false;
				// The Unity null check skips TouchSides destroyed since the press.
				foreach( TouchSide ts in touchsides ){
					if( ts ){
						end |= ts.CallMove(cmr, mousePos, end);
					}
				}
			}
			//移動終端判定
			else if( Input.GetMouseButtonUp(0) ){
				// wait_end is true once a long-press or double-tap handler in CallWait reported
				// the hold as consumed. That also suppresses taps on release.
				bool end = move_stop_down | wait_end;
				foreach( TouchSide ts in touchsides ){
					if( ts ){
						end |= ts.CallUp(cmr, mousePos, end);
					}
				}
				touchsides.Clear();
			}
		}
		// CallWait runs every frame the button is held, including the press frame, after the down
		// or move dispatch. It is passed the scaled Time.deltaTime.
		bool left_press = Input.GetMouseButton(0);
		if(	left_press )//タッチ移動中
		{
			foreach( TouchSide ts in touchsides ){
				if( ts ){
					wait_end |= ts.CallWait(cmr, Time.deltaTime, wait_end);
				}
			}
		}
	}
	
	public void SetCamera(Camera cmr)
	{
		this.cmr = cmr;
	}
}
