/*
 * Tracks placed instances of designs that are shown as standalone game objects.
 * DynamicCustomObjectManager groups instances by design ID in mObjectDic. AddObjectFromDesign
 * converts a block's world position to frustum-local space, skips duplicates already in the
 * segment, registers the instance and flags the design for a mesh build. When
 * CustomObjectManager.UnityUpdate produces a design's first mesh, it calls HandleNewMesh to attach
 * that mesh to existing game objects. Removing a design's last instance drops its mesh. Each
 * DynamicCustomObject rotates its game object according to its design's behaviours.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class DynamicCustomObjectManager
{
	public Dictionary<int, List<DynamicCustomObject>> mObjectDic;
	public Queue<DynamicCustomObject> mCreationQueue;
	public Queue<DynamicCustomObject> mDeletionQueue;
	
	public DynamicCustomObjectManager()
	{
		mObjectDic = new Dictionary<int, List<DynamicCustomObject>>();
		mCreationQueue = new Queue<DynamicCustomObject>();
		mDeletionQueue = new Queue<DynamicCustomObject>();
	}
	
	/// <summary>
	/// Creates the design's list on first use. A design without a mesh is flagged, so the next
	/// manager UnityUpdate renders it.
	/// </summary>
	public DynamicCustomObject AddObject(int id, Vector3 position, Quaternion rotation, Vector3 scale)
	{
		List<DynamicCustomObject> list;
		if (!mObjectDic.TryGetValue(id, out list))
		{
			list = new List<DynamicCustomObject>();
			mObjectDic.Add(id, list);
		}
		DynamicCustomObject obj = new DynamicCustomObject();
		obj.mPosition = position;
		obj.mRotation = rotation;
		obj.mScale = scale;
		obj.mnDesignId = id;
		list.Add(obj);
		mCreationQueue.Enqueue(obj);
		CustomObjectDesign design = CustomObjectManager.instance.GetDesign(id);
		if (design != null && !design.mbHasMesh)
		{
			design.mbDynamicMeshDirty = true;
		}
		
		return obj;
	}
	
	/// <summary>
	/// Matches by reference and removes only the first match. The empty list stays in mObjectDic,
	/// but the design's mesh is dropped.
	/// </summary>
	public void RemoveObject(DynamicCustomObject deletionObj)
	{
		List<DynamicCustomObject> list;
		if (!this.mObjectDic.TryGetValue(deletionObj.mnDesignId, out list))
		{
			return;
		}
		for (int i = 0; i < list.Count; i++)
		{
			DynamicCustomObject obj = list[i];
			if (obj == deletionObj)
			{
				list.RemoveAt(i);
				break;
			}
		}
		if (list.Count == 0)
		{
			CustomObjectManager.instance.DropMesh(deletionObj.mnDesignId);
		}
	}

	public void UnityUpdate()
	{
	}
	
	/// <summary>
	/// Spawns the prefab at the stored local position and rotation. The design's first mesh and
	/// material are attached only if the mesh already exists; otherwise HandleNewMesh attaches them
	/// later.
	/// </summary>
	private void CreateGameObject(DynamicCustomObject obj)
	{
		obj.mGameObject = (GameObject)UnityEngine.Object.Instantiate(WorldScript.instance.dynamicCustomPrefab, obj.mPosition, obj.mRotation);
		obj.mGameObject.transform.localScale = obj.mScale;
		obj.mbHasGameObject = true;
		CustomObjectDesign design = CustomObjectManager.instance.GetDesign(obj.mnDesignId);
		if (design != null && design.mbHasMesh)
		{
			MeshFilter mf = obj.mGameObject.GetComponent<MeshFilter>();
			mf.mesh = design.mDynamicMeshes[0];
			MeshRenderer mr = obj.mGameObject.GetComponent<MeshRenderer>();
			mr.material = design.mDynamicMaterials[0];
		}
		if (design != null)
		{
			obj.mGameObject.name = "Object: " + design.mName;
		}
		else
		{
			obj.mGameObject.name = "Object: Unknown";
		}
	}
	
	private void DeleteGameObject(DynamicCustomObject obj)
	{
		if (obj.mGameObject != null)
		{
			GameObject.Destroy(obj.mGameObject);
		}
		obj.mGameObject = null;
		obj.mbHasGameObject = false;
	}
	
	public void AddObjectFromDesign(long worldX, long worldY, long worldZ, CustomObjectDesign design, byte flags, Segment segment)
	{
		WorldFrustrum frustrum = WorldScript.instance.mPlayerFrustrum;
		if (frustrum == null)
		{
			// purposefully throw exception to crash the app if this occurs
			throw new AssertException("Tried to add dynamic object on dedicated server!");
		}
		// The frustum-local block corner plus 0.5 gives the block centre. For example, worldX 1005
		// with origin 1000 gives x = 5.5.
		long localX = worldX - frustrum.mOriginX;
		long localY = worldY - frustrum.mOriginY;
		long localZ = worldZ - frustrum.mOriginZ;
		Vector3 relativeCenter = new Vector3(localX + 0.5f, localY + 0.5f, localZ + 0.5f);
		// Exact position equality against the segment's instances of this design keeps the same
		// block from being added twice.
		if (GetDynamicCustom(segment, design.mId, relativeCenter) != null)
		{
			return;
		}
		Quaternion rotation = SegmentCustomRenderer.GetRotationQuaternion(flags);
		Vector3 scale = design.GetScale();
		DynamicCustomObject obj = AddObject(design.mId, relativeCenter, rotation, scale);
		segment.AddDynamicCustomObject(obj);
	}
	
	/// <summary>
	/// Only instances that already have a game object get the new mesh and material.
	/// </summary>
	public void HandleNewMesh(CustomObjectDesign design)
	{
		List<DynamicCustomObject> objects;
		if (this.mObjectDic.TryGetValue(design.mId, out objects))
		{
			if (objects != null)
			{
				for (int i = 0; i < objects.Count; i++)
				{
					DynamicCustomObject obj = objects[i];
					if (obj.mbHasGameObject)
					{
						MeshFilter mf = obj.mGameObject.GetComponent<MeshFilter>();
						mf.mesh = design.mDynamicMeshes[0];
						MeshRenderer mr = obj.mGameObject.GetComponent<MeshRenderer>();
						mr.material = design.mDynamicMaterials[0];
					}
				}
			}
		}
	}
	
	private DynamicCustomObject GetDynamicCustom(Segment segment, int id, Vector3 pos)
	{
		if (segment.mDynamicCustoms == null)
		{
			return null;
		}
		List<DynamicCustomObject> list;
		if (segment.mDynamicCustoms.TryGetValue(id, out list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				DynamicCustomObject obj = list[i];
				if (obj.mPosition == pos)
				{
					return obj;
				}
			}
		}
		return null;
	}
}

public class DynamicCustomObject
{
	public Vector3 mPosition;
	public Vector3 mScale;
	public Quaternion mRotation;
	public int mnDesignId;
	
	public eCustomObjectLoadOrderType mType;
	public int mnSlot;
	
	public bool mbHasGameObject;
	public GameObject mGameObject;
	
	public bool mbDelete;
	
	public DynamicCustomObject()
	{
	}
	
	/// <summary>
	/// Starts from mRotation on every call, so the angle follows Time.time instead of accumulating;
	/// at 9 seconds, a RotateCW step is 90 degrees about the up axis. CW multiplies on the right,
	/// and CCW applies a negative angle on the left. It needs mGameObject set, because the
	/// transform is read before the design check.
	/// </summary>
	public void UnityUpdate()
	{
		Transform objTransform = mGameObject.transform;
		CustomObjectDesign design = CustomObjectManager.instance.GetDesign(mnDesignId);
		if (design == null || !design.mbHasMesh)
		{
			return;
		}
		Quaternion rotation = mRotation;
		for (int i = 0; i < design.mBehaviours.Count; i++)
		{
			CustomObjectBehaviour behaviour = design.mBehaviours[i];
			switch (behaviour.mBehaviour)
			{
				case eCustomObjectBehaviours.RotateCW:
				{
					Quaternion step = Quaternion.AngleAxis(Time.time * 10, Vector3.up);
					rotation = rotation * step;
					break;
				}
				case eCustomObjectBehaviours.RotateCCW:
				{
					Quaternion step = Quaternion.AngleAxis(-Time.time * 10, Vector3.up);
					rotation = step * rotation;
					break;
				}
			}
		}
		objTransform.rotation = rotation;
	}
}
