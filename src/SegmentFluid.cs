/*
 * A per-segment grid of 16×16×16 byte fluid pressures, allocated on the first AddFluid.
 * DoThreadedTick runs on the fluid thread. Each non-empty cell first flows down; only when nothing
 * went down does a cell with at least MIN_DENSITY spread to its four sideways neighbours. FlowInto
 * moves the fluid across segment borders and clamps each transfer. A tick that moves nothing puts
 * the grid to sleep until AddFluid wakes it, and every tick marks it dirty for redrawing.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using System.IO.Compression;
using Ionic.Zlib;


public class SegmentFluid
{
    public Segment mOwner;
    public byte[,,] maFluidPressure;
    public bool mbInitialised = false;

    public int mnDirtyCount = 0;
    public float mrDirtyTime = 0f;
    public bool mbFluidDirty = false;
    public bool mbFluidAsleep = true;
    
    bool mbFluidMoved = false;

    bool mbFlowLesser = false;


    /// <summary>
    /// Local index is the world coordinate modulo 16, so world x 1000 maps to cell 8.
    /// </summary>
    public void AddWorldFluid(long x, long y, long z, int lnAmount)
    {
        //Figure our segment array location offset
        AddFluid((int)(x % 16), (int)(y % 16), (int)(z % 16), lnAmount);
    }

    /// <summary>
    /// The result is clamped to 0..255: 250 + 20 stores 255 and 3 - 10 stores 0. Any call also
    /// wakes the grid.
    /// </summary>
    public void AddFluid(int x, int y, int z, int lnAmount)
    {
        if (!mbInitialised)
        {
            Initialise();
        }
        int lnCurrent = maFluidPressure[x, y, z];

		int lnNewValue = lnCurrent + lnAmount;
		if (lnNewValue > 255)
		{
			lnCurrent = 255;
		}	else if (lnNewValue < 0)
		{
			lnCurrent = 0;
		}	else
		{
			lnCurrent = lnNewValue;
		}
        if (mbFluidAsleep)
        {
            mbFluidAsleep = false;
        }
        maFluidPressure[x, y, z] = (byte)lnCurrent;
    }
    void Initialise()
    {
        if (mbInitialised)
        {
            Debug.LogError("Error, SegmentFluid already initialised");
        }

        if (maFluidPressure != null)
        {
            Debug.LogError("Error, FluidPressure already initialised");
        }

        maFluidPressure = new byte[16, 16, 16];//Fluid pressure per air cube
        mbInitialised = true;
    }

    /// <summary>
    /// Cells below MIN_DENSITY never spread sideways. MAX_FLOW caps any single transfer at 64 in
    /// either direction.
    /// </summary>
    static byte MIN_DENSITY = 5;
    static byte EQUILIBRIUM= 64;
    byte MAX_FLOW = 64;
    public void DoThreadedTick()
	{
        mbFluidMoved = false;
        for (int x = 0; x < 16; x++)
		{
			for (int y = 0; y < 16; y++)
			{
				for (int z = 0; z < 16; z++)
				{
					byte lCurrentDensity = maFluidPressure[x, y, z];//Fluid pressure per air cube
                    if (lCurrentDensity == 0)
                    {
                        continue;
                    }

                    // The downward call uses divisor 1, so it can move the whole difference. Any
                    // cell change therefore skips sideways flow for that cell this tick.
                    byte newDensity = FlowInto(x, y - 1, z, lCurrentDensity, 1);
					if (newDensity != lCurrentDensity)
					{
						maFluidPressure[x,y,z] = newDensity;
					}	else
					{
						if (lCurrentDensity >= MIN_DENSITY)
						{
							// Each sideways call starts from the density left by the call before
							// it, so the -x neighbour gets the first share.
							newDensity = FlowInto(x - 1, y, z, lCurrentDensity, 2);
							newDensity = FlowInto(x + 1, y, z, newDensity, 2);
							newDensity = FlowInto(x, y, z - 1, newDensity, 2);
							newDensity = FlowInto(x, y, z + 1, newDensity, 2);

							maFluidPressure[x, y, z] = newDensity;
						}
					}
				}
			}
		}
        // Both branches mark the grid dirty, but only a tick that moved nothing puts it to sleep.
        if (!mbFluidMoved)
        {
            mbFluidDirty = true;
            mbFluidAsleep = true;
        }
        else
        {
            mbFluidDirty = true;
            mnDirtyCount += 1;
        }
        if (mbFluidDirty)
        {
            mrDirtyTime += FluidManager.mrPreviousUpdateTimeStep;
        }
    }

	byte FlowInto(int x, int y, int z, byte lCurrentDensity, int lnFlowDivisor)
	{
		ushort lType = WorldScript.instance.GetCube(mOwner.baseX + x, mOwner.baseY+y,mOwner.baseZ+z);
		bool lbPassable = CubeHelper.mabIsCubePassable[lType];
		if (!lbPassable)
		{
			return lCurrentDensity;
		}
		// Set on every call. Downward flow clamps negative transfers to 0, so fluid is never
		// pulled up from below.
		if (lnFlowDivisor == 1)
		{
			mbFlowLesser = true;	
		}	else
		{
			mbFlowLesser = false;
		}


		Segment lSegment = WorldScript.instance.GetSegment(
	                       mOwner.baseX + x,
						   mOwner.baseY + y,
						   mOwner.baseZ + z);

		if (lSegment.mbDestroyed)
		{
			return lCurrentDensity;
		}
		if (!lSegment.mbInitialGenerationComplete)
		{
			return lCurrentDensity;
		}

        if (lSegment.mFluid == null)
        {
            Debug.LogError("This should never happen");
        }

		// An uninitialised neighbour receives half, rounded down: 50 sends 25 and keeps 25.
		if (!lSegment.mFluid.mbInitialised)
		{
			byte lTransfer = (byte)(lCurrentDensity/2);
			lCurrentDensity -= lTransfer;
			lSegment.mFluid.AddWorldFluid(mOwner.baseX + x, mOwner.baseY + y, mOwner.baseZ + z, lTransfer);
		}	else
		{
            //Convert world XYZ to segment XYZ
            int lSX = (int)((mOwner.baseX + x) % 16);
            int lSY = (int)((mOwner.baseY + y) % 16);
            int lSZ = (int)((mOwner.baseZ + z) % 16);

            int lDestDensity = lSegment.mFluid.maFluidPressure[lSX,lSY,lSZ];
			// Downward, 100 over 20 gives 80, capped to 64. Sideways, 100 next to 20 gives 40.
			// Sideways, 100 next to 120 gives -10. The (byte) cast turns -10 into 246, and byte
			// wrap-around makes 100 - 246 come out as 110. The neighbour's AddFluid(-10) takes the
			// same 10 away.
			int lnEquilibium = (lCurrentDensity - lDestDensity) / lnFlowDivisor;
			if (mbFlowLesser)
			{
				if (lnEquilibium < 0)//This really only works for downwards flow, or where the cube doesn't transfer fluid.
				{
					lnEquilibium = 0;
				}
			}
			if (lnEquilibium != 0)
			{
				//Restrict flow
				if (lnEquilibium > MAX_FLOW)
				{
					lnEquilibium = MAX_FLOW;
				}
				if (lnEquilibium < -MAX_FLOW)
				{
					lnEquilibium = -MAX_FLOW;
				}

                if (lCurrentDensity - lnEquilibium < 0)
                {
                    Debug.LogError("Error, Messed up fluid assumptions, too low!");
                }
                if (lCurrentDensity - lnEquilibium > 255)
                {
                    Debug.LogError("Error, Messed up fluid assumptions, too high!");
                }

				lCurrentDensity -= (byte)lnEquilibium;
                lSegment.mFluid.AddFluid(lSX, lSY, lSZ, lnEquilibium);

			}	else
			{
				return lCurrentDensity;//No work :(
			}

		}

        // Any transfer, including the half sent to an uninitialised neighbour, keeps the grid
        // awake for another tick.
        mbFluidMoved = true;
		return lCurrentDensity;
	}


    /// <summary>
    /// Sum of all pressures, at most 4096 × 255 = 1,044,480.
    /// </summary>
    public int CountFluid()
    {
        if (!mbInitialised)
        {
            return 0;
        }
        int lnCount = 0;
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    lnCount += maFluidPressure[x, y, z];
                }
            }
        }
        return lnCount;

    }
}
