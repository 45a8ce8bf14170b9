/*
 * Adds up wall-clock timings in seconds under string keys, kept in static dictionaries. Start
 * stamps the current time, and End adds the elapsed span to that key's sum, last value and count.
 * Log prints the average, sum, count and last value for every key that has been started.
 */
using System.Collections.Generic;
using UnityEngine;

public class CheckTime
{
	static Dictionary<string, float> starts = new Dictionary<string, float>();
	static Dictionary<string, float> sums = new Dictionary<string, float>();
	static Dictionary<string, float> lasts = new Dictionary<string, float>();
	static Dictionary<string, int> cnts = new Dictionary<string, int>();
	public static void Clear()
	{
		starts = new Dictionary<string, float>();
		sums = new Dictionary<string, float>();
		lasts = new Dictionary<string, float>();
		cnts = new Dictionary<string, int>();
	}
	public static void Start(string key)
	{
		if (sums.ContainsKey(key) == false)
			sums.Add(key, 0);
		
		if (cnts.ContainsKey(key) == false)
			cnts.Add(key, 0);
		
		starts[key] = Time.realtimeSinceStartup;
	}
	public static void End(string key)
	{
		float e = Time.realtimeSinceStartup;
		// End needs an earlier Start for the same key, or this indexer throws
		// KeyNotFoundException.
		float d = e - starts[key];
		lasts[key] = d;
		sums[key] += d;
		cnts[key] += 1;
	}
	
	public static float GetSum(string key)
	{
		if(sums.ContainsKey(key)) return sums[key];
		return 0.0f;
	}
	
	public static float GetLast(string key)
	{
		if(lasts.ContainsKey(key)) return lasts[key];
		return 0.0f;
	}
	
	public static void Log()
	{
		foreach(string key in cnts.Keys) {
			// A key that was started but never ended has a count of 0, so its average prints as
			// NaN.
			float avg = sums[key] / cnts[key];
			Debug.Log(key + " = avg:" + avg + ", sum:" + sums[key] + ", cnt:" + cnts[key] + ", last:" + GetLast(key));
		}
	}
}
