/*
 * Pools copies of one source object under a holder object, so that callers reuse them instead of
 * creating new ones. The source's local position and scale are captured at construction. GetObject
 * hands out a free copy, or instantiates one, and resets it to those values. ReleaseObject
 * deactivates a copy and returns it to the pool.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class HandbookGameObjectManager
{
	private Vector3 basePos;
	private Vector3 baseSize;
	private GameObject holderObject;
	private GameObject sourceObject;
	private List<GameObject> freeObjects;

	public HandbookGameObjectManager(GameObject sourceObject, GameObject holderObject)
	{
		this.sourceObject = sourceObject;
		this.holderObject = holderObject;
		this.basePos = sourceObject.transform.localPosition;
		this.baseSize = sourceObject.transform.localScale;
		this.freeObjects = new List<GameObject>();
	}

	public GameObject GetObject()
	{
		GameObject gameObject = null;
		if (this.freeObjects.Count == 0)
		{
			gameObject = (GameObject)UnityEngine.Object.Instantiate(this.sourceObject, this.sourceObject.transform.position, this.sourceObject.transform.rotation);
			gameObject.transform.parent = this.holderObject.transform;
		}
		else
		{
			// Takes the most recently released copy, so reuse is last-in, first-out.
			gameObject = this.freeObjects[this.freeObjects.Count - 1];
			this.freeObjects.RemoveAt(this.freeObjects.Count - 1);
		}
		// The reset comes after parenting, so a new copy lands at the source's local position
		// under the holder rather than at the world position it was cloned at.
		gameObject.SetActive(true);
		gameObject.transform.localScale = this.baseSize;
		gameObject.transform.localPosition = this.basePos;
		return gameObject;
	}

	public void ReleaseObject(GameObject obj)
	{
		obj.SetActive(false);
		this.freeObjects.Add(obj);
	}
}
