// Part of the stand-in for the Unity engine: colliders, rigidbodies, 3D raycasts and 2D geometric queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct RaycastHit
	{
		internal Collider m_Collider;
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get { return m_Collider; } }
		/// <summary>
		/// The stub always returns the hit collider's own transform. Unity returns the transform of
		/// the collider's attached Rigidbody when there is one.
		/// </summary>
		public Transform transform { get { return (object)m_Collider != null ? m_Collider.transform : null; } }
	}

	public class Collision
	{
		public Collider collider { get; internal set; }
		public GameObject gameObject { get { return collider ? collider.gameObject : null; } }
	}

	public class Collider : Component
	{
		[SerializeField] bool m_Enabled = true;
		[SerializeField] bool m_IsTrigger;
		public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
		public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
		public Rigidbody attachedRigidbody
		{
			get { for (var t = transform; (object)t != null; t = t.m_Parent) { var r = t.m_GameObject.GetComponent<Rigidbody>(); if ((object)r != null) return r; } return null; }
		}
		internal virtual Bounds LocalBox { get { return new Bounds(); } }
		public Bounds bounds { get { return Physics.WorldAabb(transform, LocalBox); } }

		internal override void OnAttach() { Physics.s_Colliders.Add(this); }
		internal override void OnDetach() { Runtime.RemoveRef(Physics.s_Colliders, this); }

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			return m_Enabled && Physics.Intersect(this, ray, maxDistance, out hitInfo);
		}
	}

	public sealed class BoxCollider : Collider
	{
		[SerializeField] Vector3 m_Center;
		[SerializeField] Vector3 m_Size = Vector3.one;
		public Vector3 center { get { return m_Center; } set { m_Center = value; } }
		public Vector3 size { get { return m_Size; } set { m_Size = value; } }
		internal override Bounds LocalBox { get { return new Bounds(m_Center, new Vector3(Math.Abs(m_Size.x), Math.Abs(m_Size.y), Math.Abs(m_Size.z))); } }
		internal override void OnAddComponent()
		{
			var mf = GetComponent<MeshFilter>();
			if ((object)mf != null && (object)mf.sharedMesh != null) { m_Center = mf.sharedMesh.bounds.center; m_Size = mf.sharedMesh.bounds.size; }
		}
	}

	public sealed class MeshCollider : Collider
	{
		[SerializeField] Mesh m_Mesh;
		[SerializeField] bool m_Convex;
		public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
		public bool convex { get { return m_Convex; } set { m_Convex = value; } }
		/// <summary>
		/// Rays are only tested against this local box (see Physics.Intersect), so a MeshCollider
		/// here is hit at its mesh's bounding box. Unity tests the mesh's triangles.
		/// </summary>
		internal override Bounds LocalBox { get { return (object)m_Mesh != null ? m_Mesh.bounds : new Bounds(); } }
		internal override void OnAddComponent()
		{
			var mf = GetComponent<MeshFilter>();
			if ((object)mf != null) m_Mesh = mf.sharedMesh;
		}
	}

	public sealed class Rigidbody : Component
	{
		[SerializeField] bool m_IsKinematic;
		public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		/// <summary>
		/// The stub moves the transform at once. In Unity, MovePosition on a kinematic body takes
		/// effect during the next physics step.
		/// </summary>
		public void MovePosition(Vector3 position) { transform.position = position; }
		/// <summary>
		/// The stub sets the rotation at once. In Unity, MoveRotation on a kinematic body is
		/// applied during the next physics step.
		/// </summary>
		public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = ~(1 << 2);
		internal static readonly List<Collider> s_Colliders = new List<Collider>();

		internal static Bounds WorldAabb(Transform t, Bounds local)
		{
			var m = t.localToWorldMatrix;
			Vector3 mn = local.min, mx = local.max;
			var b = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
			for (int i = 1; i < 8; i++)
				b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
			return b;
		}

		internal static bool Intersect(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			var box = c.LocalBox;
			var l2w = c.transform.localToWorldMatrix;
			var w2l = l2w.inverse;
			if (w2l.m33 == 0) return false;
			Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
			Vector3 mn = box.min, mx = box.max;
			float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
			int axis = -1; float sign = 0;
			const float eps = 1e-5f;
			for (int a = 0; a < 3; a++)
			{
				if (Math.Abs(d[a]) < 1e-9f)
				{
					if (o[a] < mn[a] - eps || o[a] > mx[a] + eps) return false;
					continue;
				}
				float t1 = (mn[a] - o[a]) / d[a], t2 = (mx[a] - o[a]) / d[a];
				float s = -1;
				if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1; }
				if (t1 > tmin) { tmin = t1; axis = a; sign = s; }
				if (t2 < tmax) tmax = t2;
				if (tmin > tmax + eps) return false;
			}
			if (tmin < 0 || tmin > maxDistance) return false;
			var n = Vector3.zero;
			if (axis >= 0) n[axis] = sign;
			var wn = new Vector3(w2l.m00 * n.x + w2l.m10 * n.y + w2l.m20 * n.z, w2l.m01 * n.x + w2l.m11 * n.y + w2l.m21 * n.z, w2l.m02 * n.x + w2l.m12 * n.y + w2l.m22 * n.z).normalized;
			hit.m_Collider = c;
			hit.point = ray.origin + ray.direction * tmin;
			hit.normal = wn;
			hit.distance = tmin;
			return true;
		}

		internal static bool Usable(GameObject go, int layerMask)
		{
			return !go.m_Destroyed && !go.m_IsAsset && ((1 << go.layer) & layerMask) != 0 && go.activeInHierarchy;
		}

		public static RaycastHit[] RaycastAll(Ray ray) { return RaycastAll(ray, float.PositiveInfinity, DefaultRaycastLayers); }
		public static RaycastHit[] RaycastAll(Ray ray, float distance) { return RaycastAll(ray, distance, DefaultRaycastLayers); }
		public static RaycastHit[] RaycastAll(Ray ray, float distance, int layerMask)
		{
			var l = new List<RaycastHit>();
			foreach (var c in s_Colliders.ToArray())
			{
				if (!c.enabled || c.m_Destroyed || !Usable(c.gameObject, layerMask)) continue;
				RaycastHit h;
				if (Intersect(c, ray, distance, out h)) l.Add(h);
			}
			// The stub returns hits sorted nearest first. Unity's RaycastAll gives no guaranteed
			// order.
			l.Sort((a, b) => a.distance.CompareTo(b.distance));
			return l.ToArray();
		}
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers); }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance) { return Raycast(ray, out hitInfo, distance, DefaultRaycastLayers); }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask)
		{
			var all = RaycastAll(ray, distance, layerMask);
			hitInfo = all.Length > 0 ? all[0] : new RaycastHit();
			return all.Length > 0;
		}
	}

	public enum ForceMode2D { Force = 0, Impulse = 1 }

	public struct RaycastHit2D
	{
		internal Collider2D m_Collider;
		public Vector2 point { get; set; }
		public Vector2 normal { get; set; }
		public float distance { get; set; }
		public float fraction { get; set; }
		public Collider2D collider { get { return m_Collider; } }
	}

	public class Collider2D : Behaviour
	{
		[SerializeField] bool m_IsTrigger;
		public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
		internal override void OnAttach() { Physics2D.s_Colliders.Add(this); }
		internal override void OnDetach() { Runtime.RemoveRef(Physics2D.s_Colliders, this); }

		internal virtual bool ContainsPoint(Vector2 p) { return false; }
		internal virtual bool OverlapsCircle(Vector2 c, float r) { return false; }
		internal virtual bool CastCircle(Vector2 o, Vector2 d, float r, float max, out float t, out Vector2 normal) { t = 0; normal = Vector2.zero; return false; }
		internal virtual Vector2 ContactPoint(Vector2 castCenter, float r, Vector2 normal) { return castCenter - normal * r; }
	}

	public sealed class CircleCollider2D : Collider2D
	{
		[SerializeField] Vector2 m_Center;
		[SerializeField] float m_Radius = 0.5f;
		public Vector2 center { get { return m_Center; } set { m_Center = value; } }
		public float radius { get { return m_Radius; } set { m_Radius = value; } }

		internal Vector2 WorldCenter { get { return transform.TransformPoint(m_Center); } }
		internal float WorldRadius { get { var s = transform.lossyScale; return m_Radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); } }
		internal override bool ContainsPoint(Vector2 p) { return (p - WorldCenter).sqrMagnitude <= WorldRadius * WorldRadius; }
		internal override bool OverlapsCircle(Vector2 c, float r) { float rr = WorldRadius + r; return (c - WorldCenter).sqrMagnitude <= rr * rr; }
		internal override bool CastCircle(Vector2 o, Vector2 d, float r, float max, out float t, out Vector2 normal)
		{
			var c = WorldCenter;
			normal = Vector2.zero;
			if (!Physics2D.RayCircle(o, d, c, WorldRadius + r, out t) || t > max) return false;
			normal = (o + d * t - c).normalized;
			return true;
		}
	}

	public sealed class BoxCollider2D : Collider2D
	{
		[SerializeField] Vector2 m_Center;
		[SerializeField] Vector2 m_Size = Vector2.one;
		public Vector2 center { get { return m_Center; } set { m_Center = value; } }
		public Vector2 size { get { return m_Size; } set { m_Size = value; } }

		internal Vector2[] Corners
		{
			get
			{
				var t = transform; Vector2 h = m_Size * 0.5f;
				var p = new Vector2[] { t.TransformPoint(m_Center + new Vector2(-h.x, -h.y)), t.TransformPoint(m_Center + new Vector2(h.x, -h.y)), t.TransformPoint(m_Center + new Vector2(h.x, h.y)), t.TransformPoint(m_Center + new Vector2(-h.x, h.y)) };
				float area = 0;
				for (int i = 0; i < 4; i++) { var a = p[i]; var b = p[(i + 1) % 4]; area += a.x * b.y - b.x * a.y; }
				if (area < 0) Array.Reverse(p);
				return p;
			}
		}
		internal override bool ContainsPoint(Vector2 pt)
		{
			var p = Corners;
			for (int i = 0; i < 4; i++) { var a = p[i]; var b = p[(i + 1) % 4]; if ((b.x - a.x) * (pt.y - a.y) - (b.y - a.y) * (pt.x - a.x) < -1e-6f) return false; }
			return true;
		}
		internal override bool OverlapsCircle(Vector2 c, float r)
		{
			if (ContainsPoint(c)) return true;
			var p = Corners;
			for (int i = 0; i < 4; i++) if (Physics2D.SegmentDistance(c, p[i], p[(i + 1) % 4]) <= r) return true;
			return false;
		}
		internal override bool CastCircle(Vector2 o, Vector2 d, float r, float max, out float t, out Vector2 normal)
		{
			t = float.PositiveInfinity; normal = Vector2.zero;
			var p = Corners;
			for (int i = 0; i < 4; i++)
			{
				Vector2 a = p[i], b = p[(i + 1) % 4], e = (b - a).normalized, n = new Vector2(e.y, -e.x);
				float tt;
				if (Physics2D.RaySegment(o, d, a + n * r, b + n * r, out tt) && tt < t) { t = tt; normal = n; }
				if (r > 0 && Physics2D.RayCircle(o, d, a, r, out tt) && tt < t) { t = tt; normal = (o + d * tt - a).normalized; }
			}
			return t <= max;
		}
	}

	public sealed partial class Rigidbody2D : Component
	{
		[SerializeField] float m_Mass = 1f;
		[SerializeField] float m_GravityScale = 1f;
		[SerializeField] bool m_IsKinematic;
		internal Vector2 m_Velocity, m_Force;

		public float mass { get { return m_Mass; } set { m_Mass = value; } }
		public float gravityScale { get { return m_GravityScale; } set { m_GravityScale = value; } }
		public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
		public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }
		public Vector2 position { get { return transform.position; } set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); } }
		public void AddForce(Vector2 force) { AddForce(force, ForceMode2D.Force); }
		public void AddForce(Vector2 force, ForceMode2D mode)
		{
			if (mode == ForceMode2D.Impulse) m_Velocity += force / (m_Mass > 0 ? m_Mass : 1f);
			else m_Force += force;
		}

		internal override void OnAttach() { Physics2D.s_Bodies.Add(this); }
		internal override void OnDetach() { Runtime.RemoveRef(Physics2D.s_Bodies, this); }
	}

	public static partial class Physics2D
	{
		public const int DefaultRaycastLayers = ~(1 << 2);
		internal static readonly List<Collider2D> s_Colliders = new List<Collider2D>();
		internal static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();

		// Simulate(dt), the 2D body simulation run after each FixedUpdate pass, is in Physics2D.cs.

		static List<Collider2D> Candidates(int layerMask)
		{
			var l = new List<Collider2D>();
			foreach (var c in s_Colliders) if (c.enabled && !c.m_Destroyed && Physics.Usable(c.gameObject, layerMask)) l.Add(c);
			return l;
		}

		public static Collider2D OverlapPoint(Vector2 point) { return OverlapPoint(point, DefaultRaycastLayers); }
		public static Collider2D OverlapPoint(Vector2 point, int layerMask)
		{
			foreach (var c in Candidates(layerMask)) if (c.ContainsPoint(point)) return c;
			return null;
		}
		public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) { return OverlapCircleAll(point, radius, DefaultRaycastLayers); }
		public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
		{
			var l = new List<Collider2D>();
			foreach (var c in Candidates(layerMask)) if (c.OverlapsCircle(point, radius)) l.Add(c);
			return l.ToArray();
		}

		public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end) { return LinecastAll(start, end, DefaultRaycastLayers); }
		public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask)
		{
			var d = end - start;
			return CastAll(start, 0f, d.normalized, d.magnitude, layerMask);
		}
		public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction) { return CircleCastAll(origin, radius, direction, float.PositiveInfinity, DefaultRaycastLayers); }
		public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
		{
			return CastAll(origin, radius, direction.normalized, distance, layerMask);
		}

		static RaycastHit2D[] CastAll(Vector2 o, float r, Vector2 d, float max, int layerMask)
		{
			var l = new List<RaycastHit2D>();
			bool moving = d.sqrMagnitude > 0;
			foreach (var c in Candidates(layerMask))
			{
				float t; Vector2 n;
				if (c.OverlapsCircle(o, r) && (r > 0 || c.ContainsPoint(o)))
				{
					t = 0; n = moving ? -d : Vector2.zero;
				}
				else if (!moving || !c.CastCircle(o, d, r, max, out t, out n)) continue;
				var center = o + d * t;
				l.Add(new RaycastHit2D
				{
					m_Collider = c, distance = t, normal = n,
					fraction = max > 0 && !float.IsInfinity(max) ? t / max : 0,
					point = t == 0 ? o : c.ContactPoint(center, r, n),
				});
			}
			l.Sort((a, b) => a.distance.CompareTo(b.distance));
			return l.ToArray();
		}

		internal static bool RayCircle(Vector2 o, Vector2 d, Vector2 c, float r, out float t)
		{
			t = 0;
			Vector2 m = o - c;
			float b = Vector2.Dot(m, d), cc = Vector2.Dot(m, m) - r * r;
			if (cc <= 0) return true;
			if (b > 0) return false;
			float disc = b * b - cc;
			if (disc < 0) return false;
			t = -b - (float)Math.Sqrt(disc);
			return t >= 0;
		}
		internal static bool RaySegment(Vector2 o, Vector2 d, Vector2 a, Vector2 b, out float t)
		{
			t = 0;
			Vector2 e = b - a;
			float den = d.x * e.y - d.y * e.x;
			if (Math.Abs(den) < 1e-9f) return false;
			Vector2 w = a - o;
			t = (w.x * e.y - w.y * e.x) / den;
			float u = (w.x * d.y - w.y * d.x) / den;
			return t >= 0 && u >= 0 && u <= 1;
		}
		internal static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
		{
			Vector2 e = b - a;
			float len = e.sqrMagnitude;
			float u = len > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, e) / len) : 0;
			return (p - (a + e * u)).magnitude;
		}
	}
}
