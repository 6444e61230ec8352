using UnityEngine;

public partial class SurvivalDigScript
{
	/// <summary>
	/// Dug items appear in the middle of the open cube in front of the dug face, on the player's
	/// side, so they do not start inside solid rock.
	/// </summary>
	private void CalculateItemSpawnLocation(out long lnX, out long lnY, out long lnZ, out Vector3 loInternalOffset)
	{
		lnX = mOwner.mPlayerBlockPicker.selectFaceX;
		lnY = mOwner.mPlayerBlockPicker.selectFaceY;
		lnZ = mOwner.mPlayerBlockPicker.selectFaceZ;
		loInternalOffset = new Vector3(0.5f, 0.5f, 0.5f);
	}
}
