/*
 * A per-object gesture recognizer driven by TouchDirector. CallDown starts a gesture. CallMove
 * records positions and raises move once the drag passes the threshold. CallUp chooses between a
 * tap, arming a double-tap wait, a flick, or a final move. CallWait accumulates hold time for long
 * press and double tap. Each handler is a single delegate set through an On method, and returns
 * true to mark the input consumed. A ring of the last ten pointer positions yields the flick
 * velocity. When there is no flick handler, Update replays that velocity through the move handler
 * and lets it decay.
 */
using UnityEngine;

public class TouchSide : MonoBehaviour
{
	public class Event
	{
		public Vector3 ScreenPosition = Vector3.zero;

		public Vector3 ScreenVector = Vector3.zero;

		public Vector3 ScreenVelocity = Vector3.zero;

		public float ScreenLength;

		public RaycastHit FirstHit;

		private Camera cmr = Camera.main;

		public Event(Camera cmr){ this.cmr = cmr; }

		/// <summary>
		/// Gives the world movement on the first-hit collider between the previous and current
		/// screen points. If only one ray hits, the missing point is placed on its ray at the same
		/// distance from the camera as the hit. If neither ray hits, both points are unprojected at
		/// one fixed depth.
		/// </summary>
		public Vector3 frameVector
		{
			get
			{
				Collider c = FirstHit.collider;
				Ray ray = cmr.ScreenPointToRay(ScreenPosition);
				RaycastHit hit;
				bool ret = c.Raycast(ray, out hit, cmr.farClipPlane);
				ray = cmr.ScreenPointToRay(ScreenPosition - ScreenVector);
				RaycastHit hitOld;
				bool retold = c.Raycast(ray, out hitOld, cmr.farClipPlane);

				if( ret && retold )
				{
					return hit.point - hitOld.point;
				}

				if( ret )
				{
					// The previous screen point is pushed to far-clip depth, then scaled along its
					// ray to the current hit's distance from the camera.
					Vector3 v = cmr.ScreenToWorldPoint(ScreenPosition + Vector3.forward * cmr.farClipPlane - ScreenVector);
					float oldLength = (hit.point - cmr.transform.position).magnitude;
					Vector3 p = (v - cmr.transform.position) * (oldLength / (v - cmr.transform.position).magnitude) + cmr.transform.position;

					return hit.point - p;
				}

				if( retold )
				{
					Vector3 start = cmr.transform.position;
					Vector3 a = cmr.ScreenToWorldPoint(ScreenPosition + Vector3.forward * cmr.farClipPlane);
					float length = (hitOld.point - start).magnitude;
					Vector3 p = (a - start) * (length / (a - start).magnitude) + start;

					return p - hitOld.point;
				}

				// The depth is the world z difference between the hit object and the camera.
				float z = this.FirstHit.transform.position.z - cmr.transform.position.z;
				Vector3 sv = cmr.ScreenToWorldPoint(new Vector3(ScreenPosition.x, ScreenPosition.y, z));
				Vector3 svOld = cmr.ScreenToWorldPoint(new Vector3(ScreenPosition.x - ScreenVector.x, ScreenPosition.y - ScreenVector.y, z));

				return sv - svOld;
			}
		}
	}

	public delegate bool EventFunc(Event evt);

	/// <summary>
	/// TouchDirector reads this at the next press to suppress the tap on release.
	/// </summary>
	public bool isMoving{
		get{
			return moved_flag || flick_velocity != Vector3.zero;
		}
	}

	const float DOUBLE_TAP_WAIT = 0.5f;	//ダブルタップを受け付ける時間
	public const float LONG_TAP_WAIT = 1.0f;	//ロングタップを受け付ける時間

	public static TouchSide Attach( Component cpn ){
		TouchSide ts = cpn.GetComponent<TouchSide>();
		if( ! ts ){
			ts = cpn.gameObject.AddComponent<TouchSide>();
		}
		return ts;
	}
	
	const int BUF_NUM = 10;//10フレーム分用意する
	public float flick_deceleration=1.0f;//フリック減速

	public bool  permeation;//背後のTouchSideを許可するか
	public bool wall;//背後の情報をUIより優先する

