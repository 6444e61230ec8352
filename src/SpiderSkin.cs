/*
 * Loads materials from Resources and assigns them to the mesh renderers under a robot. The
 * component registers itself as the static instance, destroys itself on a headless server and
 * otherwise applies a default skin once the local player exists. Later calls can swap the skin or
 * reapply the material kept in the shared static field.
 */
using UnityEngine;

public class SpiderSkin : MonoBehaviour
{
	public static SpiderSkin instance;

	public static Material mMat;

	private bool mbPlayerSpawned;

	private void Awake()
	{
		Debug.LogWarning("Attaching SpiderSkin to GameObject " + base.gameObject.name);
		// Whichever component awoke most recently becomes the instance.
		instance = this;
	}

	private void Update()
	{
		if (PersistentSettings.mbHeadlessServer)
		{
			Object.Destroy(this);
		}
		else
		{
			if (mbPlayerSpawned || !(WorldScript.instance != null) || !(WorldScript.instance.localPlayerInstance != null))
			{
				return;
			}
			mbPlayerSpawned = true;
			// An ownership flag picks between two default materials.
			if (DLCOwnership.mbHasSteamHeroes)
			{
				mMat = Resources.Load("SpiderSkins/Spider Bot Diffuse (SH Harrison)") as Material;
			}
			else
			{
				mMat = Resources.Load("SpiderSkins/Spider Bot Diffuse") as Material;
			}
			AssignSkin(mMat);
		}
	}

	public static void AssignSkinToSpiderBot(string lName, GameObject lObj)
	{
		Debug.LogWarning("**** ASSIGNING SPIDER BOT SKIN [" + lName + "] *************");
		Material material = Resources.Load("SpiderSkins/" + lName) as Material;
		if (material == null)
		{
			Debug.LogWarning("Failed to locate skin [SpiderSkins/" + lName + "]");
			return;
		}
		MeshRenderer[] componentsInChildren = lObj.GetComponentsInChildren<MeshRenderer>();
		foreach (MeshRenderer meshRenderer in componentsInChildren)
		{
			// Renderers whose names contain these substrings keep their own materials, whereas
			// AssignSkin replaces the material of every child renderer.
			if (!meshRenderer.name.Contains("Missile") && !meshRenderer.name.Contains("SpiderBot_Projectile") && !meshRenderer.name.Contains("Quad") && !meshRenderer.name.Contains("Muzzle"))
			{
				meshRenderer.material = material;
			}
		}
	}

	public void AssignSkinByName(string lName)
	{
		// The previous material is unloaded first, so if the new name is not found mMat stays null
		// and ReapplySkin returns false.
		if (mMat != null)
		{
			Resources.UnloadAsset(mMat);
			mMat = null;
		}
		Debug.LogWarning("**** ASSIGNING SPIDER BOT SKIN [" + lName + "] *************");
		mMat = Resources.Load("SpiderSkins/" + lName) as Material;
		if (mMat == null)
		{
			Debug.LogWarning("Warning, can't find spiderbot skin [" + lName + "]");
			return;
		}
		AssignSkin(mMat);
		Debug.LogWarning(lName + " assigned ok!");
	}

	public bool ReapplySkin()
	{
		if (mMat == null)
		{
			return false;
		}
		AssignSkin(mMat);
		return true;
	}

	private void AssignSkin(Material lMat)
	{
		mMat = lMat;
		MeshRenderer[] componentsInChildren = GetComponentsInChildren<MeshRenderer>();
		if (componentsInChildren == null)
		{
			Debug.LogError("Error, we didnt' find any renderers?");
			return;
		}
		foreach (MeshRenderer meshRenderer in componentsInChildren)
		{
			meshRenderer.material = lMat;
		}
	}
}
