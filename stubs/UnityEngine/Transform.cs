// Stands in for the engine's Transform: the hierarchy (parent, children, searches by name and path) and the
// position, rotation and scale of an object, local and composed through its parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Vector3 mLocalPosition = new Vector3(0f, 0f, 0f);
		internal Quaternion mLocalRotation = new Quaternion(0f, 0f, 0f, 1f);
		internal Vector3 mLocalScale = new Vector3(1f, 1f, 1f);
		internal Transform mParent;
		internal List<Transform> mChildren = new List<Transform>();

		public Transform() { }

		// ---- Hierarchy
		public Transform parent
		{
			get { return mParent; }
			set
			{
				if (mParent == value) return;
				for (Transform t = value; t != null; t = t.mParent) if (t == this) return;
				Vector3 lPos = position; Quaternion lRot = rotation; Vector3 lScale = lossyScale;
				bool lbWasActive = mGameObject.activeInHierarchy;
				if (mParent != null) mParent.mChildren.Remove(this);
				mParent = value;
				if (value != null) value.mChildren.Add(this);
				position = lPos; rotation = lRot;
				mLocalScale = value == null ? lScale : Div(lScale, value.lossyScale);
				bool lbActive = mGameObject.activeInHierarchy;
				if (lbWasActive && !lbActive) GameObject.Deactivate(mGameObject);
				else if (!lbWasActive && lbActive) GameObject.Activate(mGameObject);
			}
		}

		public Transform root { get { Transform t = this; while (t.mParent != null) t = t.mParent; return t; } }
		public int childCount { get { return mChildren.Count; } }
		/// <summary>
		/// An index out of range throws the list's ArgumentOutOfRangeException here, not Unity's
		/// UnityException.
		/// </summary>
		public Transform GetChild(int index) { return mChildren[index]; }

		/// <summary>
		/// Iterates a copy of the child list, so children moved or added during the loop leave it
		/// unchanged, while Unity walks the live list by index.
		/// </summary>
		public IEnumerator GetEnumerator() { return mChildren.ToArray().GetEnumerator(); }

		// Find: a child by name, or a descendant by a path "a/b/c" (inactive ones too, as the engine does).
		public Transform Find(string name)
		{
			Transform t = this;
			foreach (string lPart in name.Split('/'))
			{
				t = t.FindDirectChild(lPart);
				if (t == null) return null;
			}
			return t;
		}

		public Transform FindChild(string name) { return Find(name); }

		internal Transform FindDirectChild(string name)
		{
			foreach (Transform t in mChildren)
				if (!t.mbDestroyed && t.mGameObject.mName == name) return t;
			return null;
		}

		// ---- Local state
		public Vector3 localPosition { get { return mLocalPosition; } set { mLocalPosition = value; } }
		public Quaternion localRotation { get { return mLocalRotation; } set { mLocalRotation = value; } }
		public Vector3 localScale { get { return mLocalScale; } set { mLocalScale = value; } }
		public Vector3 localEulerAngles { get { return mLocalRotation.eulerAngles; } set { mLocalRotation = Quaternion.Euler(value); } }

		// ---- World state, composed through the parents
		public Vector3 position
		{
			get
			{
				Vector3 p = mLocalPosition;
				for (Transform t = mParent; t != null; t = t.mParent) p = t.mLocalRotation * Scale(t.mLocalScale, p) + t.mLocalPosition;
				return p;
			}
			set { mLocalPosition = mParent == null ? value : Div(Inverse(mParent.rotation) * (value - mParent.position), mParent.lossyScale); }
		}

		public Quaternion rotation
		{
			get
			{
				Quaternion r = mLocalRotation;
				for (Transform t = mParent; t != null; t = t.mParent) r = t.mLocalRotation * r;
				return r;
			}
			set { mLocalRotation = mParent == null ? value : Inverse(mParent.rotation) * value; }
		}

		public Vector3 lossyScale
		{
			get
			{
				Vector3 s = mLocalScale;
				for (Transform t = mParent; t != null; t = t.mParent) s = Scale(t.mLocalScale, s);
				return s;
			}
		}

		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

		public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } set { rotation = Quaternion.LookRotation(value); } }
		public Vector3 up { get { return rotation * new Vector3(0f, 1f, 0f); } set { rotation = FromTo(new Vector3(0f, 1f, 0f), value); } }
		/// <summary>
		/// Read-only here; Unity's Transform.right can also be set.
		/// </summary>
		public Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } }

		// ---- Movement
		public void Rotate(Vector3 eulerAngles, Space relativeTo = Space.Self)
		{
			Quaternion q = Quaternion.Euler(eulerAngles);
			if (relativeTo == Space.Self) mLocalRotation = mLocalRotation * q;
			else rotation = q * rotation;
		}

		public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
		{
			Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
		}

		public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			if (relativeTo == Space.Self) mLocalRotation = mLocalRotation * q;
			else rotation = q * rotation;
		}

		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}

		public void LookAt(Transform target) { LookAt(target.position); }

		public void LookAt(Vector3 worldPosition)
		{
			Vector3 d = worldPosition - position;
			if (d.x != 0f || d.y != 0f || d.z != 0f) rotation = Quaternion.LookRotation(d);
		}

		// ---- Math helpers (unit quaternions; scale applied per axis)
		static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
		// The shortest rotation taking direction a onto direction b.
		static Quaternion FromTo(Vector3 a, Vector3 b)
		{
			a = a.normalized; b = b.normalized;
			float d = Vector3.Dot(a, b);
			if (d < -0.999999f)
			{
				Vector3 lAxis = Vector3.Cross(new Vector3(1f, 0f, 0f), a);
				if (lAxis.sqrMagnitude < 1e-6f) lAxis = Vector3.Cross(new Vector3(0f, 1f, 0f), a);
				lAxis = lAxis.normalized;
				return new Quaternion(lAxis.x, lAxis.y, lAxis.z, 0f);
			}
			Vector3 c = Vector3.Cross(a, b);
			float n = Mathf.Sqrt(c.sqrMagnitude + (1f + d) * (1f + d));
			return new Quaternion(c.x / n, c.y / n, c.z / n, (1f + d) / n);
		}

		static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
		static Vector3 Div(Vector3 a, Vector3 b) { return new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z)); }
	}
}
