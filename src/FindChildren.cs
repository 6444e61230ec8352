using UnityEngine;

public static class FindChildren
{
	/// <summary>
	/// Finds a child anywhere below the object by its exact name. Like GetComponentsInChildren it
	/// only sees active children, which is why panels are activated before their labels are looked up.
	/// Returns null when nothing matches.
	/// </summary>
	public static GameObject FindChild(this GameObject fromGameObject, string withName)
	{
		Transform[] children = fromGameObject.transform.GetComponentsInChildren<Transform>();
		for (int i = 0; i < children.Length; i++)
		{
			if (children[i].gameObject.name == withName)
				return children[i].gameObject;
		}
		return null;
	}
}
