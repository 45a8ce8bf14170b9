/*
 * Runs a delegate, with or without one argument, on a new System.Threading.Thread that starts
 * inside the constructor, and reports whether that thread is still running.
 */
using UnityEngine;
using System.Threading;

/**
	スレッドで処理を回すためのラッパー
*/
public class RunThread{
	public delegate void NonParameterizedAction();
	public delegate void ParameterizedAction(object obj);
	
	public RunThread( ParameterizedAction action, object param ){
		ParameterizedThreadStart ts = new ParameterizedThreadStart(action);
		thread = new Thread(ts);
		thread.Start(param);

	}
	
	public RunThread( NonParameterizedAction action ){
		ThreadStart ts = new ThreadStart(action);
		thread = new Thread(ts);
		thread.Start();
	}

	public bool alive{ get{ return thread.IsAlive; } }

	private Thread thread;

	/// <summary>
	/// Lets a RunThread stand in an if test. It reads alive with no null check.
	/// </summary>
	public static implicit operator bool(RunThread rt){
		return rt.alive;
	}
}
