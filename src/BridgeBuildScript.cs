/*
 * Builds a descending bridge over time, starting once the player's frustum exists and 720 updates
 * have passed. Every mnRate updates it places one cell of a deck BridgeWidth cells wide, moving
 * along X and stepping the deck down one block every mnDropRate rows. Each placed cell gets a
 * particle burst.
 */
using UnityEngine;

public class BridgeBuildScript : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
		if (WorldScript.instance.mPlayerFrustrum == null)
		{
			return;
		}
		this.mnUpdates++;
		if (this.mnUpdates < 720)
		{
			return;
		}
		if (this.mnUpdates % this.mnRate == 0)
		{
			this.BuildSomething();
		}
	}

	private void BuildSomething()
	{
		this.mnBridgeStroke++;
		// After the last cell of a row, the stroke wraps to 0 and X advances. The drop test uses X
		// before the increment, so with the default of 8 the deck lowers when leaving rows 0, 8,
		// 16 and so on.
		if (this.mnBridgeStroke >= this.BridgeWidth)
		{
			if (this.mnXPos % this.mnDropRate == 0)
			{
				this.mnBridgeHeight--;
			}
			this.mnBridgeStroke = 0;
			this.mnXPos++;
		}
		long lnX = 4611686017890516992L + (long)this.mnBaseX + (long)this.mnXPos;
		long lnY = 4611686017890516992L + (long)this.mnBridgeHeight;
		long lnZ = 4611686017890516992L + (long)this.mnBaseZ + (long)this.mnBridgeStroke;
		PlayerBuilder mBuilder = WorldScript.instance.localPlayerInstance.mBuilder;
		// The edge rows get four-block rails above the deck, and every cell clears the headroom
		// up to 11 blocks above.
		if (this.mnBridgeStroke == 0 || this.mnBridgeStroke == this.BridgeWidth - 1)
		{
			for (int i = 1; i < 5; i++)
			{
				mBuilder.Build(lnX, lnY + (long)i, lnZ, 11, 0);
			}
		}
		mBuilder.Build(lnX, lnY, lnZ, 22, 0);
		// Edge cells start clearing at 5 so the rails placed at 1 to 4 are kept.
		for (int j = (this.mnBridgeStroke == 0 || this.mnBridgeStroke == this.BridgeWidth - 1) ? 5 : 1; j < 12; j++)
		{
			mBuilder.Build(lnX, lnY + (long)j, lnZ, 1, 0);
		}
		this.BuildSystem.transform.position = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lnX, lnY, lnZ);
		this.BuildSystem.Emit(100);
	}

	public ParticleSystem BuildSystem;

	public int mnBaseX = 160;

	public int mnBaseZ = 160;

	public int BridgeWidth = 16;

	public int mnBridgeHeight = 170;

	public int mnRate = 1;

	public int mnDropRate = 8;

	private int mnXPos;

	private int mnBridgeStroke;

	private int mnUpdates;
}
