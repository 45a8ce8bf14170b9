// Part of the stand-in for the Unity engine: Transform hierarchy with real TRS maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		[SerializeField] internal Vector3 m_LocalPosition;
		[SerializeField] internal Quaternion m_LocalRotation = Quaternion.identity;
		[SerializeField] internal Vector3 m_LocalScale = Vector3.one;
		internal Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();

		internal Transform() { }

		public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
		public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
		public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
		public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { m_LocalRotation = Quaternion.Euler(value); } }

		internal Matrix4x4 LocalMatrix { get { return Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); } }
		internal Matrix4x4 localToWorldMatrix { get { return (object)m_Parent == null ? LocalMatrix : m_Parent.localToWorldMatrix * LocalMatrix; } }
		internal Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 position
		{
			get { return (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
			set { m_LocalPosition = (object)m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}
		public Quaternion rotation
		{
			get { return (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
			set { m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale
		{
			get
			{
				if ((object)m_Parent == null) return m_LocalScale;
				Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix;
				return new Vector3(m.m00, m.m11, m.m22);
			}
		}

		public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
		public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
		}

		public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (ReferenceEquals(p, m_Parent) || (object)m_GameObject == null) return;
			for (var t = p; (object)t != null; t = t.m_Parent) if (ReferenceEquals(t, this)) return;
			bool wasActive = m_GameObject.activeInHierarchy;
			Matrix4x4 world = localToWorldMatrix;
			Quaternion wrot = rotation;
			if ((object)m_Parent != null) Runtime.RemoveRef(m_Parent.m_Children, this); else Runtime.RemoveRoot(m_GameObject);
			m_Parent = p;
			if ((object)p != null) p.m_Children.Add(this); else Runtime.AddRoot(m_GameObject);
			if (worldPositionStays)
			{
				if ((object)p == null) { m_LocalPosition = new Vector3(world.m03, world.m13, world.m23); m_LocalRotation = wrot; }
				else { m_LocalPosition = p.worldToLocalMatrix.MultiplyPoint3x4(new Vector3(world.m03, world.m13, world.m23)); m_LocalRotation = Quaternion.Inverse(p.rotation) * wrot; }
				Matrix4x4 rs = ((object)p == null ? Matrix4x4.identity : p.worldToLocalMatrix) * world;
				Matrix4x4 s = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), Vector3.one) * rs;
				m_LocalScale = new Vector3(s.m00, s.m11, s.m22);
			}
			Runtime.ActiveChanged(m_GameObject, wasActive);
		}

		public Transform root { get { var t = this; while ((object)t.m_Parent != null) t = t.m_Parent; return t; } }
		public int childCount { get { return m_Children.Count; } }
		/// <summary>
		/// An index outside the range throws the List indexer's ArgumentOutOfRangeException in this
		/// stub, unlike Unity, which throws a UnityException for a child out of bounds.
		/// </summary>
		public Transform GetChild(int index) { return m_Children[index]; }
		public Transform Find(string name)
		{
			Transform t = this;
			foreach (var part in name.Split('/'))
			{
				if (part.Length == 0) continue;
				Transform found = null;
				foreach (var c in t.m_Children) if (c.m_GameObject.m_Name == part) { found = c; break; }
				if (found == null) return null;
				t = found;
			}
			return t;
		}
		public Transform FindChild(string name) { return Find(name); }

		public IEnumerator GetEnumerator()
		{
			for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
		}
	}
}
