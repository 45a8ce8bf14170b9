using UnityEngine;

/**
	コルーチンで使用する。リアルタイムにコルーチン処理を待つ
	yieldで指定してください。
*/
public class WaitForRealSeconds : YieldInstruction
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
		if( _endTime + _duration <= Time.realtimeSinceStartup )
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
