/*
 * Shows where a fusion core's four pylons go when the monitor marks its guide dirty. Update clears
 * the flag and rebuilds. The rebuild destroys the earlier guide blocks, and unless the monitor is
 * Monitoring it spawns vertical columns of copies of the hidden GuideBlock template. The columns
 * sit on four sides of a core center placed ahead of the monitor.
 */
using UnityEngine;
using System.Collections.Generic;

/*
This goes on the FusionMonitor GameObject
with "FusionPowerMonitor" as the payload
*/
public class FusionMonitorScript : MonoBehaviour 
{
	public GameObject GuideBlock;
	/// <summary>
	/// Guide blocks spawned by the last rebuild; this script destroys them on the next rebuild.
	/// </summary>
	private List<GameObject> mGuidesList;
	private FusionPowerMonitor mMonitor;

	void Start()
	{
		mGuidesList = new List<GameObject>();
		GameObjectWrapper wrapper = GetComponent<SpawnableObjectScript>().wrapper;
		if (wrapper == null)
			return;
		mMonitor = wrapper.mPayload as FusionPowerMonitor;
		if(mMonitor == null)
			throw new AssertException("FusionMonitorScript could not find payload object!");
		GuideBlock.SetActive(false);
	}

	void Update()
	{
		if(mMonitor == null)
			return;
		if(mMonitor.mbGuideDirty)
		{
			mMonitor.mbGuideDirty = false;
			UpdateGuides();
		}
	}

	private void UpdateGuides()
	{
		//destroy any old blocks
		for (int i = 0; i < mGuidesList.Count; i++)
		{
			Destroy(mGuidesList[i]);
		}
		mGuidesList.Clear();
		// In the Monitoring state the guides stay cleared.
		if(mMonitor.mOperatingState == FusionPowerMonitor.OperatingState.Monitoring)
			return;
		
		int nCoreDiameter = mMonitor.GetCoreDiameter();
		int nPylonSize = mMonitor.GetPylonSize();

		long nCoreMinY = mMonitor.mnY + mMonitor.offset;
		// The core center sits along mForwards, e.g. diameter 9 gives 9/2+2 = 6 blocks in integer
		// division.
		Vector3 rOffset = mMonitor.mForwards*(float)(nCoreDiameter/2+2);
		long nBasePylonX = mMonitor.mnX + Mathf.RoundToInt(rOffset.x);
		long nBasePylonZ = mMonitor.mnZ + Mathf.RoundToInt(rOffset.z);
		// The pylons go at +X, +Z, -X and -Z from the center, e.g. diameter 9 puts them 5 blocks
		// out.
		int pylonPlacementWithin = nCoreDiameter/2 + 1;
		for(int i = 0; i < 4; i++)
		{
			long nPylonX = nBasePylonX;
			long nPylonZ = nBasePylonZ;
			if(i % 4 == 0)
				nPylonX += pylonPlacementWithin;
			if(i % 4 == 1)
				nPylonZ += pylonPlacementWithin;
			if(i % 4 == 2)
				nPylonX -= pylonPlacementWithin;
			if(i % 4 == 3)
				nPylonZ -= pylonPlacementWithin;
			InstantiatePylonGuide(nPylonX, nCoreMinY, nPylonZ, nPylonSize);
		}
	}
		
	private void InstantiatePylonGuide(long pylonX, long pylonY, long pylonZ, int pylonSize)
	{
		// Column spans -size/2..size/2 around pylonY, e.g. size 5 gives five blocks from -2 to 2.
		int nMinPylonOffset = -pylonSize/2;
		int nMaxPylonOffset = pylonSize/2;
		for(int i = nMinPylonOffset; i <= nMaxPylonOffset; i++)
		{
			// Turns world block coordinates into a Unity position and adds the standard block
			// offset.
			Vector3 vPylonBlockSpawn = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(pylonX, pylonY+i, pylonZ) + WorldHelper.DefaultBlockOffset;
			GameObject newGuideBlock = Instantiate(GuideBlock, vPylonBlockSpawn, Quaternion.identity) as GameObject;
			newGuideBlock.transform.parent = transform;
			newGuideBlock.transform.position = vPylonBlockSpawn;
			newGuideBlock.SetActive (true);
			mGuidesList.Add(newGuideBlock);
		}
	}
}
