// Part of the stand-in for the Unity engine: the frame loop, lifecycle messages, coroutines, Destroy, Instantiate and scene loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
	internal static class Runtime
	{
		internal static int prefabDepth;
		internal static int deferAwakeDepth;
		internal static readonly List<GameObject> roots = new List<GameObject>();
		internal static readonly List<GameObject> assets = new List<GameObject>();
		static readonly List<MonoBehaviour> deferredAwake = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Object> pendingDestroy = new List<Object>();
		static readonly List<KeyValuePair<double, Object>> timedDestroy = new List<KeyValuePair<double, Object>>();
		internal static string pendingLevel;
		internal static AsyncOperation pendingLevelOp;

		internal sealed class RefEq : IEqualityComparer<object>
		{
			public static readonly RefEq Instance = new RefEq();
			public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
			public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
		}

		// ---- registry ----
		internal static void RegisterGameObject(GameObject go) { if (go.m_IsAsset) assets.Add(go); else roots.Add(go); }
		internal static void AddRoot(GameObject go) { if (go.m_Destroyed) return; if (go.m_IsAsset) { if (IndexOfRef(assets, go) < 0) assets.Add(go); } else roots.Add(go); }
		internal static void RemoveRoot(GameObject go) { RemoveRef(go.m_IsAsset ? assets : roots, go); }
		internal static int IndexOfRef<T>(List<T> l, T item) where T : class { for (int i = 0; i < l.Count; i++) if (ReferenceEquals(l[i], item)) return i; return -1; }
		internal static void RemoveRef<T>(List<T> l, T item) where T : class { int i = IndexOfRef(l, item); if (i >= 0) l.RemoveAt(i); }

		internal static List<GameObject> Subtree(GameObject go, bool activeSelfOnly)
		{
			var l = new List<GameObject>();
			SubtreeInto(go, activeSelfOnly, l);
			return l;
		}
		static void SubtreeInto(GameObject go, bool activeSelfOnly, List<GameObject> l)
		{
			l.Add(go);
			foreach (var ch in go.m_Transform.m_Children)
				if (!activeSelfOnly || ch.m_GameObject.m_ActiveSelf) SubtreeInto(ch.m_GameObject, activeSelfOnly, l);
		}
		internal static List<GameObject> AllLive()
		{
			var l = new List<GameObject>();
			foreach (var r in roots) SubtreeInto(r, false, l);
			return l;
		}
		internal static GameObject FindLive(Predicate<GameObject> pred)
		{
			foreach (var r in roots) { var g = FindIn(r, pred); if ((object)g != null) return g; }
			return null;
		}
		static GameObject FindIn(GameObject go, Predicate<GameObject> pred)
		{
			if (!go.m_ActiveSelf) return null;
			if (pred(go)) return go;
			foreach (var ch in go.m_Transform.m_Children) { var g = FindIn(ch.m_GameObject, pred); if ((object)g != null) return g; }
			return null;
		}
		static bool Live(GameObject go) { return (object)go != null && !go.m_Destroyed && !go.m_IsAsset; }

		internal static Array ToArray<T>(List<T> l, Type type)
		{
			var a = Array.CreateInstance(type, l.Count);
			for (int i = 0; i < l.Count; i++) a.SetValue(l[i], i);
			return a;
		}

		// ---- messages ----
		sealed class TypeInfo
		{
			public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy, OnApplicationPause;
		}
		static readonly Dictionary<Type, TypeInfo> typeInfos = new Dictionary<Type, TypeInfo>();
		static readonly Dictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();

		internal static MethodInfo FindMethod(Type type, string name, int argc)
		{
			string key = type.AssemblyQualifiedName + "|" + name + "|" + argc;
			MethodInfo found;
			if (methodCache.TryGetValue(key, out found)) return found;
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
			{
				foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (m.Name == name && !m.IsGenericMethodDefinition && (argc < 0 ? m.GetParameters().Length <= 1 : m.GetParameters().Length == argc)) { found = m; break; }
				if (found != null) break;
			}
			methodCache[key] = found;
			return found;
		}
		static TypeInfo Info(Type t)
		{
			TypeInfo ti;
			if (typeInfos.TryGetValue(t, out ti)) return ti;
			ti = new TypeInfo
			{
				Awake = FindMethod(t, "Awake", 0), Start = FindMethod(t, "Start", 0), Update = FindMethod(t, "Update", 0),
				FixedUpdate = FindMethod(t, "FixedUpdate", 0), LateUpdate = FindMethod(t, "LateUpdate", 0), OnGUI = FindMethod(t, "OnGUI", 0),
				OnEnable = FindMethod(t, "OnEnable", 0), OnDisable = FindMethod(t, "OnDisable", 0), OnDestroy = FindMethod(t, "OnDestroy", 0),
				OnApplicationPause = FindMethod(t, "OnApplicationPause", 1),
			};
			typeInfos[t] = ti;
			return ti;
		}
		internal static object ConvertArg(object v, Type t)
		{
			if (v == null || t.IsInstanceOfType(v)) return v;
			try
			{
				if (t.IsEnum) return Enum.ToObject(t, v);
				if (v is IConvertible && (t.IsPrimitive || t == typeof(string) || t == typeof(decimal))) return Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (Exception) { }
			return v;
		}
		internal static object Call(MonoBehaviour mb, MethodInfo m, object[] args = null)
		{
			if (m == null) return null;
			object r = null;
			try
			{
				if (args != null) { var ps = m.GetParameters(); for (int i = 0; i < args.Length && i < ps.Length; i++) args[i] = ConvertArg(args[i], ps[i].ParameterType); }
				r = m.Invoke(mb, BindingFlags.Default, Type.DefaultBinder, args, null);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
			catch (Exception e) { Debug.LogException(e); return null; }
			var en = r as IEnumerator;
			if (en != null && !mb.m_Destroyed) StartCoroutine(mb, en, m.Name);
			return r;
		}

		internal static void SendMessage(GameObject go, string name, object value, bool hasValue, SendMessageOptions options)
		{
			if (!Live(go) || !go.activeInHierarchy) return;
			bool found = false;
			foreach (var c in go.m_Components.ToArray())
			{
				var mb = c as MonoBehaviour;
				if (mb == null) continue;
				var t = mb.GetType();
				var m = FindMethod(t, name, hasValue ? 1 : 0) ?? FindMethod(t, name, hasValue ? 0 : 1);
				if (m == null) continue;
				found = true;
				Call(mb, m, m.GetParameters().Length == 1 ? new object[] { value } : null);
			}
			if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
		}

		// ---- lifecycle ----
		internal static Component AddComponent(GameObject go, Type type)
		{
			if ((object)go == null || go.m_Destroyed) return null;
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || typeof(Transform).IsAssignableFrom(type))
			{
				Debug.LogError("AddComponent: cannot add component of type " + type);
				return null;
			}
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				if (rc.m_Type0 != null && !rc.m_Type0.IsAbstract && (object)go.GetComponent(rc.m_Type0) == null) AddComponent(go, rc.m_Type0);
			Component c;
			try { c = (Component)Activator.CreateInstance(type, true); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
			catch (Exception e) { Debug.LogException(e); return null; }
			c.m_GameObject = go;
			go.m_Components.Add(c);
			c.OnAttach();
			c.OnAddComponent();
			var mb = c as MonoBehaviour;
			if (mb != null && !go.m_IsAsset && go.activeInHierarchy) Wake(mb);
			return c;
		}

		internal static void Wake(MonoBehaviour mb)
		{
			var go = mb.m_GameObject;
			if (mb.m_Destroyed || !Live(go)) return;
			if (deferAwakeDepth > 0) { if (IndexOfRef(deferredAwake, mb) < 0) deferredAwake.Add(mb); return; }
			var ti = Info(mb.GetType());
			if (!mb.m_Awoken) { mb.m_Awoken = true; Call(mb, ti.Awake); }
			if (mb.m_Destroyed || !go.activeInHierarchy) return;
			if (mb.m_Enabled && !mb.m_OnEnableCalled) { mb.m_OnEnableCalled = true; Call(mb, ti.OnEnable); }
		}
		internal static void FlushDeferredAwake()
		{
			while (deferAwakeDepth == 0 && deferredAwake.Count > 0)
			{
				var l = deferredAwake.ToArray();
				deferredAwake.Clear();
				foreach (var mb in l) if (!mb.m_Destroyed && Live(mb.m_GameObject) && mb.m_GameObject.activeInHierarchy) Wake(mb);
			}
		}

		internal static void EnabledChanged(MonoBehaviour mb)
		{
			var go = mb.m_GameObject;
			if (!mb.m_Awoken || !Live(go) || !go.activeInHierarchy) return;
			var ti = Info(mb.GetType());
			if (mb.m_Enabled && !mb.m_OnEnableCalled) { mb.m_OnEnableCalled = true; Call(mb, ti.OnEnable); }
			else if (!mb.m_Enabled && mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Call(mb, ti.OnDisable); }
		}

		internal static void ActiveChanged(GameObject go, bool wasActive)
		{
			if (!Live(go)) return;
			bool now = go.activeInHierarchy;
			if (now == wasActive) return;
			var all = Subtree(go, true);
			if (now)
			{
				foreach (var g in all)
					foreach (var c in g.m_Components.ToArray()) { var mb = c as MonoBehaviour; if (mb != null && g.activeInHierarchy) Wake(mb); }
			}
			else
			{
				foreach (var g in all)
					foreach (var c in g.m_Components.ToArray())
					{
						var mb = c as MonoBehaviour;
						if (mb == null) continue;
						if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Call(mb, Info(mb.GetType()).OnDisable); }
						StopCoroutines(mb, co => true);
					}
			}
		}

		// ---- Destroy ----
		internal static void Destroy(Object obj, float t)
		{
			if ((object)obj == null || obj.m_Destroyed) return;
			if (t > 0) { timedDestroy.Add(new KeyValuePair<double, Object>(Time.s_Time + t, obj)); return; }
			foreach (var o in pendingDestroy) if (ReferenceEquals(o, obj)) return;
			pendingDestroy.Add(obj);
		}

		internal static void ProcessDestroys()
		{
			for (int i = 0; i < timedDestroy.Count; i++)
				if (timedDestroy[i].Key <= Time.s_Time) { Destroy(timedDestroy[i].Value, 0); timedDestroy.RemoveAt(i--); }
			for (int guard = 0; pendingDestroy.Count > 0 && guard < 100; guard++)
			{
				var l = pendingDestroy.ToArray();
				pendingDestroy.Clear();
				foreach (var o in l) DestroyNow(o);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if ((object)obj == null || obj.m_Destroyed) return;
			var go = obj as GameObject;
			if (go != null) { DestroyGameObject(go); return; }
			if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
			var c = obj as Component;
			if (c != null) { DestroyComponent(c); return; }
			obj.m_Destroyed = true;
			Resources.Forget(obj);
		}

		static void DestroyGameObject(GameObject go)
		{
			var all = Subtree(go, false);
			bool live = !go.m_IsAsset;
			if (live)
				foreach (var g in all)
					foreach (var c in g.m_Components.ToArray())
					{
						var mb = c as MonoBehaviour;
						if (mb != null && mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Call(mb, Info(mb.GetType()).OnDisable); }
					}
			foreach (var g in all)
			{
				foreach (var c in g.m_Components.ToArray())
				{
					if (c.m_Destroyed) continue;
					var mb = c as MonoBehaviour;
					if (mb != null)
					{
						StopCoroutines(mb, co => true);
						if (mb.m_Awoken && live) Call(mb, Info(mb.GetType()).OnDestroy);
					}
					c.OnDetach();
					c.m_Destroyed = true;
				}
				g.m_Destroyed = true;
			}
			var t = go.m_Transform;
			if ((object)t.m_Parent != null) { RemoveRef(t.m_Parent.m_Children, t); t.m_Parent = null; }
			else RemoveRoot(go);
		}

		static void DestroyComponent(Component c)
		{
			var go = c.m_GameObject;
			var mb = c as MonoBehaviour;
			bool live = Live(go);
			if (mb != null)
			{
				if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; if (live) Call(mb, Info(mb.GetType()).OnDisable); }
				StopCoroutines(mb, co => true);
				if (mb.m_Awoken && live) Call(mb, Info(mb.GetType()).OnDestroy);
			}
			c.OnDetach();
			if ((object)go != null) RemoveRef(go.m_Components, c);
			c.m_Destroyed = true;
		}

		internal static Object[] FindObjectsOfType(Type type)
		{
			var l = new List<Object>();
			if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type))
			{
				foreach (var go in AllLive())
				{
					if (!go.activeInHierarchy) continue;
					if (type.IsInstanceOfType(go)) l.Add(go);
					foreach (var c in go.m_Components) if (type.IsInstanceOfType(c)) l.Add(c);
				}
			}
			else l.AddRange(Resources.LoadedOfType(type));
			return (Object[])ToArray(l, typeof(Object).IsAssignableFrom(type) ? type : typeof(Object));
		}

		// ---- coroutines ----
		const int WaitFrame = 0, WaitSeconds = 1, WaitWWW = 2, WaitCoroutine = 3, WaitAsync = 4;

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string name)
		{
			if (routine == null || (object)mb == null || mb.m_Destroyed) return null;
			if (!Live(mb.m_GameObject) || !mb.m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
				return null;
			}
			var co = new Coroutine { m_Owner = mb, m_Routine = routine, m_MethodName = name };
			coroutines.Add(co);
			Advance(co);
			return co;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour mb, string methodName, object value, bool hasValue)
		{
			var t = mb.GetType();
			var m = FindMethod(t, methodName, hasValue ? 1 : 0) ?? FindMethod(t, methodName, -1);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			object[] args = m.GetParameters().Length == 1 ? new object[] { ConvertArg(value, m.GetParameters()[0].ParameterType) } : null;
			object r;
			try { r = m.Invoke(mb, BindingFlags.Default, Type.DefaultBinder, args, null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
			var en = r as IEnumerator;
			return en == null ? null : StartCoroutine(mb, en, methodName);
		}

		internal static void StopCoroutines(MonoBehaviour mb, Predicate<Coroutine> pred)
		{
			foreach (var co in coroutines.ToArray())
				if (!co.m_Done && !co.m_IsNested && ReferenceEquals(co.m_Owner, mb) && pred(co)) Stop(co);
		}
		static void Stop(Coroutine co)
		{
			co.m_Done = true;
			if (co.m_NestedChild != null) Stop(co.m_NestedChild);
		}

		static void Advance(Coroutine co)
		{
			bool more;
			try { more = co.m_Routine.MoveNext(); }
			catch (Exception e) { Debug.LogException(e); more = false; }
			if (co.m_Done) return;
			if (!more) Finish(co);
			else SetWait(co, co.m_Routine.Current);
		}

		static void SetWait(Coroutine co, object y)
		{
			co.m_YieldFrame = Time.s_FrameCount;
			co.m_WaitOn = y;
			// Any yielded value that is not null, WaitForSeconds, WWW, AsyncOperation, Coroutine
			// or IEnumerator is handled like null here. The coroutine then resumes after the next
			// frame's Update. Unity resumes on some such values elsewhere in the frame, for
			// example WaitForFixedUpdate after the physics step and WaitForEndOfFrame after
			// rendering.
			co.m_Kind = WaitFrame;
			if (y == null) return;
			if (y is WaitForSeconds) { co.m_Kind = WaitSeconds; co.m_WaitUntil = Time.CurrentTime + ((WaitForSeconds)y).m_Seconds; }
			else if (y is WWW) co.m_Kind = WaitWWW;
			else if (y is AsyncOperation) co.m_Kind = WaitAsync;
			else if (y is Coroutine)
			{
				var c = (Coroutine)y;
				if (!c.m_Done) { co.m_Kind = WaitCoroutine; c.m_Waiter = co; }
			}
			else if (y is IEnumerator)
			{
				var child = new Coroutine { m_Owner = co.m_Owner, m_Routine = (IEnumerator)y, m_IsNested = true };
				co.m_NestedChild = child;
				co.m_Kind = WaitCoroutine;
				co.m_WaitOn = child;
				coroutines.Add(child);
				Advance(child);
				if (child.m_Done) co.m_Kind = WaitFrame;
				else child.m_Waiter = co;
			}
		}

		static void Finish(Coroutine co)
		{
			co.m_Done = true;
			var w = co.m_Waiter;
			if (w != null && !w.m_Done && w.m_Kind == WaitCoroutine && ReferenceEquals(w.m_WaitOn, co))
			{
				if (ReferenceEquals(w.m_NestedChild, co)) w.m_NestedChild = null;
				Advance(w);
			}
		}

		static bool Ready(Coroutine co)
		{
			if (Time.s_FrameCount <= co.m_YieldFrame) return false;
			switch (co.m_Kind)
			{
				case WaitFrame: return true;
				case WaitSeconds: return Time.CurrentTime >= co.m_WaitUntil;
				case WaitWWW: return ((WWW)co.m_WaitOn).isDone;
				case WaitCoroutine: return ((Coroutine)co.m_WaitOn).m_Done;
				case WaitAsync: return ((AsyncOperation)co.m_WaitOn).isDone;
				default: return false;
			}
		}

		static void ResumeCoroutines()
		{
			foreach (var co in coroutines.ToArray())
			{
				if (co.m_Done) continue;
				if (co.m_Owner.m_Destroyed) { Stop(co); continue; }
				if (Ready(co)) Advance(co);
			}
		}

		// ---- Instantiate ----
		internal static Object Instantiate(Object original, bool placed, Vector3 pos, Quaternion rot)
		{
			if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
			var srcGo = original as GameObject ?? (original is Component ? ((Component)original).m_GameObject : null);
			if ((object)srcGo == null)
			{
				var copy = original.CloneAsset();
				copy.m_Name = original.m_Name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<object, object>(RefEq.Instance);
			var pairs = new List<KeyValuePair<Component, Component>>();
			var root = CloneTree(srcGo, map, pairs);
			foreach (var p in pairs) CopySerialized(p.Key, p.Value, map, 0);
			root.m_Name = srcGo.m_Name + "(Clone)";
			var st = srcGo.m_Transform; var dt = root.m_Transform;
			if (placed) { dt.m_LocalPosition = pos; dt.m_LocalRotation = rot; }
			else { dt.m_LocalPosition = st.position; dt.m_LocalRotation = st.rotation; }
			dt.m_LocalScale = st.lossyScale;
			RegisterGameObject(root);
			foreach (var p in pairs) p.Value.OnAttach();
			if (!root.m_IsAsset && root.m_ActiveSelf)
				foreach (var g in Subtree(root, true))
					foreach (var c in g.m_Components.ToArray())
					{
						var mb = c as MonoBehaviour;
						if (mb != null && g.activeInHierarchy) Wake(mb);
					}
			return (Object)map[original];
		}

		static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			var go = new GameObject(src.m_Name, false);
			go.layer = src.layer; go.tag = src.tag; go.m_ActiveSelf = src.m_ActiveSelf;
			map[src] = go;
			foreach (var c in src.m_Components)
			{
				Component nc;
				if (c is Transform) nc = go.m_Transform;
				else
				{
					try { nc = (Component)Activator.CreateInstance(c.GetType(), true); }
					catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); continue; }
					nc.m_GameObject = go;
					go.m_Components.Add(nc);
				}
				map[c] = nc;
				pairs.Add(new KeyValuePair<Component, Component>(c, nc));
			}
			foreach (var ch in src.m_Transform.m_Children)
			{
				var cg = CloneTree(ch.m_GameObject, map, pairs);
				cg.m_Transform.m_Parent = go.m_Transform;
				go.m_Transform.m_Children.Add(cg.m_Transform);
			}
			return go;
		}

		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static FieldInfo[] SerializedFields(Type type)
		{
			FieldInfo[] r;
			if (fieldCache.TryGetValue(type, out r)) return r;
			var l = new List<FieldInfo>();
			for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
					if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
					l.Add(f);
				}
			r = l.ToArray();
			fieldCache[type] = r;
			return r;
		}

		static void CopySerialized(object src, object dst, Dictionary<object, object> map, int depth)
		{
			foreach (var f in SerializedFields(src.GetType()))
			{
				object v;
				if (TryCopy(f.FieldType, f.GetValue(src), map, depth, out v)) f.SetValue(dst, v);
			}
		}

		static bool IsSerializableClass(Type t)
		{
			if (!t.IsClass || t.IsAbstract || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
			if ((t.Attributes & TypeAttributes.Serializable) == 0) return false;
			if (t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System"))) return false;
			return true;
		}
		static bool IsSerializableElement(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsValueType && !t.IsGenericType) || typeof(Object).IsAssignableFrom(t) || IsSerializableClass(t);
		}

		static bool TryCopy(Type ft, object v, Dictionary<object, object> map, int depth, out object result)
		{
			result = v;
			if (typeof(Object).IsAssignableFrom(ft))
			{
				object m;
				if (v != null && map.TryGetValue(v, out m)) result = m;
				return true;
			}
			if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) return true;
			// Every struct field is copied into the clone as it stands, even when its type lacks
			// [Serializable] or is generic. Unity's Instantiate copies only serializable struct
			// fields, so any other struct field keeps the value the new component's constructor
			// gives it.
			if (ft.IsValueType) return true;
			if (depth > 7) return false;
			if (ft.IsArray)
			{
				var et = ft.GetElementType();
				if (ft.GetArrayRank() != 1 || !IsSerializableElement(et)) return false;
				var src = v as Array;
				var arr = Array.CreateInstance(et, src == null ? 0 : src.Length);
				for (int i = 0; i < arr.Length; i++) { object e; if (TryCopy(et, src.GetValue(i), map, depth + 1, out e)) arr.SetValue(e, i); }
				result = arr;
				return true;
			}
			if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
			{
				var et = ft.GetGenericArguments()[0];
				if (!IsSerializableElement(et)) return false;
				var list = (IList)Activator.CreateInstance(ft);
				var src = v as IList;
				if (src != null) foreach (var item in src) { object e; list.Add(TryCopy(et, item, map, depth + 1, out e) ? e : null); }
				result = list;
				return true;
			}
			if (IsSerializableClass(ft))
			{
				object inst;
				try { inst = Activator.CreateInstance(ft, true); }
				catch (Exception) { inst = FormatterServices.GetUninitializedObject(ft); }
				if (v != null) CopySerialized(v, inst, map, depth + 1);
				result = inst;
				return true;
			}
			return false;
		}

		// ---- scenes ----
		internal static void LoadLevelNow(string name)
		{
			foreach (var r in roots.ToArray()) if (!r.m_DontDestroy) DestroyNow(r);
			pendingDestroy.RemoveAll(o => o.m_Destroyed);
			Application.s_LoadedLevelName = name;
			Time.s_LevelLoadTime = Time.s_Time;
			deferAwakeDepth++;
			try
			{
				// Here a level is built by the Engine.SceneLoader callback, and objects it creates
				// have their Awake deferred until FlushDeferredAwake runs. If no callback is set,
				// the roots are still destroyed and the level name is still recorded, so the old
				// scene is gone with nothing in its place. Unity instead loads the level's saved
				// scene data.
				if (Engine.SceneLoader != null) Engine.SceneLoader(name);
				else Debug.LogError("Level '" + name + "' couldn't be loaded: no Engine.SceneLoader");
			}
			catch (Exception e) { Debug.LogException(e); }
			finally { deferAwakeDepth--; }
			FlushDeferredAwake();
		}

		// ---- the frame ----
		static readonly List<MonoBehaviour> phase = new List<MonoBehaviour>();
		static List<MonoBehaviour> Collect()
		{
			phase.Clear();
			foreach (var r in roots) if (r.m_ActiveSelf) CollectInto(r);
			return new List<MonoBehaviour>(phase);
		}
		static void CollectInto(GameObject go)
		{
			foreach (var c in go.m_Components) { var mb = c as MonoBehaviour; if (mb != null) phase.Add(mb); }
			foreach (var ch in go.m_Transform.m_Children) if (ch.m_GameObject.m_ActiveSelf) CollectInto(ch.m_GameObject);
		}
		static bool Runnable(MonoBehaviour mb) { return !mb.m_Destroyed && mb.m_Enabled && mb.m_Awoken && Live(mb.m_GameObject) && mb.m_GameObject.activeInHierarchy; }
		static bool EnsureStarted(MonoBehaviour mb)
		{
			if (mb.m_Started) return true;
			mb.m_Started = true;
			Call(mb, Info(mb.GetType()).Start);
			return Runnable(mb);
		}

		static void RunPhase(List<MonoBehaviour> list, Func<TypeInfo, MethodInfo> pick, bool startFirst)
		{
			foreach (var mb in list)
			{
				if (!Runnable(mb)) continue;
				var m = pick(Info(mb.GetType()));
				if (m == null) { if (startFirst) EnsureStarted(mb); continue; }
				if (!mb.m_Started) { if (!startFirst || !EnsureStarted(mb)) continue; }
				Call(mb, m);
			}
		}

		internal static void Frame()
		{
			bool netWait = WWW.s_InFlight > 0;
			// While any WWW request is in flight, each frame first sleeps for one frame time of
			// real time before the clock advances. Unity's player loop has no such wait tied to
			// network requests.
			if (netWait) System.Threading.Thread.Sleep((int)Math.Round(Engine.FrameTime * 1000));
			Time.BeginFrame();
			Input.BeginFrame();

			foreach (var mb in Collect()) if (!mb.m_Started && Runnable(mb)) EnsureStarted(mb);

			while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
			{
				Time.s_FixedTime += Time.fixedDeltaTime;
				Time.s_InFixed = true;
				try
				{
					RunPhase(Collect(), ti => ti.FixedUpdate, true);
					Physics2D.Simulate(Time.fixedDeltaTime);
				}
				finally { Time.s_InFixed = false; }
			}

			RunPhase(Collect(), ti => ti.Update, true);
			ResumeCoroutines();
			// what Update or a coroutine created this frame gets Start before its first LateUpdate, as in Unity
			RunPhase(Collect(), ti => ti.LateUpdate, true);
			GUI.BeginFrame();
			// OnGUI runs once per frame here, and only for scripts that have already had Start.
			// Unity calls OnGUI several times per frame, once for each GUI event such as layout,
			// repaint and input.
			RunPhase(Collect(), ti => ti.OnGUI, false);
			ProcessDestroys();
			coroutines.RemoveAll(c => c.m_Done);
			if (pendingLevel != null)
			{
				var name = pendingLevel; var op = pendingLevelOp;
				pendingLevel = null; pendingLevelOp = null;
				LoadLevelNow(name);
				if (op != null) op.m_Done = true;
			}
		}

		internal static void SendApplicationPause(bool paused)
		{
			foreach (var mb in Collect())
				if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, Info(mb.GetType()).OnApplicationPause, new object[] { paused });
		}

		internal static void Reset()
		{
			deferAwakeDepth = 0;
			foreach (var r in roots.ToArray()) DestroyNow(r);
			foreach (var a in assets.ToArray()) DestroyNow(a);
			roots.Clear(); assets.Clear(); deferredAwake.Clear(); coroutines.Clear();
			pendingDestroy.Clear(); timedDestroy.Clear();
			pendingLevel = null; pendingLevelOp = null; prefabDepth = 0;
			Physics.s_Colliders.Clear(); Physics2D.s_Colliders.Clear(); Physics2D.s_Bodies.Clear();
		}
	}
}
