/*
 * Computes sunlight, torch and lava light levels for one 16x16x16 segment and links them to the
 * neighbouring segments held by a NodeWorkerThread. Each channel spreads by recursive flood fills
 * that work in a 48-cube space made of a 3x3x3 block of segments, with the target segment at
 * coordinates 16 to 31 on every axis; a coordinate's segment slot is its value shifted right by 4,
 * and its local cube is its low four bits. A segment first does its own pass (LIGHTOWN), then
 * pulls light across each face from a neighbour that has finished its own pass, and records each
 * finished face as a status bit. Floods confined to the target flag the faces they touch through
 * SetLightEdge, and the invalidate methods read mnLightEdgeStatus to tell the matching neighbours
 * to redo that face. Queued light orders handle single-cube changes: a source order starts new
 * floods, and a hole order zeroes a cube and refills it from above and from its six neighbours.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Ionic.Zip;

public class LightWorker
{
	/// <summary>
	/// Capacity of the light order ring buffer.
	/// </summary>
	public const int LIGHTORDERSIZE = 4096;
	/// <summary>
	/// Capacity of the light source queue used by PropagateLightSources.
	/// </summary>
	public const int LIGHTSOURCECOUNT = 18192;
	/// <summary>
	/// Status bits, one per constant: LIGHTOWN marks a segment's own pass, and the six directions
	/// mark a face whose light was pulled across or reached. LIGHTALL is 127, the sum of all seven
	/// bits.
	/// </summary>
	public const int LIGHTOWN = 1;
	public const int LIGHTSOUTH = 2;
	public const int LIGHTNORTH = 4;
	public const int LIGHTWEST = 8;
	public const int LIGHTEAST = 16;
	public const int LIGHTTOP = 32;
	public const int LIGHTBOTTOM = 64;
	public const int LIGHTALL = 127;
	// LightOrders
	// maLightOrders is a ring buffer of light orders to process
	public RingBuffer<LightOrder> maLightOrders;
	// LightSource Propagation
	// maLightSourceQueue is a queue of LightSources that are to be flooded
	public RingBuffer<LightSource> maLightSourceQueue;
	// Variables set during construction:
	private NodeWorkerThread parent;
	/// <summary>
	/// The segment that the fill, flood, reset and invalidate methods read and write; floods reach
	/// other segments only when lbLookIntoOtherNodes is true.
	/// </summary>
	private Segment targetSegment;
	/// <summary>
	/// Initializes a new instance of the <see cref="LightWorker"/> class.
	/// </summary>
	public LightWorker(NodeWorkerThread parent)
	{
		this.parent = parent;
		// Both buffers are sized once here from the constants above; the string is the name passed
		// to each RingBuffer.
		maLightOrders = new RingBuffer<LightOrder>(LIGHTORDERSIZE, "LightWorker.maLightOrders");
		maLightSourceQueue = new RingBuffer<LightSource>(LIGHTSOURCECOUNT, "LightWorker.maLightSourceQueue");
	}
	/// <summary>
	/// Marks the given segment's lighting as finished: it clears the dirty flag, asks for graphics
	/// regeneration only when the segment has faces, and flags the segment as lit at least once and
	/// in need of saving.
	/// </summary>
	public void ProcessLighting(Segment segment)
	{
		segment.mbLightingDirty = false;
		if (segment.mbHasFaces)
			segment.RequestRegenerateGraphics();
		segment.mbEverHadLightingPass = true;
		segment.mbSaveRequested = true;
	}
	/// <summary>
	/// Settles lighting for the given segment. If it is not yet sunlit, the segment above (slot
	/// 1,2,1) is checked: an empty, sunlit one passes its sun flag straight down, and a non-empty
	/// one has its bottom layer examined. A non-empty segment then runs its own pass and each face
	/// fill that its Do* check allows, and the status always ends as LIGHTALL.
	/// </summary>
	private void ProcessEmptySegment(Segment segment)
	{
		// Lighting not done for this segment yet, work out if it any should be, possibly fill down
		if (!segment.mbSunLit)
		{
			// OK, if neighbour above is processed then we can process this segment
			Segment lAbove = parent.GetNeighbourSegment(1,2,1);
			// The upper segment is used only when it is generated and not destroyed; otherwise the
			// segment keeps whatever sun flag it already has.
			if (lAbove != null && lAbove.mbInitialGenerationComplete && !lAbove.mbDestroyed)
			{
				if (lAbove.mbIsEmpty)
				{
					if (lAbove.mbSunLit)
					{
						segment.mbSunLit = true;
					}
				}
				else
				{
					// check if we can just adopt the neighbours lower edge
					bool lbNotAllSunlight = false;
					bool lbAnyLight = true;
					// The indices (i * 16) + j run from 0 to 255. With the (y << 8) + (z << 4) + x
					// layout these are the y = 0 layer of the upper segment, the layer that
					// touches this segment.
					for (int i = 0; i < 16; i++)
					{
						for (int j = 0; j < 16; j++)

						{
							byte LightLevel = lAbove.maCubeData[(i * 16) + j].mSunLightLevel;
							if (LightLevel != 15)
							{
								lbNotAllSunlight = true;
							}
							if (LightLevel > 1)
							{
								lbAnyLight = true;
							}
						}
					}
					// If all 256 cubes of that layer are at level 15, unbroken sunlight enters
					// from above and the single sun flag is enough. Otherwise the segment gets
					// real cube data through PopulateEmptySegment.
					if (lbNotAllSunlight == false)
					{
						// if light all the way down all the above edge then flag segment as full sunlight
						segment.mbSunLit = true;
					}
					else if (lbAnyLight)
					{
						// else copy edge from above segment
						segment.PopulateEmptySegment();
					}
				}
			}
		}
		if (!segment.mbIsEmpty)
		{
			// we need to have done our own light
			if (!segment.HasLightStatus(LIGHTOWN))
			{
				// FillOwnLighting and the Fill*Lighting calls below work on targetSegment, not on
				// the segment parameter.
				FillOwnLighting();
			}
			bool lbSouthAvailable, lbNorthAvailable, lbEastAvailable, lbWestAvailable, lbTopAvailable, lbBottomAvailable;
			// Faces are filled in the order top, north, south, east, west, bottom. Each Do* call
			// returns true only when that face's status bit is still missing on targetSegment and
			// the neighbour has finished its own pass.
			if (DoTopLight(out lbTopAvailable))
			{
				FillTopLighting();
			}
			if (DoNorthLight(out lbNorthAvailable))
			{
				FillNorthLighting();
			}
			if (DoSouthLight(out lbSouthAvailable))
			{
				FillSouthLighting();
			}
			if (DoEastLight(out lbEastAvailable))
			{
				FillEastLighting();
			}
			if (DoWestLight(out lbWestAvailable))
			{
				FillWestLighting();
			}
			bool lbDone;
			if (DoBottomLight(out lbDone))
			{
				FillBottomLighting();
			}
		}
		// Whatever happened above, mnLightStatus ends as LIGHTALL, with all seven bits set, and
		// the dirty flag is cleared.
		segment.SetLightStatus(LIGHTOWN);
		// if empty light done
		segment.mbLightingDirty = false;
		segment.mnLightStatus = LIGHTALL;
	}
	/// <summary>
	/// For each face that this segment's light reached, a generated neighbour across that face is
	/// given cube data if it is empty. When that neighbour already holds the status bit for the
	/// side facing this segment, it is asked to recompute that side so it picks up the changed
	/// edge. Neighbours without that bit are only populated.
	/// </summary>
	private void InvalidateNeighbourLighting()
	{
		if ((targetSegment.mnLightEdgeStatus & LIGHTSOUTH) > 0)
		{
			// Slot (1,1,2) is the +z neighbour. A local z of 15 sets LIGHTSOUTH in the flood
			// methods, so south is the +z side, and the side facing back toward this segment is
			// the neighbour's north.
			Segment lSouth = parent.GetNeighbourSegment(1,1,2);
			if (lSouth != null && lSouth.mbInitialGenerationComplete)
			{
				if (lSouth.mbIsEmpty)
				{
					lSouth.PopulateEmptySegment(); // might warrant deletion shortly after
				}
				if (lSouth.HasLightStatus(LIGHTNORTH))
					lSouth.RequestRegenLighting(LIGHTNORTH);
			}
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTNORTH) > 0)
		{
			// Slot (1,1,0) is the -z neighbour; its side facing this segment is south.
			Segment lNorth = parent.GetNeighbourSegment(1,1,0);
			if (lNorth != null && lNorth.mbInitialGenerationComplete)
			{
				if (lNorth.mbIsEmpty)
					lNorth.PopulateEmptySegment(); // might warrant deletion shortly after
				if (lNorth.HasLightStatus(LIGHTSOUTH))
					lNorth.RequestRegenLighting(LIGHTSOUTH);
			}
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTEAST) > 0)
		{
			// Slot (2,1,1) is the +x neighbour, which matches the x = 15 east edge; its facing
			// side is west.
			Segment lEast = parent.GetNeighbourSegment(2,1,1);
			if (lEast != null && lEast.mbInitialGenerationComplete)
			{
				if (lEast.mbIsEmpty)
					lEast.PopulateEmptySegment(); // might warrant deletion shortly after
				if (lEast.HasLightStatus(LIGHTWEST))
					lEast.RequestRegenLighting(LIGHTWEST);
			}
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTWEST) > 0)
		{
			Segment lWest = parent.GetNeighbourSegment(0,1,1);
			if (lWest != null && lWest.mbInitialGenerationComplete)
			{
				if (lWest.mbIsEmpty)
					lWest.PopulateEmptySegment(); // might warrant deletion shortly after
				if (lWest.HasLightStatus(LIGHTEAST))
					lWest.RequestRegenLighting(LIGHTEAST); // LightStatus.East means "my east" and the light comes from my east; thence the neighbour is west of this one.
			}
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTTOP) > 0)
		{
			// Slot (1,2,1) is the +y neighbour, which matches the y = 15 top edge; its facing side
			// is bottom.
			Segment lTop = parent.GetNeighbourSegment(1,2,1);
			if (lTop != null && lTop.mbInitialGenerationComplete)
			{
				if (lTop.mbIsEmpty)
					lTop.PopulateEmptySegment(); // might warrant deletion shortly after
				if (lTop.HasLightStatus(LIGHTBOTTOM))
					lTop.RequestRegenLighting(LIGHTBOTTOM);
			}
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTBOTTOM) > 0)
		{
			// Slot (1,0,1) is the -y neighbour; its facing side is top.
			Segment lBottom = parent.GetNeighbourSegment(1,0,1);
			if (lBottom != null && lBottom.mbInitialGenerationComplete)
			{
				if (lBottom.mbIsEmpty)
					lBottom.PopulateEmptySegment(); // might warrant deletion shortly after
				if (lBottom.HasLightStatus(LIGHTTOP))
					lBottom.RequestRegenLighting(LIGHTTOP);
			}
		}
	}
	/// <summary>
	/// Asks the neighbour across every face flagged in mnLightEdgeStatus to rebuild its graphics.
	/// The south neighbour is asked whenever it is generated; the other five are asked only when
	/// they already hold the status bit for the side facing this segment.
	/// </summary>
	private void InvalidateNeighbourGraphics()
	{
		if ((targetSegment.mnLightEdgeStatus & LIGHTSOUTH) > 0)
		{
			Segment lSouth = parent.GetNeighbourSegment(1,1,2);
			if (lSouth != null && lSouth.mbInitialGenerationComplete)
				lSouth.RequestRegenerateGraphics();
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTNORTH) > 0)
		{
			Segment lNorth = parent.GetNeighbourSegment(1,1,0);
			if (lNorth != null && lNorth.mbInitialGenerationComplete)
			if (lNorth.HasLightStatus(LIGHTSOUTH))
				lNorth.RequestRegenerateGraphics();
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTEAST) > 0)
		{
			Segment lEast = parent.GetNeighbourSegment(2,1,1);
			if (lEast != null && lEast.mbInitialGenerationComplete)
			if (lEast.HasLightStatus(LIGHTWEST))
				lEast.RequestRegenerateGraphics();
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTWEST) > 0)
		{
			Segment lWest = parent.GetNeighbourSegment(0,1,1);
			if (lWest != null && lWest.mbInitialGenerationComplete)
			if (lWest.HasLightStatus(LIGHTEAST))
				lWest.RequestRegenerateGraphics();
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTTOP) > 0)
		{
			Segment lTop = parent.GetNeighbourSegment(1,2,1);
			if (lTop != null && lTop.mbInitialGenerationComplete)
			if (lTop.HasLightStatus(LIGHTBOTTOM))
				lTop.RequestRegenerateGraphics();
		}
		if ((targetSegment.mnLightEdgeStatus & LIGHTBOTTOM) > 0)
		{
			Segment lBottom = parent.GetNeighbourSegment(1,0,1);
			if (lBottom != null && lBottom.mbInitialGenerationComplete)
			if (lBottom.HasLightStatus(LIGHTTOP))
				lBottom.RequestRegenerateGraphics();
		}
	}
	/// <summary>
	/// Requests a full lighting regeneration from each generated segment in the 27-slot cache
	/// except slot 13, the middle slot of the 3x3x3 block.
	/// </summary>
	private void RequestNeighbourLighting()
	{
		for (int i = 0; i < 27; i++)
		{
			Segment debug = parent.segmentCache[i];
			if (i == 13)
				continue;
			if (debug != null && debug.mbInitialGenerationComplete)
			{
				debug.RequestRegenLighting();
			}
		}
	}
	// check to see if we are lighting already
	private bool NeighboursUsableForLighting()
	{
		// Returns false as soon as any generated neighbour reports IsProcessing. Empty slots and
		// ungenerated segments never block.
		for (int i = 0; i < 27; i++)
		{
			Segment debug = parent.segmentCache[i];
			if (i == 13)
				continue;
			if (debug != null && debug.mbInitialGenerationComplete && debug.IsProcessing())
				return false;
		}
		return true;
	}
	private void SetNeighboursProcessing(bool b)
	{
		for (int i = 0; i < 27; i++)
		{
			Segment debug = parent.segmentCache[i];
			if (i == 13)
				continue;
		}
	}
	/// <summary>
	/// Reports whether the target's lighting counts as finished: either IsLightComplete says so, or
	/// every face with an available neighbour already has its status bit. Faces without a usable
	/// neighbour are not required; for example, if only north is available and LIGHTNORTH is set,
	/// the result is true even when LIGHTSOUTH is clear.
	/// </summary>
	private bool CheckLightComplete(bool northAvailable, bool southAvailable, bool eastAvailable, bool westAvailable, bool topAvailable, bool bottomAvailable)
	{
		if (targetSegment.IsLightComplete())
			return true;
		if (southAvailable && !targetSegment.HasLightStatus(LIGHTSOUTH))
			return false;
		if (northAvailable && !targetSegment.HasLightStatus(LIGHTNORTH))
			return false;
		if (westAvailable && !targetSegment.HasLightStatus(LIGHTWEST))
			return false;
		if (eastAvailable && !targetSegment.HasLightStatus(LIGHTEAST))
			return false;
		if (topAvailable && !targetSegment.HasLightStatus(LIGHTTOP))
			return false;
		if (bottomAvailable && !targetSegment.HasLightStatus(LIGHTBOTTOM))
			return false;
		return true;
	}
	private void UpdateObjectLighting()
	{
	}
	/// <summary>
	/// Decides whether the south face fill should run. available is true when the face is already
	/// done or the +z neighbour is generated, and false only when that neighbour is missing or not
	/// yet generated. The result is true only when the face is not done and the neighbour has its
	/// own lighting. Along the way, the neighbour is asked to redo its north side if it lacks that
	/// bit.
	/// </summary>
	private bool DoSouthLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTSOUTH))
		{
			// established that light status
			available = true;
			return false;
		}
		Segment lSouth = parent.GetNeighbourSegment(1,1,2);
		if (lSouth == null || !lSouth.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		available = true;
		// A neighbour whose dirty flag is already set is not asked again.
		if (!lSouth.HasLightStatus(LIGHTNORTH) && !lSouth.mbLightingDirty)
			lSouth.RequestRegenLighting(LIGHTNORTH);
		// see do what we can
		if (!lSouth.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Same rule as DoSouthLight, applied to the -z neighbour, whose facing side is south.
	/// </summary>
	private bool DoNorthLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTNORTH))
		{
			// established that light status
			available = true;
			return false;
		}
		Segment lNorth = parent.GetNeighbourSegment(1,1,0);
		if (lNorth == null || !lNorth.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		available = true;
		if (!lNorth.HasLightStatus(LIGHTSOUTH) && !lNorth.mbLightingDirty)
			lNorth.RequestRegenLighting(LIGHTSOUTH);
		// see do what we can
		if (!lNorth.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Same rule applied to the +x neighbour. Its facing side is west, the opposite of this
	/// segment's east face.
	/// </summary>
	private bool DoEastLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTEAST))
		{
			// established that light status
			available = true;
			return false;
		}
		Segment lEast = parent.GetNeighbourSegment(2,1,1);
		if (lEast == null || !lEast.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		available = true;
		// LightStatus.West is intended
		if (!lEast.HasLightStatus(LIGHTWEST) && !lEast.mbLightingDirty)
			lEast.RequestRegenLighting(LIGHTWEST);
		// see do what we can
		if (!lEast.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Same rule applied to the -x neighbour, whose facing side is east.
	/// </summary>
	private bool DoWestLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTWEST))
		{
			// established that light status
			available = true;
			return false;
		}
		Segment lWest = parent.GetNeighbourSegment(0,1,1);
		if (lWest == null || !lWest.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		available = true;
		// LightStatus.East is intended
		if (!lWest.HasLightStatus(LIGHTEAST) && !lWest.mbLightingDirty)
			lWest.RequestRegenLighting(LIGHTEAST);
		// see do what we can
		if (!lWest.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Same rule applied to the +y neighbour, with one extra case for an empty upper segment.
	/// </summary>
	private bool DoTopLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTTOP))
		{
			// established that light status
			available = true;    
			return false;
		}
		Segment lUp = parent.GetNeighbourSegment(1,2,1);
		if (lUp == null || !lUp.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		// An empty upper segment carries only its sun flag, so the result is that flag. A sunlit
		// empty segment lets the top fill run without any status check or regeneration request.
		available = true;
		// empty segments have only the sun light flag
		if (lUp.mbIsEmpty)
			return lUp.mbSunLit;
		if (!lUp.HasLightStatus(LIGHTBOTTOM) && !lUp.mbLightingDirty)
			lUp.RequestRegenLighting(LIGHTBOTTOM);
		// see do what we can
		if (!lUp.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Same rule applied to the -y neighbour, whose facing side is top. Unlike the top case, an
	/// empty lower neighbour is judged by its status bits like any other.
	/// </summary>
	private bool DoBottomLight(out bool available)
	{
		if (targetSegment.HasLightStatus(LIGHTBOTTOM))
		{
			// established that light status
			available = true;
			return false;
		}
		Segment lDown = parent.GetNeighbourSegment(1,0,1);
		if (lDown == null || !lDown.mbInitialGenerationComplete)
		{
			available = false;
			return false;
		}
		available = true;
		if (!lDown.HasLightStatus(LIGHTTOP) && !lDown.mbLightingDirty)
			lDown.RequestRegenLighting(LIGHTTOP);
		// see do what we can
		if (!lDown.HasLightStatus(LIGHTOWN))
			return false;
		return true;
	}
	/// <summary>
	/// Zeroes all three light channels in all 4096 cubes and sets mnLightStatus to 0.
	/// mnLightEdgeStatus is not touched here.
	/// </summary>
	private void ResetLight()
	{
		for (int x = 0; x < 16; x++)
		{
			for (int z = 0; z < 16; z++)
			{
				for (int y = 15; y >= 0; y--)
				{
					// Index (y << 8) + (z << 4) + x: y selects a 256-cube layer and z a 16-cube
					// row. For example, x 3, y 2, z 1 gives 512 + 16 + 3 = 531.
					CubeData lCube = targetSegment.maCubeData[(y << 8) + (z << 4) + x];
					lCube.mSunLightLevel = 0;
					lCube.mTorchLightLevel = 0;
					lCube.mLavaLightLevel = 0;
					targetSegment.maCubeData[(y << 8) + (z << 4) + x] = lCube;
				}
			}
		}
		targetSegment.mnLightStatus = 0;
	}
	/// <summary>
	/// Drops full sunlight into the target from the segment above. A column is lit when the upper
	/// segment is empty and sunlit, or when its bottom-layer cube over that column has level 15.
	/// The column is then set to 15 from y = 15 downward until the first opaque cube. Nothing
	/// happens when the upper segment is missing, ungenerated, or non-empty without its own pass,
	/// or when the target is itself an empty sunlit segment.
	/// </summary>
	private void FloodSunLight()
	{
		// sunlight fill from the segment above
		Segment lUp = parent.GetNeighbourSegment(1,2,1);
		if (lUp == null || !lUp.mbInitialGenerationComplete || (!lUp.HasLightStatus(LIGHTOWN) && !lUp.mbIsEmpty))
			return;
		if (targetSegment.mbIsEmpty && targetSegment.mbSunLit)
			return;
		short lnMaxHeight = (short)15;

		for (int x = 15; x >= 0; x--)
		{		
			for (int z = 15; z >= 0; z--)
			{
				// (z << 4) + x addresses the y = 0 layer of the upper segment, the cubes directly
				// above the target's top layer.
				if ( (lUp.mbIsEmpty && lUp.mbSunLit)  ||  (!lUp.mbIsEmpty && lUp.maCubeData[(z << 4) + x].mSunLightLevel == 15) )
				{
					int lnY;
					for (lnY = lnMaxHeight; lnY >= 0; lnY--)
					{
                      // Only the sun channel is written here, straight down. Nothing spreads
                      // sideways, unlike in FloodFillSunlightDownwards.
                      int lCube = targetSegment.maCubes[(lnY << 8) + (z << 4) + x];
						if (! CubeHelper.IsCubeTransparent(lCube))
						{
							break;
						}
						CubeData lnData = targetSegment.maCubeData[(lnY << 8) + (z << 4) + x];
						lnData.mSunLightLevel = 15;
						targetSegment.maCubeData[(lnY << 8) + (z << 4) + x] = lnData;
					}
				}
			}
		}
	}
	/// <summary>
	/// Runs the target's own pass over all 4096 cubes, then sets LIGHTOWN. Floods start from every
	/// transparent cube that already has full sunlight, is a torch, or is one of the listed light
	/// cubes. They start with lbLookIntoOtherNodes false, so they write only the target and flag
	/// the faces they touch.
	/// </summary>
	private void FillOwnLighting()
	{
		int lLight = 0;
		int lTrans = 0;
		for (int lnXBlock = 0; lnXBlock < 16; lnXBlock++)
		{
			for (int lnZBlock = 0; lnZBlock < 16; lnZBlock++)
			{
				for (int lnYBlock = 0; lnYBlock < 16; lnYBlock++)
				{
					// The loop names do not match the axes. Index (lnXBlock << 8) + (lnYBlock <<
					// 4) + lnZBlock puts lnXBlock in y, lnYBlock in z and lnZBlock in x. The
					// Start* calls below pass them in that same order, so each flood begins at the
					// cube read here.
					int lCube = targetSegment.maCubes[(lnXBlock << 8) + (lnYBlock << 4) + lnZBlock];
					// Cube value 0 is skipped before the transparency test, and opaque cubes are
					// skipped too, so a light cube must count as transparent to start any flood.
					if (lCube == 0)
					{
						continue;
					}
					if (! CubeHelper.IsCubeTransparent (lCube))
					{
						continue;
					}
					lTrans++;
					CubeData lnData = targetSegment.maCubeData[(lnXBlock << 8) + (lnYBlock << 4) + lnZBlock];
					// Existing sunlight at 15 is spread to the neighbouring cubes;
					// StartFloodSunlight writes the same 15 back into this cube.
					if (lnData.mSunLightLevel == 15)
					{
						StartFloodSunlight(targetSegment, lnZBlock, lnXBlock, lnYBlock, 1, 1, 1, 15, false,  0);
						lLight++;
					}
					if (lCube == eCubeTypes.Torch)
					{
						// torch
						targetSegment.maCubeData[(lnXBlock << 8) + (lnYBlock << 4) + lnZBlock].mTorchLightLevel = 15;
						StartFloodTorchlight(targetSegment, lnZBlock, lnXBlock, lnYBlock, 1, 1, 1, 15, false,  0);
						lLight++;
					}
					// All eight of these cube types feed the lava channel at full strength;
					// torches use their own channel above.
					if (lCube == eCubeTypes.BlueLight || lCube == eCubeTypes.GreenLight || lCube == eCubeTypes.OrangeLight || lCube == eCubeTypes.PurpleLight || lCube == eCubeTypes.RainbowLight	|| lCube == eCubeTypes.RedLight || lCube == eCubeTypes.WhiteLight || lCube == eCubeTypes.EmergencyLight)
					{
						// lava
						targetSegment.maCubeData[(lnXBlock << 8) + (lnYBlock << 4) + lnZBlock].mLavaLightLevel = 15;
						StartFloodLavalight(targetSegment, lnZBlock, lnXBlock, lnYBlock, 1, 1, 1, 15, false,  0);
						lLight++;
					}
				}
			}
		}
		targetSegment.SetLightStatus(LIGHTOWN);
	}
	/*
	 * this code checks to see if we have any light in an edge cube
	 */
	private bool CheckEdgeCube (Segment  edgeSegment, int x2, int y2, int z2)
	{
		if (edgeSegment.mbIsEmpty)
		{
			if (edgeSegment.mbSunLit)
			{
				return true;
			}
			return false;
		}
		CubeData data2 = edgeSegment.maCubeData[(y2 << 8) + (z2 << 4) + x2];
		if (data2.mSunLightLevel > 1)
		{
			return true;
		}
		if (data2.mTorchLightLevel > 1)
		{
			return true;
		}
		if (data2.mLavaLightLevel > 1)
		{
			return true;
		}
		return false;
	}
	/*
	 * fills light from one cube of a neighbouring segment into the matching edge cube of this segment
	 */
	private void FillOneEdgeCube (int x1, int y1, int z1, Segment edgeSegment, int x2, int y2, int z2)
	{
		// Copies light across one face. (x1, y1, z1) is the local cube in the target, and (x2, y2,
		// z2) is the touching cube in edgeSegment. Nothing happens unless the target cube is
		// transparent or hollow. Each channel is reduced by the target cube through
		// GetReducedLightlevel and flooded only if the result beats what the target cube already
		// holds, so repeated calls never lower light.
		int lTargetCube = targetSegment.maCubes[(y1 << 8) + (z1 << 4) + x1];
		if (CubeHelper.IsCubeTransparent (lTargetCube) || CubeHelper.IsCubeHollow (lTargetCube))
		{
			// An empty neighbour has no cube data. If it is sunlit, it counts as a full 15 source
			// for the sun channel only.
			if (edgeSegment.mbIsEmpty)
			{
				if (edgeSegment.mbSunLit)
				{
					CubeData data1 = targetSegment.maCubeData[(y1 << 8) + (z1 << 4) + x1];
					byte by = CubeHelper.GetReducedLightlevel (15, lTargetCube);
					if (by > data1.mSunLightLevel)
					{
						StartFloodSunlight (targetSegment, x1, y1, z1, 1, 1, 1, by, false,  0);
					}
				}
			}
			else
			{
				// For a non-empty neighbour, the touching cube must itself be transparent or
				// hollow; otherwise no channel passes.
				CubeData data1 = targetSegment.maCubeData[(y1 << 8) + (z1 << 4) + x1];
				int lEdgeCube = edgeSegment.maCubes[(y2 << 8) + (z2 << 4) + x2];
				if (!CubeHelper.IsCubeTransparent (lEdgeCube) && !CubeHelper.IsCubeHollow (lEdgeCube)) {
					return;
				}
				CubeData data2 = edgeSegment.maCubeData[(y2 << 8) + (z2 << 4) + x2];
				byte reducedLight;
				// A target cube already at 15 cannot be raised, so the sunlight reduction is
				// skipped in that case.
				if (data1.mSunLightLevel < 15 && data2.mSunLightLevel > 1)
				{
					reducedLight = CubeHelper.GetReducedLightlevel (data2.mSunLightLevel, lTargetCube);
					if (reducedLight > data1.mSunLightLevel)
					{
						StartFloodSunlight (targetSegment, x1, y1, z1, 1, 1, 1, reducedLight, false,  0);
					}
				}
				if (data2.mTorchLightLevel > 1)
				{
					reducedLight = CubeHelper.GetReducedLightlevel (data2.mTorchLightLevel, lTargetCube);
					if (reducedLight > data1.mTorchLightLevel)
					{
						// Torch and lava go through FloodFill*, which needs 48-space coordinates.
						// Adding 16 places local (x1, y1, z1) in the target's slot; for example,
						// local x 15 becomes 31, whose >> 4 is 1 and whose & 15 is 15.
						FloodFillTorchlight (targetSegment, x1 + 16, y1 + 16, z1 + 16, reducedLight, false,  0);
					}
				}
				if (data2.mLavaLightLevel > 1)
				{
					reducedLight = CubeHelper.GetReducedLightlevel (data2.mLavaLightLevel, lTargetCube);
					if (reducedLight > data1.mLavaLightLevel)
					{
						FloodFillLavalight (targetSegment, x1 + 16, y1 + 16, z1 + 16, reducedLight, false,  0);
					}
				}
			}
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 * we need to check in segment for solid cubes to see if the edge
	 * cube in that direction is the one reduced below the max light level
	 */
	private void FillTopLighting()
	{
		// Pulls light down across the top face: each target cube in layer y = 15 takes light from
		// the upper segment's y = 0 cube in the same column. The upper segment must be generated
		// and either empty or past its own pass.
		Segment lUp = parent.GetNeighbourSegment(1,2,1);
		if (lUp == null || !lUp.mbInitialGenerationComplete)
			return;
		if (!lUp.HasLightStatus(LIGHTOWN) && !lUp.mbIsEmpty)
			return;
		try
		{
			int y = 15;
			for (int z = 0; z < 16; z++)
			{
				for (int x = 0; x < 16; x++)
				{
					FillOneEdgeCube (x, y, z, lUp, x, 0, z);
				}
			}
			// LIGHTTOP is set only after all 256 cubes are handled. A NullReferenceException skips
			// this line and leaves the bit clear, and DoTopLight tests that bit before offering
			// the face again.
			targetSegment.SetLightStatus(LIGHTTOP);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 */
	private void FillBottomLighting()
	{
		// Bottom face: the target's y = 0 layer is paired with the lower segment's y = 15 layer,
		// under the same preconditions as the top face.
		Segment lDown = parent.GetNeighbourSegment(1,0,1);
		if (lDown == null || !lDown.mbInitialGenerationComplete)
			return;
		if (!lDown.HasLightStatus(LIGHTOWN) && !lDown.mbIsEmpty)
			return;
		try
		{
			for (int z = 0; z < 16; z++)
			{
				for (int x = 0; x < 16; x++)
				{
					FillOneEdgeCube (x, 0, z, lDown, x, 16 - 1, z);
				}
			}
			// As with the top face, the bit is set only when the whole loop completes without an
			// exception.
			targetSegment.SetLightStatus(LIGHTBOTTOM);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 */
	private void FillSouthLighting()
	{
		// South face: the target's z = 15 cubes are paired with the +z neighbour's z = 0 cubes
		// over all x and y.
		Segment lSouth = parent.GetNeighbourSegment(1,1,2);
		if (lSouth == null || !lSouth.mbInitialGenerationComplete)
			return;
		if (!lSouth.HasLightStatus(LIGHTOWN) && !lSouth.mbIsEmpty)
			return;
		try
		{
			for (int y = 0; y < 16; y++)
			{
				for (int x = 0; x < 16; x++)
				{
					FillOneEdgeCube (x, y, 15, lSouth, x, y, 0);
				}
			}
			targetSegment.SetLightStatus(LIGHTSOUTH);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 */
	private void FillNorthLighting()
	{
		// North face: the target's z = 0 cubes are paired with the -z neighbour's z = 15 cubes.
		Segment lNorth = parent.GetNeighbourSegment(1,1,0);
		if (lNorth == null || !lNorth.mbInitialGenerationComplete)
			return;
		if (!lNorth.HasLightStatus(LIGHTOWN) && !lNorth.mbIsEmpty)
			return;
		try
		{
			for (int y = 0; y < 16; y++)
			{
				for (int x = 0; x < 16; x++)
				{
					FillOneEdgeCube (x, y, 0, lNorth, x, y, 16 - 1);
				}
			}
			targetSegment.SetLightStatus(LIGHTNORTH);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 */
	private void FillEastLighting()
	{
		// East face: the target's x = 15 cubes are paired with the +x neighbour's x = 0 cubes over
		// all y and z.
		Segment lEast = parent.GetNeighbourSegment(2,1,1);
		if (lEast == null || !lEast.mbInitialGenerationComplete)
			return;
		if (!lEast.HasLightStatus(LIGHTOWN) && !lEast.mbIsEmpty)
			return;
		try
		{
			for (int y = 0; y < 16; y++)
			{
				for (int z = 0; z < 16; z++)
				{
					FillOneEdgeCube (15, y, z, lEast, 0, y, z);
				}
			}
			targetSegment.SetLightStatus(LIGHTEAST);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/*
	 * check if we have any edge lighting in the neighbouring segment
	 */
	private void FillWestLighting()
	{
		// West face: the target's x = 0 cubes are paired with the -x neighbour's x = 15 cubes.
		Segment lWest = parent.GetNeighbourSegment(0,1,1);
		if (lWest == null || !lWest.mbInitialGenerationComplete)
			return;
		if (!lWest.HasLightStatus(LIGHTOWN) && !lWest.mbIsEmpty)
			return;
		try
		{
			for (int y = 0; y < 16; y++)
			{
				for (int z = 0; z < 16; z++)
				{
					FillOneEdgeCube (0, y, z, lWest, 16 - 1, y, z);
				}
			}
			targetSegment.SetLightStatus(LIGHTWEST);
		}
		catch (NullReferenceException ex)
		{
		}
	}
	/// <summary>
	/// a new entry point to the whole lighting process. Should be more simple.
	/// the brightness value is the brightness of the final cube which will be a light-source cube.
	/// </summary>
	private void StartFloodLavalight(Segment segment, int x, int y, int z, int nx, int ny, int nz, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Starts a lava-channel flood at local (x, y, z) of segment. The cube is set to brightness
		// unconditionally, even if it held more, and when floods are confined to the target, every
		// face the cube lies on is flagged. nx, ny and nz then shift the coordinates by 16 per
		// unit into 48-space, so 1, 1, 1 keeps the start in the target slot. Each of the six
		// neighbours is offered the same brightness, which its own cube then reduces.
		int lnIndex = (y << 8) + (z << 4) + x;
		CubeData lnThisData = segment.maCubeData[lnIndex];
		lnThisData.mLavaLightLevel = brightness;
		segment.maCubeData[lnIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if (z == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if (z == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if (x == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if (x == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if (y == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if (y == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		x += nx * 16;
		y += ny * 16;
		z += nz * 16;
		// Callers pass 0, so this check fails only for a larger value passed in directly; the six
		// neighbour calls below run at depth 1.
		if (recursionLevel > 20)
		{
			throw new AssertException("Sunlight recursion failure");
		}
		// A NullReferenceException anywhere in the fill abandons the remaining directions and
		// keeps the cubes already written.
		try
		{
			FloodFillLavalightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillLavalightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillLavalightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillLavalightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillLavalightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillLavalightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// <summary>
	/// the x and y are presumed to be inside the current node.
	/// </summary>
	private void FloodFillLavalight(Segment segment, int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Writes brightness into one cube and continues the flood. Coordinates are in 48-space,
		// and only their low four bits select the cube, so segment must be the one the coordinates
		// fall in, as FloodFillLavalightIntoCube ensures.
		int lnIndex = ((y & 15) << 8) + ((z & 15) << 4) + (x & 15);
		CubeData lnThisData = segment.maCubeData[lnIndex];
		lnThisData.mLavaLightLevel = brightness;
		segment.maCubeData[lnIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if ((z & 15) == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if ((z & 15) == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if ((x & 15) == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if ((x & 15) == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if ((y & 15) == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if ((y & 15) == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		// Depth trace: a Start* call offers its neighbours at depth 1, and a fill entered at depth
		// r passes r + 1 on. A fill entered at depth 20 still writes its cube, reaches 21 and
		// throws AssertException, which the NullReferenceException handler below does not catch.
		recursionLevel++;
		if (recursionLevel > 20)
		{
			throw new AssertException ("Sunlight recursion failure");
		}
		try
		{
			FloodFillLavalightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillLavalightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillLavalightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillLavalightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillLavalightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillLavalightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// this method passes the coordinate cube into its relevant segment before calling FloodFillLavalight
	private void FloodFillLavalightIntoCube(int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Routes one 48-space coordinate to its segment and floods that cube if it gains light.
		// Slots must be 0 to 2: shifting -1 right gives -1 and 48 gives 3, and both are rejected,
		// so floods stop at the edge of the 3x3x3 block. For example, x = 32 gives slot 2 and
		// local x 0, the first cube of the +x neighbour.
		int sx = x >> 4;
		int sy = y >> 4;
		int sz = z >> 4;
		if (sx < 0 || sx > 2 || sy < 0 || sy > 2 || sz < 0 || sz > 2)
			return;
		int lx = x & 15;
		int ly = y & 15;
		int lz = z & 15;
		Segment lOtherSegment = parent.GetNeighbourSegment(sx, sy, sz);
		if (lOtherSegment == null)
			return;
		// An empty segment is given cube data before it is read, even when the write below is then
		// refused because it is not the target.
		if (lOtherSegment.mbIsEmpty)
			lOtherSegment.PopulateEmptySegment();
		if (lOtherSegment == targetSegment || lbLookIntoOtherNodes)
		{
			int lCube = lOtherSegment.GetCubeNoChecking(lx, ly, lz);
			int lIndex = (ly << 8) + (lz << 4) + lx;
			CubeData lOtherData = lOtherSegment.maCubeData[lIndex];
			// GetReducedLightlevel lowers the incoming brightness for the receiving cube. The
			// strict less-than test below means a cube is refilled only with a strictly higher
			// value.
			byte br = CubeHelper.GetReducedLightlevel (brightness, lCube);
			if (CubeHelper.IsCubeTransparent (lCube) || CubeHelper.IsCubeHollow (lCube))
			{
				// flood if we are brighter than the block
				if (lOtherData.mLavaLightLevel < br)
				{
					FloodFillLavalight (lOtherSegment, x, y, z, br,  lbLookIntoOtherNodes,  recursionLevel);
				}
			}
		}
	}
	public void FloodResetLava (int x, int y, int z, bool lbLookIntoOtherNodes, int recursionLevel)
	{
	}

	/// <summary>
	/// process the buffer of light commands for this worker instance copies light data.
	/// </summary>
	private void ProcessLightOrders()
	{
		// Drains the order buffer: operation 2 is a new light source and 1 is a hole; any other
		// value is dequeued and dropped. Both handlers run with lbLookIntoNodes true, so their
		// floods may write neighbouring segments and flag no edges.
		while (maLightOrders.Count > 0)
		{
			LightOrder lOrder = maLightOrders.Dequeue();
			if (lOrder.operation == 2)
			{
				ProcessSourceOrder(lOrder,  true);
			}
			else if (lOrder.operation == 1)
			{
				ProcessHoleOrder(lOrder,  true);
			}
		}
	}
	/*
	 * This is temporary code, the lighting system will eventually work between
	 * segments within reach of eachother. This will setup a more properl light eventually.
	 */
	private void ProcessSourceOrder(LightOrder lOrder, bool lbLookIntoNodes)
	{
		// Starts a full-strength flood from the order's cube if it is a light cube not already at
		// 15 in its channel: torches use the torch channel, and the other light cubes use the lava
		// channel. Any other cube type does nothing.
		int lnIndex = (lOrder.y << 8) + (lOrder.z << 4) + lOrder.x;
		int lCube = targetSegment.maCubes[lnIndex];
		CubeData lData = targetSegment.maCubeData[lnIndex];
		if (lCube == eCubeTypes.Torch)
		{
			if (lData.mTorchLightLevel < 15)
			{
				StartFloodTorchlight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, 15, lbLookIntoNodes,  0);
			}
		}
		else
		{
			if (lData.mLavaLightLevel < 15)
			{
				// BlueLight is tested alone and the rest by a numeric range from GreenLight to
				// EmergencyLight, so this branch depends on the numeric order of those ids in
				// eCubeTypes.
				if (lCube == eCubeTypes.BlueLight)
				{
					StartFloodLavalight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, 15, lbLookIntoNodes,  0);
				}
				else if ((lCube >= eCubeTypes.GreenLight) && (lCube <= eCubeTypes.EmergencyLight))
				{
					StartFloodLavalight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, 15, lbLookIntoNodes,  0);
				}
			}
		}
	}
	/// <summary>
	/// Rebuilds light at one cube. All three channels are zeroed, full sunlight is dropped from the
	/// cube above if that cube holds 15, and then each of the six neighbours is offered as a
	/// source. Zeroing first matters, because FloodFillFromNeighbouringCube floods only when the
	/// neighbour's reduced level beats the level stored at the cube.
	/// </summary>
	private void ProcessHoleOrder(LightOrder lOrder, bool lbLookIntoNodes)
	{
		int lnIndex = (lOrder.y << 8) + (lOrder.z << 4) + lOrder.x;
		CubeData lData = targetSegment.maCubeData[lnIndex];
		lData.mSunLightLevel = 0;
		lData.mTorchLightLevel = 0;
		lData.mLavaLightLevel = 0;
		targetSegment.maCubeData[lnIndex] = lData;
		// For y = 15 this passes 16, which FloodFillSunlightDownwards reads from the bottom layer
		// of the upper segment.
		FloodFillSunlightDownwards (lOrder.x, lOrder.y + 1, lOrder.z, lbLookIntoNodes); // this should go over nodes
		// 48-space position of the order cube, so neighbours at local -1 or 16 land in the
		// adjacent slots. For example, local x 0 becomes 16, and 16 - 1 = 15 falls in slot 0 at
		// local x 15.
		int lnX = lOrder.x + 16;
		int lnY = lOrder.y + 16;
		int lnZ = lOrder.z + 16;
		ushort lnCube = targetSegment.maCubes[lnIndex];
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX + 1, lnY, lnZ, lbLookIntoNodes);
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX - 1, lnY, lnZ, lbLookIntoNodes);
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX, lnY, lnZ + 1, lbLookIntoNodes);
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX, lnY, lnZ - 1, lbLookIntoNodes);
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX, lnY + 1, lnZ, lbLookIntoNodes);
		FloodFillFromNeighbouringCube(lOrder, lnCube, lnX, lnY - 1, lnZ, lbLookIntoNodes);
	}
	/// <summary>
	/// Handles a cube whose light may have to be removed. The source queue is emptied, and each
	/// channel holding light at the cube is reset: sunlight at 15 through the downward reset, lower
	/// sunlight through FloodResetSun. Sources queued by those resets are then propagated, and
	/// finally sunlight from above and any light source at the cube itself are reapplied.
	/// </summary>
	private void ProcessBlockOrder(LightOrder lOrder, bool lbLookIntoNodes)
	{
		if (maLightSourceQueue.mNumElements > 0)
		{
			UnityEngine.Debug.Log ("Clearing out " + maLightSourceQueue.mNumElements + " lighting orders before processing");
		}
		// Sources left over from an earlier order are logged and discarded, so
		// PropagateLightSources sees only those queued by the resets below.
		maLightSourceQueue.Reset();
		int lnIndex = (lOrder.y << 8) + (lOrder.z << 4) + lOrder.x;
		CubeData lData = targetSegment.maCubeData[lnIndex];
		// this part removes the old lighting stuff
		if (lData.mSunLightLevel > 0)
		{
			if (lData.mSunLightLevel == 15)
			{
				FloodResetSunlightDownwards (lOrder.x, lOrder.y, lOrder.z, lbLookIntoNodes);
			}
			else
			{
				FloodResetSun (lOrder.x, lOrder.y, lOrder.z, lbLookIntoNodes, 0);
			}
		}
		if (lData.mTorchLightLevel > 0)
		{
			FloodResetTorch (lOrder.x, lOrder.y, lOrder.z, lbLookIntoNodes, 0);
		}
		if (lData.mLavaLightLevel > 0)
		{
			FloodResetLava (lOrder.x, lOrder.y, lOrder.z, lbLookIntoNodes, 0);
		}
		PropagateLightSources(lOrder, lbLookIntoNodes);
		// The refill from above runs after the resets, so a column cleared by them can take
		// sunlight again.
		FloodFillSunlightDownwards (lOrder.x, lOrder.y + 1, lOrder.z, lbLookIntoNodes); // this should go over nodes
		ProcessSourceOrder(lOrder,  lbLookIntoNodes);
	}
	/// <summary>
	/// this method is used to process holes left in the light when a cube is deleted.
	/// Done by checking the light level in neighbouring cubes, this can be done over nodes.
	/// </summary>
	private void FloodFillFromNeighbouringCube(LightOrder lOrder, ushort targetCube, int x, int y, int z, bool lbLookIntoNodes)
	{
		// Offers one neighbour, given in 48-space, as a light source for the order's cube. An
		// empty sunlit neighbour gives full sunlight, and an empty unlit one gives nothing. A
		// non-empty neighbour must be transparent or hollow and, unless it is the target,
		// reachable through lbLookIntoNodes. Each channel level is reduced by targetCube, the
		// order cube's type, and a flood starts only when the result beats the stored level.
		int sx = x >> 4;
		int sy = y >> 4;
		int sz = z >> 4;
		if (sx < 0 || sx > 2 || sy < 0 || sy > 2 || sz < 0 || sz > 2)
			return;
		int lx = x & 15;
		int ly = y & 15;
		int lz = z & 15;
		Segment lOtherSegment = parent.GetNeighbourSegment(sx, sy, sz);
		if (lOtherSegment == null)
			return;
		int lnIndex = (lOrder.y << 8) + (lOrder.z << 4) + lOrder.x;
		// lData is read once. The sunlight flood below may rewrite this cube, but the torch and
		// lava comparisons after it use other channels of the same copy.
		CubeData lData = targetSegment.maCubeData[lnIndex];
		if (lOtherSegment.mbIsEmpty)
		{
			if (lOtherSegment.mbSunLit)
			{
				byte br = 15;
				if (br > lData.mSunLightLevel)
				{
					StartFloodSunlight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, br, lbLookIntoNodes,  0);
				}
			}
		}
		else
		{
			if (lOtherSegment == targetSegment || lbLookIntoNodes)
			{
				ushort lCube = lOtherSegment.GetCubeNoChecking(lx, ly, lz);
				if (!CubeHelper.IsCubeTransparent(lCube) && !CubeHelper.IsCubeHollow(lCube))
				{
					return;
				}
				CubeData lOtherData = lOtherSegment.GetCubeDataNoChecking(lx, ly, lz);
				// Example: after ProcessHoleOrder has zeroed the cube, a neighbour at sunlight 12
				// gives br = GetReducedLightlevel(12, targetCube), and any br above 0 starts a
				// flood.
				byte br = CubeHelper.GetReducedLightlevel (lOtherData.mSunLightLevel, targetCube);
				if (br > lData.mSunLightLevel)
				{
					StartFloodSunlight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, br, lbLookIntoNodes,  0);
				}
				br = CubeHelper.GetReducedLightlevel (lOtherData.mTorchLightLevel, targetCube);
				if (br > lData.mTorchLightLevel)
				{
					StartFloodTorchlight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, br, lbLookIntoNodes,  0);
				}
				br = CubeHelper.GetReducedLightlevel (lOtherData.mLavaLightLevel, targetCube);
				if (br > lData.mLavaLightLevel)
				{
					StartFloodLavalight (targetSegment, lOrder.x, lOrder.y, lOrder.z, 1, 1, 1, br, lbLookIntoNodes,  0);
				}
			}
		}
	}
	// this method spreads environmental light sources (lava for example)
	private void PropagateLightSources(LightOrder lOrder, bool lbLookIntoNodes)
	{
		// Replays queued light sources. The count is taken before the loop, so only sources
		// present on entry are handled. Coordinates become cache-relative by subtracting
		// segmentCacheX, segmentCacheY and segmentCacheZ. A source is flooded only if its stored
		// level in its channel still equals the recorded brightness, so a source whose level has
		// since changed is skipped.
		RingBuffer<LightSource> buff = maLightSourceQueue;
		int bCount = buff.Count;
		for (int i = 0; i < bCount; i++)
		{
			LightSource lSource = buff.Dequeue();
			Segment lOtherSegment = parent.GetNeighbourSegmentLong(lSource.x, lSource.y, lSource.z);
			if (lOtherSegment == targetSegment || lbLookIntoNodes)
			{
				int index = lOtherSegment.GetIndex(lSource.x, lSource.y, lSource.z);
				CubeData lData = lOtherSegment.maCubeData[index];
				int lnX = (int)(lSource.x - parent.segmentCacheX);
				int lnY = (int)(lSource.y - parent.segmentCacheY);
				int lnZ = (int)(lSource.z - parent.segmentCacheZ);
              if (lSource.channel == LightSourceChannel.Sun && lData.mSunLightLevel == lSource.brightness)
              {
                  FloodFillSunlight(targetSegment, lnX, lnY, lnZ, lData.mSunLightLevel, lbLookIntoNodes, 0);
              }
              else if (lSource.channel == LightSourceChannel.Torch && lData.mTorchLightLevel == lSource.brightness)
              {
                  FloodFillTorchlight(targetSegment, lnX, lnY, lnZ, lData.mTorchLightLevel, lbLookIntoNodes, 0);
              }
              else if (lSource.channel == LightSourceChannel.Lava && lData.mLavaLightLevel == lSource.brightness)
              {
                  FloodFillLavalight(targetSegment, lnX, lnY, lnZ, lData.mLavaLightLevel, lbLookIntoNodes, 0);
              }
			}
		}
	}

	// a new entry point to the whole lighting process. Should be more simple.
	private void StartFloodSunlight(Segment segment, int x, int y, int z, int nx, int ny, int nz, byte brightness, bool lbLookIntoOtherNodes,  int recursionLevel)
	{
		// Sun-channel counterpart of StartFloodLavalight: an unconditional write at local
		// coordinates, edge flags when confined to the target, a shift by nx, ny and nz times 16,
		// and six neighbour offers at depth 1.
		int lnStartIndex = (y << 8) + (z << 4) + x;
		CubeData lnThisData = segment.maCubeData[lnStartIndex];
		lnThisData.mSunLightLevel = brightness;
		segment.maCubeData[lnStartIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if (z == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if (z == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if (x == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if (x == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if (y == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if (y == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		x += nx * 16;
		y += ny * 16;
		z += nz * 16;
		if (recursionLevel > 20)
		{
			throw new AssertException("Sunlight recursion failure");
		}
		try
		{
			FloodFillSunlightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillSunlightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillSunlightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillSunlightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillSunlightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillSunlightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// <summary>
	/// the x and y are presumed to be inside the current node.
	/// </summary>
	private void FloodFillSunlight(Segment segment, int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes,  int recursionLevel)
	{
		// Sun-channel counterpart of FloodFillLavalight. FloodFillSunlightDownwards calls it with
		// depth 0 for each cube of a column, so each of those cubes gets a fresh depth budget of
		// 20.
		int lnIndex = ((y & 15) << 8) + ((z & 15) << 4) + (x & 15);
		CubeData lnThisData = segment.maCubeData[lnIndex];
		lnThisData.mSunLightLevel = brightness;
		segment.maCubeData[lnIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if ((z & 15) == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if ((z & 15) == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if ((x & 15) == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if ((x & 15) == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if ((y & 15) == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if ((y & 15) == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		recursionLevel++;
		if (recursionLevel > 20)
		{
			throw new AssertException ("Sunlight recursion failure");
		}
		try
		{
			FloodFillSunlightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillSunlightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillSunlightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillSunlightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillSunlightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillSunlightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// this method passes the coordinate cube into its relevant segment before calling FloodFill
	private void FloodFillSunlightIntoCube(int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Routes a 48-space coordinate like FloodFillLavalightIntoCube, with one difference: an
		// empty sunlit segment is never entered, because its flag already stands for full
		// sunlight, and only an empty unlit one is populated.
		int sx = x >> 4;
		int sy = y >> 4;
		int sz = z >> 4;
		if (sx < 0 || sx > 2 || sy < 0 || sy > 2 || sz < 0 || sz > 2)
			return;
		int lx = x & 15;
		int ly = y & 15;
		int lz = z & 15;
        Segment neigbour = parent.GetNeighbourSegment(sx, sy, sz);
		if (neigbour == null)
			return;
		if (neigbour.mbIsEmpty)
		{
			if (neigbour.mbSunLit)
			{
				return;
			}
			neigbour.PopulateEmptySegment();
		}
		if (neigbour == targetSegment || lbLookIntoOtherNodes)
		{
			int lnCube = neigbour.GetCubeNoChecking(lx, ly, lz);
			int lnIndex = (ly << 8) + (lz << 4) + lx;
			CubeData lnOtherData = neigbour.maCubeData[lnIndex];
			byte br = CubeHelper.GetReducedLightlevel (brightness, lnCube);
			if (CubeHelper.IsCubeTransparent (lnCube) || CubeHelper.IsCubeHollow (lnCube))
			{
				// The strict test stops the flood at cubes that already hold at least the reduced
				// level.
				if (lnOtherData.mSunLightLevel < br)
				{
	                FloodFillSunlight(neigbour, x, y, z, br,  lbLookIntoOtherNodes,  recursionLevel);
				}
			}
		}
	}
	// fill full sunlight downwards from a cube
	private void FloodFillSunlightDownwards(int x, int y, int z, bool lbLookIntoNodes)
	{
		// Drops full sunlight down a column, starting below (x, y, z), when that position holds
		// 15. y = 16 means the cube just above the target, read from the y = 0 layer of slot
		// (1,2,1), and an empty sunlit segment there counts as 15. Each transparent cube below is
		// filled through FloodFillSunlight, so the light also spreads sideways, and the walk stops
		// at the first opaque cube.
		if (y == 16)
		{
			Segment lDown = parent.GetNeighbourSegment(1,2,1);
			if (lDown == null)
				return;
			if (lDown.mbIsEmpty)
			{
				if (!lDown.mbSunLit)
				{
					return;
				}
			}
			else
			{
				int lnIndex = (z << 4) + x;
				CubeData lData = lDown.maCubeData[lnIndex];
				if (lData.mSunLightLevel < 15)
				{
					return;
				}
			}
		}
		else
		{
			int lnIndex = (y << 8) + (z << 4) + x;
			CubeData lData = targetSegment.maCubeData[lnIndex];
			if (lData.mSunLightLevel < 15)
			{
				return;
			}
		}
		// For example, y = 16 starts at lY = 15, and a fully transparent column ends the loop with
		// lY = -1.
		int lY = y - 1;
		for (;lY >= 0; lY--)
		{
			int lnIndex = (lY << 8) + (z << 4) + x;
			ushort lCube = targetSegment.maCubes[lnIndex];
			if (!CubeHelper.IsCubeTransparent (lCube))
			{
				break;
			}
			// Adding 16 converts to 48-space so that FloodFillSunlightIntoCube can step into
			// neighbouring slots.
			FloodFillSunlight (targetSegment, (x + 16), (lY + 16), (z + 16), 15, lbLookIntoNodes, 0);
		}
		// Fix Bottom flag
		if (lY < 0)
		{
			// The column reached the bottom of the target. If no generated, undestroyed segment
			// lies below, the target flags its own bottom edge. Otherwise the lower segment loses
			// LIGHTTOP, so DoTopLight offers its top face for refilling.
			Segment below = parent.GetNeighbourSegment(1,0,1);
			if (below == null || !below.mbInitialGenerationComplete || below.mbDestroyed)
			{
				targetSegment.mnLightEdgeStatus |= LIGHTBOTTOM;
			}
			else
			{
				below.ClearLightStatus(LIGHTTOP);
			}
		}
	}
	//take away sunlight from given node area
	private void FloodResetSunlightDownwards(int x, int y, int z, bool lbLookIntoNodes)
	{
	}
	public void FloodResetSun(int x, int y, int z, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		return;
	}
	/// <summary>
	/// a new entry point to the whole lighting process. Should be more simple.
	/// the brightness value is the brightness of the final cube which will be a light-source cube.
	/// </summary>
	private void StartFloodTorchlight(Segment segment, int x, int y, int z, int nx, int ny, int nz, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Torch-channel counterpart of StartFloodSunlight, used by FillOwnLighting,
		// ProcessSourceOrder and FloodFillFromNeighbouringCube.
		int lnIndex = (y << 8) + (z << 4) + x;
		CubeData lnThisData = segment.maCubeData[lnIndex];
		lnThisData.mTorchLightLevel = brightness;
		segment.maCubeData[lnIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if (z == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if (z == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if (x == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if (x == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if (y == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if (y == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		x += nx * 16;
		y += ny * 16;
		z += nz * 16;
		if (recursionLevel > 20)
		{
			throw new AssertException("Sunlight recursion failure");
		}
		try
		{
			FloodFillTorchlightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillTorchlightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillTorchlightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillTorchlightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillTorchlightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
			FloodFillTorchlightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel + 1);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// <summary>
	/// the x and y are presumed to be inside the current node.
	/// </summary>
	private void FloodFillTorchlight(Segment segment, int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Torch-channel counterpart of FloodFillSunlight, with the same depth limit.
		// FillOneEdgeCube and PropagateLightSources also enter it directly.
		int lnIndex = ((y & 15) << 8) + ((z & 15) << 4) + (x & 15);
		CubeData lnThisData = segment.maCubeData[lnIndex];
		lnThisData.mTorchLightLevel = brightness;
		segment.maCubeData[lnIndex] = lnThisData;
		if (!lbLookIntoOtherNodes)
		{
			if ((z & 15) == 0)
            {
                segment.SetLightEdge(LIGHTNORTH);
            }
            if ((z & 15) == 15)
            {
                segment.SetLightEdge(LIGHTSOUTH);
            }
            if ((x & 15) == 0)
            {
                segment.SetLightEdge(LIGHTWEST);
            }
            if ((x & 15) == 15)
            {
                segment.SetLightEdge(LIGHTEAST);
            }
            if ((y & 15) == 0)
            {
                segment.SetLightEdge(LIGHTBOTTOM);
            }
            if ((y & 15) == 15)
            {
                segment.SetLightEdge(LIGHTTOP);
            }
		}
		recursionLevel++;
		if (recursionLevel > 20)
		{
			throw new AssertException ("Torchlight recursion failure");
		}
		try
		{
			FloodFillTorchlightIntoCube (x + 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillTorchlightIntoCube (x - 1, y, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillTorchlightIntoCube (x, y + 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillTorchlightIntoCube (x, y - 1, z, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillTorchlightIntoCube (x, y, z + 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
			FloodFillTorchlightIntoCube (x, y, z - 1, brightness, lbLookIntoOtherNodes,  recursionLevel);
		}
		catch (NullReferenceException ex1)
		{
		}
	}
	/// <summary>
	/// this method passes the coordinate cube into its relevant segment before calling FloodFillTorchlight
	/// </summary>
	private void FloodFillTorchlightIntoCube(int x, int y, int z, byte brightness, bool lbLookIntoOtherNodes, int recursionLevel)
	{
		// Same routing as FloodFillLavalightIntoCube: any empty segment reached is populated,
		// whether sunlit or not, before the torch level is compared.
		int sx = x >> 4;
		int sy = y >> 4;
		int sz = z >> 4;
		if (sx < 0 || sx > 2 || sy < 0 || sy > 2 || sz < 0 || sz > 2)
			return;
		int lx = x & 15;
		int ly = y & 15;
		int lz = z & 15;
		Segment lOtherSegment = parent.GetNeighbourSegment(sx, sy, sz);
		if (lOtherSegment == null)
			return;
		if (lOtherSegment.mbIsEmpty)
			lOtherSegment.PopulateEmptySegment();
		if (lOtherSegment == targetSegment || lbLookIntoOtherNodes)
		{
			int lCube = lOtherSegment.GetCubeNoChecking(lx, ly, lz);
			int lIndex = (ly << 8) + (lz << 4) + lx;
			CubeData lOtherData = lOtherSegment.maCubeData[lIndex];
			byte br = CubeHelper.GetReducedLightlevel (brightness, lCube);
			if (CubeHelper.IsCubeTransparent (lCube) || CubeHelper.IsCubeHollow (lCube))
			{
				if (lOtherData.mTorchLightLevel < br)
				{
					FloodFillTorchlight (lOtherSegment, x, y, z, br,  lbLookIntoOtherNodes,  recursionLevel);
				}
			}
		}
	}
	public void FloodResetTorch (int x, int y, int z, bool lbLookIntoOtherNodes, int recursionLevel)
	{
	}
}
