// Part of the stand-in for the Unity engine: the 2D body simulation (gravity, forces, circle contacts against circles and boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed partial class Rigidbody2D
	{
		[SerializeField] float m_Drag;
		[SerializeField] float m_AngularDrag = 0.05f;
		[SerializeField] bool m_FixedAngle;
		internal float m_W; // angular velocity, radians per second
		public float drag { get { return m_Drag; } set { m_Drag = value < 0 ? 0 : value; } }
		public float angularDrag { get { return m_AngularDrag; } set { m_AngularDrag = value < 0 ? 0 : value; } }
		public bool fixedAngle { get { return m_FixedAngle; } set { m_FixedAngle = value; } }
		public float angularVelocity { get { return m_W * Mathf.Rad2Deg; } set { m_W = value * Mathf.Deg2Rad; } }

		// Solver state for the current fixed step (valid while m_Live).
		internal bool m_Live;
		internal float m_InvMass, m_InvI, m_Area, m_AreaI;
		internal Vector2 m_Pos, m_StartPos;
		internal float m_Angle, m_Cos = 1, m_Sin; // turn since the start of the step, radians
		internal float m_Z;
		internal Vector2 Turn(Vector2 d) { return m_Angle == 0 ? d : new Vector2(m_Cos * d.x - m_Sin * d.y, m_Sin * d.x + m_Cos * d.y); }
	}

	// One fixed step, Box2D in miniature. Each body's centre of mass is taken at its transform position
	// (true for the blocks); its inertia comes from its colliders, mass spread over their areas.
	// 1. dynamic bodies: v += (gravity*gravityScale + force/mass)*dt, forces cleared, drag, angularDrag;
	// 2. contacts between circles and circles/boxes found from the transforms as they are now
	//    (so positions and collider sizes set by the game between steps count);
	// 3. velocity pass: sequential impulses with warm starting, no bounce, Coulomb friction; a gap
	//    may close this step but not be crossed (speculative contacts, no tunnelling);
	// 4. positions and angles integrated, overlaps relaxed along the contact normal split by inverse mass;
	// 5. moved bodies written back to their transform (world x/y, world z kept; turns about world z).
	public static partial class Physics2D
	{
		static Vector2 s_Gravity = new Vector2(0f, -9.81f);
		public static Vector2 gravity { get { return s_Gravity; } set { s_Gravity = value; } }

		// Unity's default PhysicsMaterial2D (friction 0.4, bounciness 0); a few more iterations than
		// Unity's 8 and 3, so that a board of ~50 blocks settles within a few seconds.
		const int VelocityIterations = 10, PositionIterations = 4;
		const float Friction = 0.4f, Bounciness = 0f, BounceThreshold = 1f;
		const float MaxTurn = 0.5f * (float)Math.PI; // radians per step, as Box2D's maxRotation
		const float Slop = 0.005f, Baumgarte = 0.3f, MaxCorrection = 0.2f, SpeculativeMargin = 0.02f;

		sealed class Shape
		{
			public Collider2D col;
			public Rigidbody2D body;          // the dynamic body moving it, or null (static or kinematic)
			public bool box;
			public Vector2 off;               // centre relative to body.m_Pos, or the world centre when static
			public float r;                   // circle radius
			public Vector2 u, v; public float hx, hy; // box axes and half extents
			public float minX, minY, maxX, maxY;
			public Vector2 Center { get { return (object)body != null ? body.m_Pos + body.Turn(off) : off; } }
			public Vector2 U { get { return (object)body != null ? body.Turn(u) : u; } }
			public Vector2 V { get { return (object)body != null ? body.Turn(v) : v; } }
		}

		sealed class Contact
		{
			public Shape a, b;                // a may be a box or a circle, b is a circle; normal points a -> b
			public Rigidbody2D ba, bb;        // dynamic bodies or null
			public float ia, ib, iia, iib, mEff, mEffN, mEffT;
			public Vector2 n, ra, rb;
			public float s, bounce, accN, accT, order;
			public bool impact;               // closing faster than BounceThreshold when found
			public long key;
		}

		static readonly List<Rigidbody2D> s_Live = new List<Rigidbody2D>();
		static readonly List<Shape> s_Shapes = new List<Shape>();
		static readonly List<Shape> s_ShapePool = new List<Shape>();
		static readonly List<Contact> s_Contacts = new List<Contact>();
		static readonly List<Contact> s_ContactPool = new List<Contact>();
		static Dictionary<long, Vector2> s_Warm = new Dictionary<long, Vector2>(), s_WarmNext = new Dictionary<long, Vector2>();
		static readonly Comparison<Contact> s_ByOrder = (x, y) => x.order.CompareTo(y.order);

		static bool Simulated(GameObject go) { return (object)go != null && !go.m_Destroyed && !go.m_IsAsset && go.activeInHierarchy; }

		// Called once per fixed step, after every FixedUpdate.
		internal static void Simulate(float dt)
		{
			if (dt <= 0) return;
			CollectBodies(dt);
			CollectShapes(dt);
			FindContacts(dt);
			SolveVelocities(dt);
			foreach (var b in s_Live)
			{
				b.m_Pos += b.m_Velocity * dt;
				float turn = b.m_W * dt;
				if (Math.Abs(turn) > MaxTurn) { turn = Math.Sign(turn) * MaxTurn; b.m_W = turn / dt; }
				b.m_Angle = turn; b.m_Cos = (float)Math.Cos(turn); b.m_Sin = (float)Math.Sin(turn);
			}
			SolvePositions();
			foreach (var b in s_Live)
			{
				var tr = b.transform;
				if (b.m_Angle != 0) tr.rotation = Quaternion.AngleAxis(b.m_Angle * Mathf.Rad2Deg, Vector3.forward) * tr.rotation;
				if (b.m_Pos.x != b.m_StartPos.x || b.m_Pos.y != b.m_StartPos.y) tr.position = new Vector3(b.m_Pos.x, b.m_Pos.y, b.m_Z);
				b.m_Angle = 0; b.m_Cos = 1; b.m_Sin = 0;
			}
			var t = s_Warm; s_Warm = s_WarmNext; s_WarmNext = t; s_WarmNext.Clear();
			// only resting contacts carry their impulses over: an impact's impulse would push the bodies apart next step
			foreach (var c in s_Contacts) if (!c.impact && (c.accN > 0 || c.accT != 0)) s_Warm[c.key] = new Vector2(c.accN, c.accT);
			foreach (var c in s_Contacts) { c.a = c.b = null; c.ba = c.bb = null; }
			foreach (var sh in s_Shapes) { sh.col = null; sh.body = null; }
			s_ContactPool.AddRange(s_Contacts); s_Contacts.Clear();
			s_ShapePool.AddRange(s_Shapes); s_Shapes.Clear();
			s_Live.Clear();
		}

		static void CollectBodies(float dt)
		{
			s_Live.Clear();
			foreach (var b in s_Bodies)
			{
				b.m_Live = false;
				b.m_Angle = 0; b.m_Cos = 1; b.m_Sin = 0;
				var f = b.m_Force; b.m_Force = Vector2.zero;
				if (b.m_Destroyed || b.isKinematic || !Simulated(b.m_GameObject)) continue;
				b.m_Live = true;
				b.m_InvMass = 1f / Math.Max(b.mass, 0.0001f);
				var p = b.transform.position;
				b.m_Pos = b.m_StartPos = new Vector2(p.x, p.y);
				b.m_Z = p.z;
				var v = b.m_Velocity + (s_Gravity * b.gravityScale + f * b.m_InvMass) * dt;
				if (b.drag > 0) v = v * (1f / (1f + dt * b.drag));
				b.m_Velocity = v;
				if (b.angularDrag > 0) b.m_W *= 1f / (1f + dt * b.angularDrag);
				b.m_Area = b.m_AreaI = 0;
				s_Live.Add(b);
			}
		}

		static Rigidbody2D BodyOf(Collider2D c)
		{
			for (var t = c.transform; (object)t != null; t = t.m_Parent)
			{
				var rb = t.m_GameObject.GetComponent<Rigidbody2D>();
				if ((object)rb != null && !rb.m_Destroyed) return rb;
			}
			return null;
		}

		static void CollectShapes(float dt)
		{
			foreach (var col in s_Colliders)
			{
				if (col.m_Destroyed || !col.enabled || col.isTrigger || !Simulated(col.m_GameObject)) continue;
				var circle = col as CircleCollider2D;
				var boxc = col as BoxCollider2D;
				if ((object)circle == null && (object)boxc == null) continue;
				var rb = BodyOf(col);
				var s = NewShape();
				s.col = col;
				s.body = (object)rb != null && rb.m_Live ? rb : null;
				Vector2 c; float ex, ey;
				if ((object)circle != null)
				{
					s.box = false;
					c = circle.WorldCenter;
					s.r = circle.WorldRadius;
					ex = ey = s.r;
				}
				else
				{
					s.box = true;
					var m = col.transform.localToWorldMatrix;
					Vector2 h = boxc.size * 0.5f;
					h = new Vector2(Math.Abs(h.x), Math.Abs(h.y));
					c = m.MultiplyPoint3x4(boxc.center);
					Vector2 ax = m.MultiplyVector(new Vector3(h.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, h.y, 0));
					s.hx = ax.magnitude; s.hy = ay.magnitude;
					s.u = s.hx > 1e-7f ? ax / s.hx : Vector2.right;
					s.v = s.hy > 1e-7f ? ay / s.hy : new Vector2(-s.u.y, s.u.x);
					ex = Math.Abs(ax.x) + Math.Abs(ay.x); ey = Math.Abs(ax.y) + Math.Abs(ay.y);
				}
				s.off = (object)s.body != null ? c - s.body.m_Pos : c;
				if ((object)s.body != null)
				{
					// area-weighted inertia per unit mass about the body position
					float area = s.box ? 4 * s.hx * s.hy : (float)Math.PI * s.r * s.r;
					float k = (s.box ? (s.hx * s.hx + s.hy * s.hy) / 3f : s.r * s.r / 2f) + s.off.sqrMagnitude;
					s.body.m_Area += area; s.body.m_AreaI += area * k;
				}
				float sweep = (object)s.body != null ? s.body.m_Velocity.magnitude * dt : 0f;
				ex += sweep + SpeculativeMargin; ey += sweep + SpeculativeMargin;
				s.minX = c.x - ex; s.maxX = c.x + ex; s.minY = c.y - ey; s.maxY = c.y + ey;
				s_Shapes.Add(s);
			}
			foreach (var b in s_Live)
			{
				float i = b.m_Area > 0 ? b.mass * b.m_AreaI / b.m_Area : 0f;
				b.m_InvI = b.fixedAngle || i <= 1e-9f ? 0f : 1f / i;
				if (b.m_InvI == 0) b.m_W = 0;
			}
		}

		static Shape NewShape()
		{
			int n = s_ShapePool.Count;
			if (n == 0) return new Shape();
			var s = s_ShapePool[n - 1]; s_ShapePool.RemoveAt(n - 1);
			return s;
		}

		// Separation of circle b from shape a (negative when they overlap), and the unit normal a -> b.
		static float Separation(Shape a, Shape b, out Vector2 n)
		{
			Vector2 cb = b.Center, ca = a.Center;
			if (!a.box)
			{
				Vector2 d = cb - ca;
				float len = d.magnitude;
				n = len > 1e-6f ? d / len : Vector2.up;
				return len - a.r - b.r;
			}
			Vector2 dl = cb - ca, au = a.U, av = a.V;
			float lx = Vector2.Dot(dl, au), ly = Vector2.Dot(dl, av);
			float dx = a.hx - Math.Abs(lx), dy = a.hy - Math.Abs(ly);
			if (dx > 0 && dy > 0)
			{
				// centre inside the box: leave by the nearest face
				if (dx < dy) { n = lx < 0 ? -au : au; return -dx - b.r; }
				n = ly < 0 ? -av : av; return -dy - b.r;
			}
			float qx = Math.Max(-a.hx, Math.Min(a.hx, lx)), qy = Math.Max(-a.hy, Math.Min(a.hy, ly));
			Vector2 e = dl - (au * qx + av * qy);
			float el = e.magnitude;
			n = el > 1e-6f ? e / el : (dx < dy ? (lx < 0 ? -au : au) : (ly < 0 ? -av : av));
			return el - b.r;
		}

		static void FindContacts(float dt)
		{
			int count = s_Shapes.Count;
			for (int i = 0; i < count; i++)
			{
				var p = s_Shapes[i];
				for (int j = i + 1; j < count; j++)
				{
					var q = s_Shapes[j];
					if ((object)p.body == null && (object)q.body == null) continue;
					if ((object)p.body == q.body) continue;
					if (p.box && q.box) continue;
					if (p.maxX < q.minX || q.maxX < p.minX || p.maxY < q.minY || q.maxY < p.minY) continue;
					Shape a, b;
					if (p.box) { a = p; b = q; }
					else if (q.box) { a = q; b = p; }
					else if (p.col.m_InstanceID < q.col.m_InstanceID) { a = p; b = q; }
					else { a = q; b = p; }
					Vector2 n;
					float s = Separation(a, b, out n);
					// contact point halfway into the gap, and lever arms from the bodies
					Vector2 cp = b.Center - n * (b.r + s * 0.5f);
					Vector2 ra = (object)a.body != null ? cp - a.body.m_Pos : Vector2.zero;
					Vector2 rb = (object)b.body != null ? cp - b.body.m_Pos : Vector2.zero;
					float vn = Vector2.Dot(PointVelocity(b.body, rb) - PointVelocity(a.body, ra), n);
					if (s > SpeculativeMargin + Math.Max(0f, -vn) * dt) continue;
					var c = s_ContactPool.Count > 0 ? s_ContactPool[s_ContactPool.Count - 1] : new Contact();
					if (s_ContactPool.Count > 0) s_ContactPool.RemoveAt(s_ContactPool.Count - 1);
					c.a = a; c.b = b; c.n = n; c.s = s;
					c.ba = a.body; c.bb = b.body;
					c.ia = (object)a.body != null ? a.body.m_InvMass : 0f;
					c.ib = (object)b.body != null ? b.body.m_InvMass : 0f;
					c.iia = (object)a.body != null ? a.body.m_InvI : 0f;
					c.iib = (object)b.body != null ? b.body.m_InvI : 0f;
					c.ra = ra; c.rb = rb;
					Vector2 t = new Vector2(-n.y, n.x);
					float an = Cross(ra, n), bn = Cross(rb, n), at = Cross(ra, t), bt = Cross(rb, t);
					c.mEff = 1f / (c.ia + c.ib);
					c.mEffN = 1f / (c.ia + c.ib + c.iia * an * an + c.iib * bn * bn);
					c.mEffT = 1f / (c.ia + c.ib + c.iia * at * at + c.iib * bt * bt);
					c.impact = vn < -BounceThreshold;
					c.bounce = c.impact ? -Bounciness * vn : 0f;
					c.key = ((long)a.col.m_InstanceID << 32) ^ (uint)b.col.m_InstanceID;
					c.order = Math.Min((object)a.body != null ? a.body.m_Pos.y : float.NegativeInfinity, (object)b.body != null ? b.body.m_Pos.y : float.NegativeInfinity);
					Vector2 w;
					if (s_Warm.TryGetValue(c.key, out w)) { c.accN = w.x; c.accT = w.y; } else { c.accN = 0; c.accT = 0; }
					s_Contacts.Add(c);
				}
			}
			// bottom first: weight is passed up a pile within one sweep
			s_Contacts.Sort(s_ByOrder);
			foreach (var c in s_Contacts)
			{
				if (c.accN == 0 && c.accT == 0) continue;
				Apply(c, c.n * c.accN + new Vector2(-c.n.y, c.n.x) * c.accT);
			}
		}

		static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
		static Vector2 PointVelocity(Rigidbody2D b, Vector2 r) { return (object)b == null ? Vector2.zero : b.m_Velocity + new Vector2(-r.y, r.x) * b.m_W; }
		static void Apply(Contact c, Vector2 P)
		{
			if ((object)c.ba != null) { c.ba.m_Velocity -= P * c.ia; c.ba.m_W -= c.iia * Cross(c.ra, P); }
			if ((object)c.bb != null) { c.bb.m_Velocity += P * c.ib; c.bb.m_W += c.iib * Cross(c.rb, P); }
		}

		static void SolveVelocities(float dt)
		{
			for (int it = 0; it < VelocityIterations; it++)
			{
				foreach (var c in s_Contacts)
				{
					Vector2 n = c.n, t = new Vector2(-n.y, n.x);
					// friction first (as Box2D), bounded by the normal impulse of the last pass
					float vt = Vector2.Dot(PointVelocity(c.bb, c.rb) - PointVelocity(c.ba, c.ra), t);
					float maxF = Friction * c.accN;
					float nt = Math.Max(-maxF, Math.Min(maxF, c.accT - vt * c.mEffT));
					float lt = nt - c.accT; c.accT = nt;
					if (lt != 0) Apply(c, t * lt);
					// normal: no approach beyond the gap, bounce off fast impacts
					float vn = Vector2.Dot(PointVelocity(c.bb, c.rb) - PointVelocity(c.ba, c.ra), n);
					float target = c.s > 0 ? -c.s / dt : c.bounce;
					float nn = Math.Max(0f, c.accN - (vn - target) * c.mEffN);
					float ln = nn - c.accN; c.accN = nn;
					if (ln != 0) Apply(c, n * ln);
				}
			}
		}

		static void SolvePositions()
		{
			for (int it = 0; it < PositionIterations; it++)
			{
				foreach (var c in s_Contacts)
				{
					Vector2 n;
					float s = Separation(c.a, c.b, out n);
					if (s >= -Slop) continue;
					float corr = Math.Min(MaxCorrection, Baumgarte * (-s - Slop)) * c.mEff;
					if ((object)c.ba != null) c.ba.m_Pos -= n * (corr * c.ia);
					if ((object)c.bb != null) c.bb.m_Pos += n * (corr * c.ib);
				}
			}
		}
	}
}
