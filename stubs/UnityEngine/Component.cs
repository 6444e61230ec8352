// Stands in for the engine's Component: a part attached to a GameObject, forwarding to its object.
namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject mGameObject;

		public Component() { }

		public GameObject gameObject { get { return mGameObject; } }
		public Transform transform { get { return mGameObject.transform; } }
		public override string name { get { return mGameObject.name; } set { mGameObject.name = value; } }
		public string tag { get { return mGameObject.tag; } set { mGameObject.tag = value; } }

		public bool CompareTag(string tag) { return mGameObject.CompareTag(tag); }

		public T GetComponent<T>() { return mGameObject.GetComponent<T>(); }
		public T[] GetComponents<T>() { return mGameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>() { return mGameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return mGameObject.GetComponentsInChildren<T>(includeInactive); }

		public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			mGameObject.SendMessage(methodName, value, options);
		}

		internal void DestroyComponent()
		{
			MonoBehaviour mb = this as MonoBehaviour;
			if (mb != null) mb.SendDestroy();
			mbDestroyed = true;
			mGameObject.mComponents.Remove(this);
		}
	}
}
