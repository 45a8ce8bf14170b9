/*
	VTime.cs 2014/09/18
*/
using UnityEngine;
using System.Collections;

/**
	ゲーム内の時間に関する操作
*/
public class VTime : MonoBehaviour
{
	/// <summary>
	/// The two delta fields hold real seconds between consecutive Update or FixedUpdate calls. They
	/// come from Time.realtimeSinceStartup, so they keep advancing while Time.timeScale is 0.
	/// </summary>
	private static float _deltaTime;
	private static float old_update_time;
	private static float _fixedDeltaTime;
	private static float old_fixedupdate_time;
	private static float pause_time_scale;
	public  static float deltaTime{
		get{ if( me == null ){ AttachInstance(); }return _deltaTime; }
	}
	
	public  static float fixedDeltaTime{
		get{ if( me == null ){ AttachInstance(); }return _fixedDeltaTime; }
	}

	/// <summary>
	/// Pause, Wait and the wait coroutine share this flag. While it is set, Pause and Wait return
	/// false and change nothing.
	/// </summary>
	static bool wait_flag=false;

	static VTime me;
	public static VTime Instance{get{
		if( me == null ){ AttachInstance(); }
		return me;
	}}

	public static void AttachInstance()
	{
		if( me==null ){
			// Needs Camera.main to exist. The static properties call this lazily, so the first
			// read of deltaTime creates the component.
			me = Camera.main.gameObject.AddComponent<VTime>();
		}
	}

	public static bool Pause()
	{
		if( wait_flag ){ return false; }
		wait_flag = true;
		// Play restores this saved scale. If Play runs before any Pause, timeScale becomes 0, the
		// field's default.
		pause_time_scale = Time.timeScale;
		Time.timeScale = 0.0f;
		
		return true;
	}
	
	public static void Play()
	{
		wait_flag = false;
		Time.timeScale = pause_time_scale;
	}

	public static bool Wait(float timer)
	{
		if( wait_flag ){ return false; }
		Instance.StartCoroutine("wait", timer);
		return true;
	}
	
	/// <summary>
	/// Game time is frozen, so the delay must be counted in real seconds. A scaled wait would never
	/// end at timeScale 0.
	/// </summary>
	IEnumerator wait(float timer)
	{
		wait_flag = true;
		float ttimescale = Time.timeScale;
		Time.timeScale = 0.0f;
		
		yield return VTime.WaitRealSecond(timer);

		
		Time.timeScale = ttimescale;
		wait_flag = false;
	}

	public static Coroutine WaitRealSecond(float time){
		return Instance.StartCoroutine("wait_realtime", time);
	}

	public static void Destroy(Component comp, float time){
		// Starting a coroutine by name passes a single argument, so the component and the delay
		// travel in one object array.
		Instance.StartCoroutine("destroy", new object[]{comp, time});
	}	

	IEnumerator destroy(object[] objs)
	{
		Component comp = (Component)objs[0];
		float time = (float)objs[1];
		yield return VTime.WaitRealSecond(time);
		GameObject.Destroy(comp);
	}
	
	IEnumerator wait_realtime(float time)
	{
		float start = Time.realtimeSinceStartup;
		while(true){
			// Checked once per frame. With start 10.0 and time 2, it ends on the first frame where
			// real time reaches 12.0.
			if( start+time <= Time.realtimeSinceStartup ){
				yield break;
			}
			yield return 0;
		}
	}

	void Update()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		
		// On the first Update the old time is 0, so the first delta is the whole real time since
		// startup.
		_deltaTime = realtimeSinceStartup - old_update_time;
		old_update_time = realtimeSinceStartup;
	}
	
	void FixedUpdate()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		
		_fixedDeltaTime = realtimeSinceStartup - old_fixedupdate_time;
		old_fixedupdate_time = realtimeSinceStartup;
	}
}
