/*
 * A coroutine yield instruction that keeps MoveNext true until real time passes a deadline fixed
 * at construction, whatever Time.timeScale is. Reset sets a new deadline the same duration from
 * now.
 */
using UnityEngine;
using System.Collections;

/**
	コルーチンで使用する。リアルタイムにコルーチン処理を待つ
	yieldで指定してください。
*/
public class WaitForRealSeconds : YieldInstruction, IEnumerator
{
	public WaitForRealSeconds(float duration)
	{
		_endTime = Time.realtimeSinceStartup + duration;
		_duration = duration;
	}
	
	public object Current
	{
		get{ return null; }
	}
	
	public bool MoveNext()
	{
		if( Time.realtimeSinceStartup < _endTime )
		{
			return true;
		}
		return false;
	}
	
	public void Reset()
	{
		_endTime = Time.realtimeSinceStartup + _duration;
	}

	private float _endTime;
	private float _duration;
}
