/*
 * Bursts particles at a point: Add moves this object there and has each child particle system emit
 * its emissionRate count once.
 */
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EmitParticle : MonoBehaviour {
	private ParticleSystem[] _pss;
	protected ParticleSystem[] pss {
		get {
			// Child systems are looked up on first use and cached.
			if(_pss == null) {
				_pss = GetComponentsInChildren<ParticleSystem>();
			}
			return _pss;
		}
	}
	
	public void Add(Vector3 pos) { 
		StartCoroutine("emits", pos);
	}
	
	IEnumerator emits(Vector3 pos) {
		foreach (var ps in pss)
		{
			ParticleEmit pe;
			pe.ps = ps;
			pe.pos = pos;
			StartCoroutine("emit", pe);
		}
		yield break;
	}
	
	struct ParticleEmit {
		public ParticleSystem ps;
		public Vector3 pos;	
	}
	
	IEnumerator emit(ParticleEmit pe) {
		ParticleSystem ps = pe.ps;
		Vector3 pos = pe.pos;
		transform.position = pos;
		ps.Emit((int)ps.emissionRate);
		yield break;
	}
}
