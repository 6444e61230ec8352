/*
 * Assigns a material to one object's renderer, or to every renderer beneath it. It loads the
 * material by name through Resources only when none is passed in.
 */
using UnityEngine;

public class AsyncTextureLoader : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}

	/// <summary>
	/// Returns the material it used, so a caller can pass it back in later and skip the load. The
	/// load itself runs synchronously.
	/// </summary>
	public static Material LoadMaterial(GameObject lObj, string lMaterialName, bool lbApplyToChildren, Material lMat)
	{
		if (lMat == null)
		{
			lMat = Resources.Load(lMaterialName) as Material;
		}
		if (!lbApplyToChildren)
		{
			Renderer component = lObj.GetComponent<Renderer>();
			component.material = lMat;
		}
		else
		{
			Renderer[] componentsInChildren = lObj.GetComponentsInChildren<Renderer>();
			Renderer[] array = componentsInChildren;
			foreach (Renderer renderer in array)
			{
				renderer.material = lMat;
			}
		}
		return lMat;
	}
}
