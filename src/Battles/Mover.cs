/*
 * Moves a rigidbody back and forth around its start pose. Each physics step advances a per-axis
 * timer by speed and sets position and rotation offsets to the sine of that timer times distance
 * and euler. GetBytes and SetBytes save and restore only the timer, so a restored mover resumes at
 * the same phase around its own start pose.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


public class Mover : MonoBehaviour {
	public delegate void LoopCallback();
	public LoopCallback loop_callback;
	public Vector3 timer = Vector3.zero;
	public Vector3 speed = Vector3.one;
	public Vector3 distance = Vector3.zero;
	public Vector3 euler = Vector3.zero;
	private bool _play = true;
	protected Vector3 start_position = Vector3.zero;
	protected Quaternion start_rotation = Quaternion.identity;
	public bool play {
		get {
			return _play;
		}
		set {
			_play = value;
		}
	}

	void Start() {
		Init();
	}

	/// <summary>
	/// Stores the current pose as the centre of the motion; calling it again moves the centre to
	/// the current pose.
	/// </summary>
	public void Init() {
		start_position = rigidbody.position;
		start_rotation = rigidbody.rotation;
	}

	const int PROP_NUM = 3;
	
	protected void FixedUpdate() {
		if(_play) {
			timer += speed * Time.fixedDeltaTime;

			// For example, distance.y of 2 with timer.y at π/2 puts the body 2 units above its
			// start.
			Vector3 new_pos = start_position + new Vector3(distance.x * Mathf.Sin(timer.x), distance.y * Mathf.Sin(timer.y), distance.z * Mathf.Sin(timer.z));
			rigidbody.MovePosition(new_pos);

			Quaternion new_rot = start_rotation * Quaternion.Euler(new Vector3(euler.x * Mathf.Sin(timer.x), euler.y * Mathf.Sin(timer.y), euler.z * Mathf.Sin(timer.z)));
			rigidbody.MoveRotation(new_rot);
		}
	}

	public List<byte> GetBytes() {
		float[] vals = new float[PROP_NUM] {timer.x, timer.y, timer.z};
		var bufs = new List<byte>();
		for(int i = 0; i < PROP_NUM; i++) {
			byte[] bf = BitConverter.GetBytes(vals[i]);
			bufs.AddRange(bf);
		}

		return bufs;
	}

	/// <summary>
	/// Reads three 4-byte floats from offset and returns the offset just past them for chained
	/// reads. The byte order must match GetBytes.
	/// </summary>
	public int SetBytes(byte[] bufs, int offset) {
		float[] vals = new float[PROP_NUM];

		for(int i=0; i<PROP_NUM; i++) {
			vals[i] = BitConverter.ToSingle(bufs, offset);
			offset += 4;
		}

		timer = new Vector3(vals[0], vals[1], vals[2]);
		return offset;
	}
}
