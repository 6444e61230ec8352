/*
 * Builds preview meshes for designs, putting the work off until each design is loaded. GetPreview
 * returns a preview at once and, for a loaded design without a mesh, queues it for creation. For
 * an unloaded design, it starts a load and parks the preview in mLoadList. HandleNewDesignsLoaded,
 * which the design manager calls after draining its load queue, moves loaded previews to the
 * creation queue. UnityUpdate creates at most one preview per call and destroys every preview
 * passed to ClearPreview.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomObjectPreviewManager
{
	public static CustomObjectPreviewManager instance;
	
	private ConcurrentQueue<CustomObjectPreview> mCreationQueue;
	private ConcurrentQueue<CustomObjectPreview> mDeleteQueue;
	private List<CustomObjectPreview> mLoadList;

	protected CustomObjectPreviewManager()
	{
		mCreationQueue = new ConcurrentQueue<CustomObjectPreview>();
		mLoadList = new List<CustomObjectPreview>();
		mDeleteQueue = new ConcurrentQueue<CustomObjectPreview>();
	}
	
	public static void Instantiate()
	{
		if (instance == null)
		{
			instance = new CustomObjectPreviewManager();
		}
	}
	
	/// <summary>
	/// Returns a new preview on every call, or null for a null design. A loaded design that already
	/// has a mesh is returned without being queued.
	/// </summary>
	public CustomObjectPreview GetPreview(CustomObjectDesign design)
	{
		if (design == null)
		{
			return null;
		}
		
		CustomObjectPreview preview = new CustomObjectPreview();
		preview.mDesign = design;
		
		if (design.mbInited)
		{
			if (!design.mbHasMesh)
				this.mCreationQueue.Enqueue(preview);
		}
		else
		{
			if (WorldScript.mbIsServer)
			{
				// Interface orders ignore the slot, so 0 is passed.
				CustomObjectManager.instance.QueueDesignLoadJob(design, 0, eCustomObjectLoadOrderType.Interface);
				WorldScript.instance.mDiskThread.KickDiskThread();
			}
			else
			{
				NetworkManager.instance.RequestCustomDesign(design); // ask server to send client interface design
			}
			mLoadList.Add(preview);
		}
		if (!WorldScript.mbIsServer)
		{
			Debug.Log("start create client-side custom object preview");
		}
		return preview;
	}
	
	public void ClearPreview(CustomObjectPreview preview)
	{
		mDeleteQueue.Enqueue(preview);
	}
	
	private void DestroyPreviewTransientMesh(CustomObjectPreview preview)
	{
		if (preview.mbHasTransientMesh)
		{
			preview.mbHasTransientMesh = false;
			foreach (Mesh item in preview.mTransientMeshes)
			{
				GameObject.Destroy(item);
			}
			preview.mTransientMeshes = null;
			preview.mTransientMaterials = null;
		}
	}
	
	private void DestroyPreview(CustomObjectPreview preview)
	{
		DestroyPreviewTransientMesh(preview);
		preview.mDesign = null;
	}
	
	/// <summary>
	/// Handles one creation per call, which spreads mesh building over frames. A preview whose
	/// design is null or not loaded is dropped from the queue.
	/// </summary>
	public void UnityUpdate()
	{
		CustomObjectPreview peekPreview;
		
		if (mCreationQueue.Count > 0)
		{
			if (mCreationQueue.TryPeek(out peekPreview))
			{
				if (peekPreview.mDesign == null || !peekPreview.mDesign.mbInited)
				{
					mCreationQueue.Dequeue();
				}
				else if (peekPreview.mDesign.mbInited)
				{
					mCreationQueue.Dequeue();
					CreatePreview(peekPreview);
				}
			}
		}
		
		while (mDeleteQueue.Count > 0)
		{
			if (mDeleteQueue.TryDequeue(out peekPreview))
			{
				DestroyPreview(peekPreview);
			}
			else
			{
				break;
			}
		}		
	}
	
	/// <summary>
	/// Allocates one-element arrays when they are missing, since DestroyPreviewTransientMesh nulls
	/// them.
	/// </summary>
	private void CreatePreview(CustomObjectPreview preview)
	{
		if (!preview.mDesign.mbInited)
		{
			if (!WorldScript.mbIsServer)
			{
				Debug.LogError("failed to load client-side custom object preview when trying to create graphics");
			}
			return;
		}
		
		if (preview.mTransientMeshes == null)
		{
			preview.mTransientMeshes = new Mesh[1];
			preview.mTransientMaterials = new Material[1];
		}
		
		SegmentMeshCreator.instance.mMeshRenderer.RenderCustomDesign(preview.mDesign, ref preview.mTransientMeshes, ref preview.mTransientMaterials);
		
		preview.mbHasTransientMesh = true;
		
		if (!WorldScript.mbIsServer)
		{
			Debug.Log("finish create client-side custom object preview");
		}
	}
	
	public void HandleNewDesignsLoaded()
	{
		if (mLoadList.Count == 0)
		{
			return;
		}
		
		// Walks backwards so that RemoveAt does not skip the next entry.
		for (int i = mLoadList.Count - 1; i >= 0; i--)
		{
			CustomObjectPreview preview = mLoadList[i];
			if (preview == null || preview.mDesign == null)
			{
				mLoadList.RemoveAt(i);
				continue;
			}
			if (preview.mDesign.mbInited)
			{
				mLoadList.RemoveAt(i);
				mCreationQueue.Enqueue(preview);
			}
		}
	}
	
	/// <summary>
	/// Rebuilds the preview mesh at once, outside the one-per-call creation queue.
	/// </summary>
	public void ForceRender(CustomObjectPreview preview)
	{
		if (preview.mbHasTransientMesh)
		{
			DestroyPreviewTransientMesh(preview);
		}
		CreatePreview(preview);
	}
}
