// Stands in for the engine's GameObject: a named, tagged node holding components (a Transform first), with
// activation (Awake/OnEnable/OnDisable sent as the engine sends them), searches and SendMessage.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal static LinkedList<GameObject> msAll = new LinkedList<GameObject>();
		LinkedListNode<GameObject> mNode;

		internal List<Component> mComponents = new List<Component>();
		internal bool mbActiveSelf = true;
		internal bool mbDontDestroyOnLoad, mbDestroying, mbPrefab;
		internal string mTag = "Untagged";
		public int layer;
		Transform mTransform;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			mName = name;
			mTransform = new Transform();
			mTransform.mGameObject = this;
			mComponents.Add(mTransform);
			mNode = msAll.AddLast(this);
		}

		public Transform transform { get { return mTransform; } }
		public GameObject gameObject { get { return this; } }
		/// <summary>
		/// Any string is accepted as a tag here, while Unity throws for a tag that is not defined
		/// in its tag list.
		/// </summary>
		public string tag { get { return mTag; } set { mTag = value; } }
		public bool activeSelf { get { return mbActiveSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = mTransform; t != null; t = t.mParent)
					if (!t.mGameObject.mbActiveSelf || t.mGameObject.mbPrefab) return false;
				return true;
			}
		}

		public bool CompareTag(string tag) { return mTag == tag; }

		public void SetActive(bool value)
		{
			if (mbActiveSelf == value) return;
			bool lbWas = activeInHierarchy;
			mbActiveSelf = value;
			bool lbNow = activeInHierarchy;
			if (lbWas == lbNow) return;
			if (lbNow) Activate(this); else Deactivate(this);
		}

		// Sends Awake (first time) and OnEnable to the behaviours of an object that became active in the hierarchy.
		internal static void Activate(GameObject go)
		{
			if (!go.mbActiveSelf) return;
			ActivateTree(go);
		}

		static void ActivateTree(GameObject go)
		{
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && !mb.mbDestroyed && go.activeInHierarchy) mb.AwakeAndEnable();
			}
			foreach (Transform t in go.mTransform.mChildren.ToArray())
				if (!t.mbDestroyed && t.mGameObject.mbActiveSelf) ActivateTree(t.mGameObject);
		}

		internal static void Deactivate(GameObject go)
		{
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && !mb.mbDestroyed) mb.SetEnabledState(false);
			}
			foreach (Transform t in go.mTransform.mChildren.ToArray())
				if (!t.mbDestroyed && t.mGameObject.mbActiveSelf) Deactivate(t.mGameObject);
		}

		// ---- Components
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType)
		{
			Component c = AddComponentInternal(componentType);
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null && activeInHierarchy) mb.AwakeAndEnable();
			return c;
		}

		internal Component AddComponentInternal(Type componentType)
		{
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.mGameObject = this;
			mComponents.Add(c);
			if (c is MonoBehaviour) PlayerLoop.Register((MonoBehaviour)c);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in mComponents)
				if (!c.mbDestroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T[] GetComponents<T>()
		{
			List<T> l = new List<T>();
			foreach (Component c in mComponents)
				if (!c.mbDestroyed && c is T) l.Add((T)(object)c);
			return l.ToArray();
		}

		public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }

		public Component GetComponentInChildren(Type type)
		{
			if (!activeInHierarchy) return null;
			Component c = GetComponent(type);
			if (c != null) return c;
			foreach (Transform t in mTransform.mChildren)
			{
				if (t.mbDestroyed) continue;
				c = t.mGameObject.GetComponentInChildren(type);
				if (c != null) return c;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			List<T> l = new List<T>();
			if (includeInactive || activeInHierarchy) CollectInChildren(l, includeInactive);
			return l.ToArray();
		}

		void CollectInChildren<T>(List<T> l, bool includeInactive)
		{
			if (!includeInactive && !mbActiveSelf) return;
			foreach (Component c in mComponents)
				if (!c.mbDestroyed && c is T) l.Add((T)(object)c);
			foreach (Transform t in mTransform.mChildren)
				if (!t.mbDestroyed) t.mGameObject.CollectInChildren(l, includeInactive);
		}

		// ---- Messages: every behaviour on this object with a method of that name receives it.
		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			// Behaviours here receive the message even when the object is inactive in the
			// hierarchy, while Unity does not send messages to inactive objects.
			bool lbFound = false;
			foreach (Component c in mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.mbDestroyed) continue;
				if (PlayerLoop.SendMessageTo(mb, methodName, value)) lbFound = true;
			}
			if (!lbFound && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

		// ---- Searches among active objects
		public static GameObject Find(string name)
		{
			string[] laParts = name.Split('/');
			bool lbRoot = name.StartsWith("/");
			int lnFirst = lbRoot ? 1 : 0;
			foreach (GameObject go in msAll)
			{
				if (go.mbDestroyed || go.mName != laParts[lnFirst] || !go.activeInHierarchy) continue;
				if (lbRoot && go.mTransform.mParent != null) continue;
				Transform t = go.mTransform;
				for (int i = lnFirst + 1; i < laParts.Length && t != null; i++) t = t.FindDirectChild(laParts[i]);
				if (t != null && t.mGameObject.activeInHierarchy) return t.mGameObject;
			}
			return null;
		}

		public static GameObject FindGameObjectWithTag(string tag)
		{
			// A tag that is not defined gives null in this stub, unlike Unity, which throws a
			// UnityException.
			foreach (GameObject go in msAll)
				if (!go.mbDestroyed && go.mTag == tag && go.activeInHierarchy) return go;
			return null;
		}

		// ---- Destruction (see Object.Destroy): OnDisable, then OnDestroy, children first removed with it.
		internal static void DestroyGameObject(GameObject go)
		{
			if (go.mbDestroyed || go.mbDestroying) return;
			go.mbDestroying = true;
			if (go.activeInHierarchy) Deactivate(go);
			DestroyTree(go);
			Transform lParent = go.mTransform.mParent;
			if (lParent != null) { lParent.mChildren.Remove(go.mTransform); go.mTransform.mParent = null; }
		}

		static void DestroyTree(GameObject go)
		{
			foreach (Transform t in go.mTransform.mChildren.ToArray()) DestroyTree(t.mGameObject);
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && !mb.mbDestroyed) mb.SendDestroy();
			}
			foreach (Component c in go.mComponents) c.mbDestroyed = true;
			go.mbDestroyed = true;
			if (go.mNode.List != null) msAll.Remove(go.mNode);
		}
	}
}