	Vector3[] pointer_bufs = new Vector3[BUF_NUM];
	bool moved_flag;
	
	Vector3 last_screen_position;
	Vector3 first_screen_position;
	Vector3 old_screen_position;

	bool double_tap_wait_flag;
	bool long_tap_wait_flag;
	float tap_wait;
	Event last_tap_event;
	Vector3 last_tap_screen_position;
	bool taped_flag;
	Vector3 flick_velocity = Vector3.zero;
	int buf_seek;
	Camera flick_cmr;
	RaycastHit first_raycasthit;


	public void OnMove(EventFunc moveFunc){ this.moveFunc = moveFunc; }
	public void OnPinch(EventFunc pinchFunc){ this.pinchFunc = pinchFunc; }
	public void OnWheel(EventFunc wheelFunc){ this.wheelFunc = wheelFunc; }
	public void OnFlick(EventFunc flickFunc){ this.flickFunc = flickFunc; }
	public void OnTouch(EventFunc touchFunc){ this.touchFunc = touchFunc; }
	public void OnDoubleTap(EventFunc doubleTapFunc){ this.doubleTapFunc = doubleTapFunc; }
	public void OnDown(EventFunc downFunc){ this.downFunc = downFunc; }
	public void OnUp(EventFunc upFunc){ this.upFunc = upFunc; }
	public void OnLongDown(EventFunc longDownFunc){ this.longDownFunc = longDownFunc; }
	
	EventFunc moveFunc;
	EventFunc touchFunc;
	EventFunc flickFunc;
	EventFunc pinchFunc;
	EventFunc wheelFunc;
	EventFunc doubleTapFunc;
	EventFunc downFunc;
	EventFunc upFunc;
	EventFunc longDownFunc;

	public bool CallDown(Camera cmr, RaycastHit hit, Vector3 mousePos, bool end)
	{
		// A wall records nothing and returns true. Every target after it in TouchDirector's order
		// then sees end true.
		if( wall ){
			return true;
		}
		
		moved_flag = false;
		taped_flag = false;
		flick_velocity = Vector3.zero;
		flick_cmr = null;
		first_raycasthit = hit;

		last_screen_position = mousePos;
		first_screen_position = last_screen_position;
		old_screen_position = last_screen_position;

		buf_seek = 0;
		// The ring restarts at every press, so a flick uses only samples from this gesture.
		pointer_bufs[buf_seek % BUF_NUM] = mousePos;
		buf_seek++;
		
		if( downFunc != null && ! end ){
			Event evt = CreateEvent(cmr);
			end |= downFunc(evt);
		}
		// Long press is armed even when end is already true. CallWait checks end again before
		// firing.
		if( longDownFunc!=null ){
			long_tap_wait_flag = true;
			tap_wait =0.0f;
			last_tap_event = CreateEvent(cmr);
		}
		
		return end;
	}
	
	public bool CallMove(Camera cmr, Vector3 mousePos, bool end)
	{
		if( wall ){
			return true;
		}

		last_screen_position = mousePos;
		pointer_bufs[buf_seek % BUF_NUM] = mousePos;
		buf_seek++;

		if( ScreenDiff() != Vector3.zero ){
			// Once the threshold is crossed, moved_flag stays set, so every later change is
			// reported. With a threshold of 256, the first move fires when the pointer is 16 px
			// from the press point.
			if( moved_flag || TouchDirector.move_slen<=(last_screen_position - first_screen_position).sqrMagnitude ){
				if( moveFunc != null && ! end ){
					Event evt = CreateEvent(cmr);
					end = moveFunc(evt);
				}
				moved_flag = true;
			}
		}
		
		old_screen_position = last_screen_position;
		return end;
	}
	
