// Stands in for the engine's UnityEngine.Object: the base of every engine object, with its fake null after
// Destroy, cloning (Instantiate), deferred and immediate destruction, and the object searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal string mName = "";
		internal volatile bool mbDestroyed;

		public virtual string name { get { return mName; } set { mName = value; } }

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.mbDestroyed; }

		public static bool operator ==(Object a, Object b)
		{
			if (ReferenceEquals(a, null)) return IsNull(b);
			if (ReferenceEquals(b, null)) return a.mbDestroyed;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public static implicit operator bool(Object o) { return !IsNull(o); }

		public override bool Equals(object o) { return o is Object ? this == (Object)o : (o == null && mbDestroyed); }

		public override int GetHashCode() { return base.GetHashCode(); }

		// ---- Instantiate: a GameObject is cloned with its children and components; references into the
		// cloned hierarchy are redirected to the clones, as the engine does.
		public static Object Instantiate(Object original)
		{
			if (original is GameObject) return CloneGameObject((GameObject)original, null, null);
			if (original is Component)
			{
				Component c = (Component)original;
				GameObject go = c.gameObject;
				int lnIndex = go.mComponents.IndexOf(c);
				return CloneGameObject(go, null, null).mComponents[lnIndex];
			}
			// A null original reaches this call and throws NullReferenceException, while Unity
			// throws ArgumentException for a null original.
			Object lClone = (Object)original.MemberwiseClone();
			lClone.mName = original.mName + "(Clone)";
			return lClone;
		}

		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			if (original is GameObject) return CloneGameObject((GameObject)original, position, rotation);
			if (original is Component)
			{
				Component c = (Component)original;
				int lnIndex = c.gameObject.mComponents.IndexOf(c);
				return CloneGameObject(c.gameObject, position, rotation).mComponents[lnIndex];
			}
			return Instantiate(original);
		}

		static GameObject CloneGameObject(GameObject original, Vector3? position, Quaternion? rotation)
		{
			Dictionary<Object, Object> lMap = new Dictionary<Object, Object>();
			GameObject lRoot = CloneTree(original, null, lMap);
			lRoot.mName = original.mName + "(Clone)";
			foreach (KeyValuePair<Object, Object> lPair in lMap)
				if (lPair.Key is Component) CopyFields((Component)lPair.Key, (Component)lPair.Value, lMap);
			Transform lT = lRoot.transform;
			lT.localPosition = position.HasValue ? position.Value : original.transform.position;
			lT.localRotation = rotation.HasValue ? rotation.Value : original.transform.rotation;
			lT.localScale = original.transform.localScale;
			if (lRoot.activeInHierarchy) GameObject.Activate(lRoot);
			return lRoot;
		}

		static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
		{
			GameObject lGo = new GameObject(original.mName);
			lGo.mbActiveSelf = original.mbActiveSelf;
			lGo.mTag = original.mTag;
			lGo.layer = original.layer;
			map[original] = lGo;
			Transform lSrcT = original.transform, lT = lGo.transform;
			map[lSrcT] = lT;
			lT.mLocalPosition = lSrcT.mLocalPosition;
			lT.mLocalRotation = lSrcT.mLocalRotation;
			lT.mLocalScale = lSrcT.mLocalScale;
			if (parent != null) { lT.mParent = parent; parent.mChildren.Add(lT); }
			foreach (Component c in original.mComponents)
			{
				if (c is Transform || c.mbDestroyed) continue;
				map[c] = lGo.AddComponentInternal(c.GetType());
			}
			foreach (Transform lChild in lSrcT.mChildren.ToArray())
				if (!lChild.mbDestroyed) CloneTree(lChild.gameObject, lT, map);
			return lGo;
		}

		// Engine-side components keep all their state; scripts keep what the engine serialises (public or
		// [SerializeField] fields, not [NonSerialized]); the rest starts from the field initialisers.
		static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
		{
			if (src is Transform) return;
			if (src is Behaviour) ((Behaviour)dst).mbEnabled = ((Behaviour)src).mbEnabled;
			for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != null; t = t.BaseType)
			{
				bool lbScript = t.Assembly.GetName().Name == "Assembly-CSharp";
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					// Unlike Unity, a kept field is copied whatever its type. Types Unity does not
					// serialise, such as a Dictionary, keep their value in the clone. An instance
					// of a plain serialisable class is shared with the original, not deep-copied.
					// Only arrays and List<T> get fresh containers.
					if (lbScript && (f.IsNotSerialized || (!f.IsPublic && !HasAttribute(f, "SerializeField")))) continue;
					f.SetValue(dst, CopyValue(f.GetValue(src), map));
				}
			}
		}

		static bool HasAttribute(FieldInfo f, string name)
		{
			foreach (object a in f.GetCustomAttributes(false)) if (a.GetType().Name == name) return true;
			return false;
		}

		static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			Object o = v as Object;
			if (!ReferenceEquals(o, null)) { Object lClone; return map.TryGetValue(o, out lClone) ? lClone : o; }
			if (v is Array)
			{
				Array a = (Array)((Array)v).Clone();
				if (a.Rank == 1 && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
					for (int i = 0; i < a.Length; i++) a.SetValue(CopyValue(a.GetValue(i), map), i);
				return a;
			}
			if (v is IList && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
			{
				IList lList = (IList)Activator.CreateInstance(v.GetType());
				foreach (object e in (IList)v) lList.Add(CopyValue(e, map));
				return lList;
			}
			return v;
		}

		// ---- Destruction: Destroy takes effect at the end of the frame (or after t seconds).
		public static void Destroy(Object obj, float t = 0f)
		{
			if (IsNull(obj)) return;
			PlayerLoop.ScheduleDestroy(obj, t);
		}

		public static void DestroyObject(Object obj, float t = 0f) { Destroy(obj, t); }

		public static void DestroyImmediate(Object obj)
		{
			if (IsNull(obj)) return;
			DestroyNow(obj);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.mbDestroyed) return;
			if (obj is GameObject) GameObject.DestroyGameObject((GameObject)obj);
			else if (obj is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
			else if (obj is Component) ((Component)obj).DestroyComponent();
			else obj.mbDestroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target is Component ? ((Component)target).gameObject : target as GameObject;
			if (go != null) go.transform.root.gameObject.mbDontDestroyOnLoad = true;
		}

		// ---- Searches among the live objects (active ones, as the engine's searches).
		public static Object FindObjectOfType(Type type)
		{
			Object[] la = FindObjectsOfType(type);
			return la.Length > 0 ? la[0] : null;
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> lFound = new List<Object>();
			foreach (GameObject go in GameObject.msAll)
			{
				if (go.mbDestroyed || !go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) lFound.Add(go);
				foreach (Component c in go.mComponents)
					if (!c.mbDestroyed && type.IsInstanceOfType(c)) lFound.Add(c);
			}
			Array la = Array.CreateInstance(type, lFound.Count);
			for (int i = 0; i < la.Length; i++) la.SetValue(lFound[i], i);
			return (Object[])la;
		}
	}
}