	public bool CallUp(Camera cmr, Vector3 mousePos, bool touch_end)
	{
		if( wall ){
			return true;
		}

		last_screen_position = mousePos;
		// The up handler ignores the incoming flag. touch_end gates only the tap callback.
		bool end = false;

		if( upFunc != null && ! end ){
			Event evt = CreateEvent(cmr);
			end = upFunc(evt);
		}
		
		//移動前
		if( ! moved_flag && doubleTapFunc!=null && !taped_flag ){
			Event evt = CreateEvent(cmr);
			last_tap_event = evt;
			tap_wait = 0.0f;
			double_tap_wait_flag = true;
			last_tap_screen_position = last_screen_position;
		}else
		//タップ
		if( ! moved_flag && touchFunc!=null && !taped_flag){
			if( ! touch_end ){
				Event evt = CreateEvent(cmr);
				touch_end = touchFunc(evt);
			}
		}else
		//移動後
		if(moved_flag){
			//フリック.
			int s = buf_seek % BUF_NUM;
			int e = BUF_NUM;
			
			if( buf_seek < BUF_NUM ){
				s = 0;
				e = buf_seek;
			}
			
			Vector3 start = pointer_bufs[s];
			Vector3 velocity = Vector3.zero;
			Vector3 last = start;
			for( int i=1; i<e; i++ ){
				int n = (s+i)%BUF_NUM;
				Vector3 v = pointer_bufs[n];
				velocity += v-last;
				last = v;
			}
			velocity /= e;
			
			Event evt = CreateEvent(cmr);
			
			if( velocity != Vector3.zero ){
				//フリック後に移動アニメを行う.
				if( flickFunc != null ){
					evt.ScreenVelocity = velocity;
					
					end = flickFunc(evt);
					flick_velocity = Vector3.zero;
				}else{
					// Without a flick handler, the velocity is kept for Update to animate. That
					// happens only if moveFunc is set.
					flick_velocity = velocity;
					flick_cmr = cmr;
				}
			}else if( moveFunc != null ){
				end = moveFunc(evt);
			}
		}
		
		moved_flag = false;
		
		old_screen_position = last_screen_position;
		
		return end | touch_end;
	}

	public bool CallWait(Camera cmr, float delta_time, bool end)
	{
		if( ! moved_flag ){
			// Long press fires once the hold reaches LONG_TAP_WAIT seconds without moving. It
			// clears last_tap_event.
			if( long_tap_wait_flag && LONG_TAP_WAIT <= tap_wait && longDownFunc != null ){
				if( ! end ){
					end |= longDownFunc(last_tap_event);
				}
				long_tap_wait_flag = false;
				last_tap_event = null;
			}

			if( double_tap_wait_flag && DOUBLE_TAP_WAIT <= tap_wait && doubleTapFunc != null ){
				if( ! end ){
					end = doubleTapFunc(last_tap_event);
				}
				double_tap_wait_flag = false;
				last_tap_event = null;
			}

			// tap_wait advances only in CallWait, and only while the pointer has not moved.
			tap_wait+=delta_time;
		}
		
		return end;
	}
	
	void Update()
	{
		//フリック移動アニメーション.
		if( moveFunc != null ){
			if( flick_velocity != Vector3.zero ){
				// The position is old_screen_position plus the current velocity. Update does not
				// advance old_screen_position, so each event's ScreenVector equals this frame's
				// velocity. A step under 1 px ends the animation.
				last_screen_position = old_screen_position + flick_velocity;
				if( (last_screen_position-old_screen_position).sqrMagnitude < 1.0f ){
					flick_velocity = Vector3.zero;
					moved_flag = false;
				}
				// The decay is scaled by frame time. At 60 fps, the velocity loses about 1.7% per
				// frame.
				flick_velocity = flick_velocity*(1.0f-Time.deltaTime);
				Event evt = CreateEvent(flick_cmr);
				// A move handler that returns false stops the animation at once.
				if( ! moveFunc(evt) ){
					flick_velocity = Vector3.zero;
					moved_flag = false;
				}
			}
		}
	}
	
	private Vector3 ScreenDiff()
	{
		return last_screen_position - old_screen_position;
	}
	
	/// <summary>
	/// ScreenVector is the change since old_screen_position, which CallMove and CallUp update after
	/// each call.
	/// </summary>
	private Event CreateEvent(Camera cmr)
	{
		Event evt = new Event(cmr);
		
		evt.FirstHit = first_raycasthit;
		evt.ScreenPosition = last_screen_position;
		evt.ScreenVector = ScreenDiff();
		
		return evt;
	}
}
