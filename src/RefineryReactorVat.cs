using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;

public class RefineryReactorVat : MachineEntity, PowerConsumerInterface
{
	public bool mbIsCenter;	// Is this is the center block of the multi-block
	public RefineryReactorVat mLinkedCenter;	//...or else it is a link to the center.
	public RefineryController mConnectedController;

	public VatState mVatState;
	public ControllerState mControllerState;

	public long mLinkX;
	public long mLinkY;
	public long mLinkZ;

	public long mControllerX;
	public long mControllerY;
	public long mControllerZ;

	public const ushort PLACEMENT_VALUE = 1;
	public static Material RefineryMaterial = null;
	bool mbLinkedToGO = false;

	public RefineryReactorVat(Segment segment
		, long x
		, long y
		, long z
		, ushort cube
		, byte flags
		, ushort lValue
		, bool loadFromDisk
	)
		: base(eSegmentEntity.RefineryReactorVat, SpawnableObjectEnum.RefineryReactorVat, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		if (!loadFromDisk)
		{
			mVatState = VatState.LookingForLink;
			mControllerState = ControllerState.Unconnected;
			CheckNeighbouringVats();
		}
		else
		{
			mVatState = VatState.ReacquiringLink;
			mControllerState = ControllerState.Unconnected;
		}

		mbNeedsUnityUpdate = true;	// Needs to link itself to a gameobject...
	}

	/// <summary>
	/// Decides whether this newly placed block completes a 3x3x3 vat and, if so, links it.
	/// vPositionGrid holds the candidate centers within one block of us; index k+1 maps offsets
	/// -1..1 to 0..2. Every non-vat block within two blocks clears every candidate center within
	/// one block of it, so a candidate survives only if its whole 3x3x3 cube is vat blocks.
	/// </summary>
	void CheckNeighbouringVats()
	{
		bool[,,] vPositionGrid = new bool[3,3,3];
		#region Initialise the grid
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					vPositionGrid[k+1,i+1,j+1] = true;
				}
			}
		}
		#endregion

		// This counter is incremented but never read by the layout choice below.
		int numUnlinkedVatBlocks = 1;

		// 3x3 grid contains 'false' for where the center block of a 3x1x3 vat can be located
		// Check for vat neighbours that are not linked (i.e. they are not linked to a similar center)
		for (int i = -2; i <= 2; i++)
		{
			for (int j = -2; j <= 2; j++)
			{
				for (int k = -2; k <= 2; k++)
				{
					if (k == 0 && i == 0 && j == 0) continue;	// Ignore center block (that's us)

					// Get the segment - if it doesn't exist or is not initialised, we can't build x_x
					Segment ct_Seg = WorldScript.instance.GetSegment(mnX + k, mnY + i, mnZ + j);
					// Any missing, ungenerated or destroyed segment in the 5x5x5 scan aborts the
					// whole check. Linking is simply not attempted until the area is loaded.
					if (ct_Seg == null || !ct_Seg.mbInitialGenerationComplete || ct_Seg.mbDestroyed) {
						return;
					}

					// Check if any of the blocks are vat blocks which are not already placed
					ushort ct_CubeValue = ct_Seg.GetCube(mnX + k, mnY + i, mnZ + j);
					bool ct_IsVat = false;
					if (ct_CubeValue == eCubeTypes.RefineryReactorVat) {
						RefineryReactorVat ct_VatBlock = ct_Seg.FetchEntity(eSegmentEntity.RefineryReactorVat, mnX + k, mnY + i, mnZ + j) as RefineryReactorVat;
						// A vat cube with no entity yet also aborts. Treating it as a non-vat
						// would wrongly clear candidates.
						if (ct_VatBlock == null) {
							return;
						} else if (ct_VatBlock.mVatState == VatState.LookingForLink) {
							// Blocks marked as vats that have no registered vat-links
							ct_IsVat = true;
							numUnlinkedVatBlocks ++;
						}
					}

					if (!ct_IsVat) {
						// If it is not a vat then all positions that would intersect the collision box of the 3x1x3 above that actual block are invalid
						// Vat positions we're checking are the 3x1x1 directly above ("in front", +z), and 1x3x1 directly above. This covers all
						// the positions the 3x1 can actually lie in without clipping (except impossible-to-fit 3x1x3)

						#region Only compare against where the center position "can" be, i.e. 3x1x1 vs 1x3x1
						for (int ny = -1; ny <= 1; ny ++) {
							for (int py = -1; py <= 1; py++) {									
								for (int nx = -1; nx <= 1; nx++) {
									int x = k + nx;
									int y = i + py;
									int z = j + ny;

									// Offsets outside -1..1 are candidate centers beyond the grid
									// and are skipped. For example, a blocker at k=2 clears only
									// centers at x offset 1.
									if (x < -1 || x > 1 || y < -1 || y > 1 || z < -1 || z > 1) continue;

									vPositionGrid[x + 1, y + 1, z + 1] = false;
								}
							}
						}
						#endregion
					}
				}
			}
		}

		// Count how many valid vat layouts there are (min one!)
		int numValidLayouts = 0;
		for (int i = -1; i <= 1; i++) {
			for (int j = -1; j <= 1; j++) {
				for (int k = -1; k <= 1; k++) {
					if (vPositionGrid[k + 1, i + 1, j + 1]) {
						numValidLayouts ++;
					}
				}
			}
		}

		if (numValidLayouts > 0) {
			Debug.Log("Found " + numValidLayouts + " valid vat link positions");
		}
		else {
			// No valid layouts, so no vat can be built
			return;
		}

		// Picks the first surviving center in i, j, k order, which is lowest y, then z, then x.
		// Several valid centers resolve by that order, not by any preference.
		for (int i = -1; i <= 1; i++) {
			for (int j = -1; j <= 1; j++) {
				for (int k = -1; k <= 1; k++) {
					if (vPositionGrid[k + 1, i + 1, j + 1]) {
						// Found the first valid layout, which is 3 blocks, so we can link the vat
						LinkVat(mnX + k, mnY + i, mnZ + j);
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Stores the chosen center on this block, then promotes the center. The center later claims
	/// all 26 sides in AcquireSides.
	/// </summary>
	void LinkVat(long centerX, long centerY, long centerZ)
	{
		// I need to link all my pieces up..
		RefineryReactorVat centerVat = null;

		mLinkX = centerX;
		mLinkY = centerY;
		mLinkZ = centerZ;

		// When this block is itself the chosen center, no lookup is needed.
		if (centerX == mnX && centerY == mnY && centerZ == mnZ)
		{
			centerVat = this;
		}
		else
		{
			// I'm not the center, so get our buddy
			Segment center_Seg = WorldScript.instance.GetSegment(centerX, centerY, centerZ);
			if (center_Seg == null || !center_Seg.mbInitialGenerationComplete || center_Seg.mbDestroyed)
			{
				return;
			}
			ushort center_CubeValue = center_Seg.GetCube(centerX, centerY, centerZ);
			if (center_CubeValue == eCubeTypes.RefineryReactorVat)
			{
				centerVat = center_Seg.FetchEntity(eSegmentEntity.RefineryReactorVat, centerX, centerY, centerZ) as RefineryReactorVat;
				if (centerVat == null)
				{
					// No entity?
					Debug.LogWarning("Failed to refind center vat entity? wut?");
					return;
				}
			}
			else
			{
				// No center exists?!
				Debug.LogWarning("Failed to refind center vat block? wut hut?");
				return;
			}
		}
		// Order matters. SetCenter marks the center Linked, and the next line overrides that with
		// ReacquiringLink so that its next low frequency update runs AcquireSides.
		centerVat.SetCenter();	// Connect links to the center.
		centerVat.mVatState = VatState.ReacquiringLink;	// Connect the sides to the links (they need be found again).
		// The controller search starts with stacked vats, then falls back to a direct controller
		// scan.
		centerVat.mControllerState = ControllerState.SearchForOtherConnectedVats;	// Now I need to find a way to connect to the controller - look at other vats first...
		centerVat.RequestLowFrequencyUpdates();
		Debug.Log("Reactor vat linked!");
	}

	void SetCenter()
	{
		mbIsCenter = true;
		mVatState = VatState.Linked;	// Center vats have no links..
		// A center stores zero link coordinates. Sides store the center's position.
		mLinkX = 0;
		mLinkY = 0;
		mLinkZ = 0;
		mSegment.RequestRegenerateGraphics();
		MarkDirtyDelayed();
	}

	// Called on the edges of the multiblock. We're linking ourself to the center.
	void SetSide(RefineryReactorVat centerVat)
	{
		mVatState = VatState.Linked;
		if (mLinkX != centerVat.mnX || mLinkY != centerVat.mnY || mLinkZ != centerVat.mnZ)
		{
			// We've changed links...
			MarkDirtyDelayed();
			mSegment.RequestRegenerateGraphics();
		}
		mLinkedCenter = centerVat;
		mLinkX = centerVat.mnX;
		mLinkY = centerVat.mnY;
		mLinkZ = centerVat.mnZ;

	}

	// Destroy all the modular bits that make us up - this takes care of both cases of deletion (side deleted, center deleted)
	void DeconstructVat(RefineryReactorVat deletedVatBlock)
	{
		for (int i = -1; i <= 1; i++) {
			for (int j = -1; j <= 1; j++) {
				for (int k = -1; k <= 1; k++) {
					long check_X = mnX + k;
					long check_Y = mnY + i;
					long check_Z = mnZ + j;
					if (k == 0 && i == 0 && j == 0) continue;	// Ignore position of the deleted vat block
					if (check_X == deletedVatBlock.mnX && check_Y == deletedVatBlock.mnY && check_Z == deletedVatBlock.mnZ) continue;	// Ignore position of deletedVatBlock given to function (this might not actually be to center one!)

					// Get the segment - if it doesn't exist or is not initialised, we can't do anything - corrupted vat
					Segment check_Seg = WorldScript.instance.GetSegment(check_X, check_Y, check_Z);
					// A missing segment stops the teardown partway. Blocks already converted stay
					// converted.
					if (check_Seg == null || !check_Seg.mbInitialGenerationComplete || check_Seg.mbDestroyed) {
						return;
					}

					// Check if any of the blocks are vat blocks which are not already placed
					ushort check_Value = check_Seg.GetCube(check_X, check_Y, check_Z);
					if (check_Value == 523) {
						RefineryReactorVat check_VatBlock = check_Seg.FetchEntity(eSegmentEntity.RefineryReactorVat, check_X, check_Y, check_Z) as RefineryReactorVat;
						if (check_VatBlock == null) {
							// Probably clients only being an ass
							Debug.LogWarning("Failed to refind a vat entity? wut?");
						} else {
							check_VatBlock.Deconstruct();
						}
					}
				}
			}
		}

		// Ensure we're not connected to anything anymore
		if (mConnectedController != null) {
			// Releases the controller before this center converts itself, so the controller no
			// longer holds a reference to a dismantled vat.
			mConnectedController.DropVat(this);
			mConnectedController = null;
		}

		// Deconstruct me only if we aren't the vat block that was deleted
		if (this != deletedVatBlock) {
			// Convert myself into a cube (and I'll be destroyed!)
			Deconstruct();
		}
	}

	/// <summary>
	/// Only a Linked block tears the vat down. Deconstruct sets Delinked before rebuilding, so
	/// blocks converted by the teardown fall into the Delinked branch and do not recurse.
	/// </summary>
	public override void OnDelete()
	{
		base.OnDelete();
		// Check if this was linked in a vat - only need refunding if linked could be destroyed by itself or deconstrukcted
		if (mVatState == VatState.Linked) {
			if (WorldScript.mbIsServer) {
				// Only the server spawns the refund, so clients do not duplicate the drop.
				ItemManager.DropNewCubeStack(600, PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			// Set before the teardown so that re-entry through this block's own deletion is
			// ignored.
			mVatState = VatState.Delinked;
			if (mbIsCenter) {
				// Remove linked vats since we are the center
				DeconstructVat(this);
			} else {
				// I'm not the center, so get our buddy center and kill the whole thing (we don't KNOW it's us)
				mLinkedCenter.DeconstructVat(this);
			}
		} else if (mVatState != VatState.Delinked) {
			Debug.LogWarning("Deleted vat while in state " + mVatState);
		}
	}

	// Convert back into raw blocks
	void Deconstruct()
	{
		mVatState = VatState.Delinked;
		// Replaces this block with cube 600 and placement value 1. That is exactly what
		// CheckRefineryReactorVat recognises as an unlinked vat piece, so the pieces can form a
		// vat again.
		WorldScript.instance.BuildFromEntity(mSegment, mnX, mnY, mnZ, 600, PLACEMENT_VALUE);
	}

	// Entities dont normally spawn gameobjects

	public override void SpawnGameObject()
	{
		// Link this with the spawnable game object
		mObjectType = SpawnableObjectEnum.RefineryReactorVat;

		// Only the center block will use the unity update loop - the others are linked graphically to the center block
		if (mbIsCenter)
		{
			// Side blocks spawn no gameobject. They are drawn as part of the center's object.
			base.SpawnGameObject();
			mbNeedsUnityUpdate = true;
		}
	}

	public override void DropGameObject()
	{
		base.DropGameObject();
		mbLinkedToGO = false;
	}

	// General per-vat-block update method checks for linked neighbour vat-blocks and estabilishes a multi-block structure if appropriate (i.e. all locations are correct vat-blocks)
	public override void LowFrequencyUpdate()
	{
		// Outside the transitional states the block turns off its own low frequency updates.
		// RequestLowFrequencyUpdates is what turns them back on.
		if (mVatState != VatState.ReacquiringLink &&
		    mControllerState != ControllerState.ReacquiringConnection && 
		    mControllerState != ControllerState.UpdateLinks && 
		    mControllerState != ControllerState.SearchForOtherConnectedVats && 
		    mControllerState != ControllerState.SearchForController) {
			// Allow a slower update for the vat block if we aren't in any state of flux
			mbNeedsLowFrequencyUpdate = false;
			return;
		}

		if (!mbIsCenter) {
			mbNeedsUnityUpdate = false;
		}

		// Relink ourself to the center (the corner is a type of link to the center)
		if (mVatState == VatState.ReacquiringLink) {
			AcquireSides ();
		}

		// Try and connect ourself to a refinery controller
		if (mControllerState == ControllerState.ReacquiringConnection) {
			AcquireController ();
		} else if (mControllerState == ControllerState.UpdateLinks) {
			UpdateControllerLinks ();
		} else if (mControllerState == ControllerState.SearchForOtherConnectedVats) {
			// We have found no controller, so now we need to try and connect to things nearby - look for directly above and below
			if (!SearchConnectedVats (mnX, mnY - 3, mnZ)) {
				return;
			}

			if (!SearchConnectedVats (mnX, mnY + 3, mnZ)) {
				return;
			}

			// A successful stacked hit has already moved the state to UpdateLinks. Only when both
			// checks found nothing does the search widen.
			if (mControllerState == ControllerState.SearchForOtherConnectedVats) {
				Debug.Log ("Found no vats above or below us");
				// No controller found above or below, so search for one in the neighbouring area
				mControllerState = ControllerState.SearchForController;
			}
		} else if (mControllerState == ControllerState.SearchForController) {
			SearchNeighbourController ();
		}
	}

	/// <summary>
	/// Run on the center. It claims all 26 neighbours as sides. A missing segment or entity returns
	/// before marking Linked, so the whole pass is retried later. A non-vat neighbour is only
	/// logged and does not stop linking.
	/// </summary>
	void AcquireSides()
	{
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					long x = mnX + k;
					long y = mnY + i;
					long z = mnZ + j;
					// Ignore center block (that's us) - C# style do nothing
					if (k == 0 && i == 0 && j == 0) {
						// Do nothing
					} else {
						Segment ct_Seg = AttemptGetSegment (x, y, z);
						if (ct_Seg == null) {
							return;
						}
						
						// Check if any of the blocks are vat blocks which are not already placed
						ushort ct_CubeValue = ct_Seg.GetCube (x, y, z);
						if (ct_CubeValue == eCubeTypes.RefineryReactorVat) {
							RefineryReactorVat ct_VatBlock = ct_Seg.FetchEntity (eSegmentEntity.RefineryReactorVat, x, y, z) as RefineryReactorVat;
							if (ct_VatBlock == null) {
								// No entity - refuse to do anything this frame!
								return;
							} else {
								if (ct_VatBlock.mVatState == VatState.Linked && ct_VatBlock.mLinkedCenter == this) {
									// Already linked with us, so nothing to do
								} else {
									ct_VatBlock.mVatState = VatState.Linked;
									ct_VatBlock.SetSide (this);
								}
							}
						} else {
							// Hmph, this doesn't look like a vat block
							Debug.LogWarning ("Found badly formed vat?");
						}
					}
				}
			}
		}

		Debug.Log("Refinery reactor vat linked!");
		mVatState = VatState.Linked;

		// If we haven't tried to connect to a controller yet, do a scan for unlinked controllers
		if (mControllerState == ControllerState.Unconnected) {
			// A fresh vat with no controller attempt yet releases extra segments with null.
			// Controller search is driven separately by mControllerState.
			DropExtraSegments (null);
		}
	}

	// Like for the controller reacquisition, partially registered/linked vats should try and pick up their connections again
	void AcquireController()
	{
		// Try and reacquire the connection to the controller
		RefineryController connectedController;
		// A false return means "not ready", so the state is kept and this retries. A true return
		// with null means no controller stands at the saved position.
		if (!SearchController(mControllerX, mControllerY, mControllerZ, out connectedController)) {
			return;
		}
		
		if (connectedController != null) {
			mConnectedController = connectedController;
			mControllerState = ControllerState.UpdateLinks;	// We should link up with the other vats
			mConnectedController.RegisterVat(this);
			Debug.Log ("Refinery reactor vat connected to controller! [load]");
		} else {
			// We couldn't do it, so this block is not going to be in a good state :(
			Debug.LogWarning("Reactor Vat acquiring controller failed!");
			mConnectedController = null;
			// Still runs UpdateControllerLinks so the sides are reset to Unconnected instead of
			// keeping a stale controller.
			mControllerState = ControllerState.UpdateLinks;	// Run an update to ensure other vats don't think they're connected
			mControllerX = mControllerY = mControllerZ = 0;
		}
	}

	/// <summary>
	/// Returns false only when the answer is not yet known: the segment is unavailable, or a
	/// controller cube has no entity. Returns true with null when the block is simply not a
	/// controller.
	/// </summary>
	bool SearchController(long x, long y, long z, out RefineryController controller)
	{	
		// Get the segment (around the center like this)
		Segment ct_Seg = AttemptGetSegment(x, y, z);
		if (ct_Seg == null) {
			controller = null;
			return false;
		}
		
		// Check this block is indeed a controller
		ushort ct_CubeValue = ct_Seg.GetCube(x, y, z);
		if (ct_CubeValue == eCubeTypes.RefineryController) {
			controller = ct_Seg.FetchEntity(eSegmentEntity.RefineryController, x, y, z) as RefineryController;
			if (controller == null) {
				// No entity
				return false;
			}
			return true;
		} else {
			controller = null;
			return true;
		}
	}

	/// <summary>
	/// Pushes this block's controller and coordinates to all 26 neighbours. Sides already Connected
	/// to the same controller are left alone to avoid needless saves. Any unavailable segment or
	/// entity returns early, leaving the state UpdateLinks for a retry.
	/// </summary>
	public void UpdateControllerLinks()
	{
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					long x = mnX + k;
					long y = mnY + i;
					long z = mnZ + j;
					// Ignore position of us - C# style do nothing
					if (k == 0 && i == 0 && j == 0) {
						// Do nothing
					} else {
						Segment vat_Seg = AttemptGetSegment(x, y, z);
						if (vat_Seg == null) {
							// Pointless to continue
							return;
						}

						ushort vat_cube = vat_Seg.GetCube(x, y, z);
						if (vat_cube == eCubeTypes.RefineryReactorVat) {
							// Got a vat - deal with it
							RefineryReactorVat vat_vat = vat_Seg.FetchEntity(eSegmentEntity.RefineryReactorVat, x, y, z) as RefineryReactorVat;
							if (vat_vat == null) {
								return;
							}

							// If the vat has already been given it's controller/is aware, don't do this stuff
							if (vat_vat.mControllerState == ControllerState.Connected && vat_vat.mConnectedController == mConnectedController) {
								// Do nothing
							} else {
								if (mConnectedController != null) {
									vat_vat.mConnectedController = mConnectedController;
								}
								else {
									vat_vat.mConnectedController = null;
								}
								vat_vat.mControllerX = mControllerX;
								vat_vat.mControllerY = mControllerY;
								vat_vat.mControllerZ = mControllerZ;
								vat_vat.MarkDirtyDelayed();

								// Set state - do we need to reaquire again, or are we done?
								if (mConnectedController != null) {
									vat_vat.mControllerState = ControllerState.Connected;
								} else {
									vat_vat.mControllerState = ControllerState.Unconnected;
								}
							}
						} else {
							// Got a problem - this position should hold a vat block
							UnityEngine.Debug.LogWarning("Found non-vat block in vat?");
						}
					}
				}
			}
		}

		// Check for connection, extra segement stuff
		if (mConnectedController != null) {
			mControllerState = ControllerState.Connected;
			DropExtraSegments (mConnectedController.mSegment);
		} else {
			mControllerState = ControllerState.Unconnected;
			DropExtraSegments (null);
		}
		MarkDirtyDelayed();
	}

	/// <summary>
	/// Returns false only for a not-ready segment or entity. Returns true in every other case,
	/// whether or not a connected vat was found; success is signalled by mControllerState becoming
	/// UpdateLinks.
	/// </summary>
	public bool SearchConnectedVats(long x, long y, long z)
	{	
		// Get the segment (around the center like this)
		Segment ct_Seg = AttemptGetSegment(x, y, z);
		if (ct_Seg == null) {
			return false;
		}
		
		// Check this block is indeed a vat
		ushort ct_CubeValue = ct_Seg.GetCube(x, y, z);
		if (ct_CubeValue == eCubeTypes.RefineryReactorVat) {
			RefineryReactorVat neighbourReactor = ct_Seg.FetchEntity(eSegmentEntity.RefineryReactorVat, x, y, z) as RefineryReactorVat;
			if (neighbourReactor == null) {
				return false;
			}
			// Only a fully linked and connected neighbour is borrowed from, so half-built stacks
			// do not pass on a missing controller.
			if (neighbourReactor.mVatState == VatState.Linked && neighbourReactor.mControllerState == ControllerState.Connected) {
				mConnectedController = neighbourReactor.mConnectedController;
				mConnectedController.RegisterVat(this);
				mControllerX = neighbourReactor.mConnectedController.mnX;
				mControllerY = neighbourReactor.mConnectedController.mnY;
				mControllerZ = neighbourReactor.mConnectedController.mnZ;
				mControllerState = ControllerState.UpdateLinks;
				Debug.Log ("Refinery reactor vat connected to controller! [stacked]");
			}
		}
		return true;
	}

	/// <summary>
	/// Scans the shell at distance two around the center: faces only, with no edges or corners.
	/// That is 6 faces times 9 positions = 54 spots, the blocks touching the outside of the 3x3x3.
	/// The first controller found in loop order wins.
	/// </summary>
	void SearchNeighbourController()
	{
		for (int i = -2; i <= 2; i++)
		{
			for (int j = -2; j <= 2; j++)
			{
				for (int k = -2; k <= 2; k++)
				{
					int absK = Mathf.Abs(k);
					int absI = Mathf.Abs(i);
					int absJ = Mathf.Abs(j);
					// Ignore center block (that's us) - C# style do nothing
					if (absK < 2 && absI < 2 && absJ < 2) {
						// Do nothing
					} else if (absK == 2 && (absI == 2 || absJ == 2)) {
						// Do nothing, corners idiots
					} else if (absI == 2 && (absK == 2 || absJ == 2)) {
						// Do nothing, corners idiots
					} else if (absJ == 2 && (absK == 2 || absI == 2)) {
						// Do nothing, corners idiots
					} else {
						RefineryController ct_BestMatch;
						if (!SearchController(mnX + k, mnY + i, mnZ + j, out ct_BestMatch)) {
							// A not-ready position abandons the whole scan with the state
							// unchanged, so it is retried rather than reported as a failure.
							return;
						}
	
						if (ct_BestMatch != null) {
							mConnectedController = ct_BestMatch;
							mConnectedController.RegisterVat(this);	// Register with the controller
							mControllerX = ct_BestMatch.mnX;
							mControllerY = ct_BestMatch.mnY;
							mControllerZ = ct_BestMatch.mnZ;
							mControllerState = ControllerState.UpdateLinks;
							Debug.Log ("Refinery reactor vat connected to controller! [direct]");
							return;
						} 
					}
				}
			}
		}
			
		// Failure - no controller found!
		mControllerState = ControllerState.Unconnected;
	}
	
	/// <summary>
	/// Turning the flag on is not enough by itself. The segment must also be flagged and queued, or
	/// the update never runs.
	/// </summary>
	private void RequestLowFrequencyUpdates()
	{
		if (!mbNeedsLowFrequencyUpdate)
		{
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!mSegment.mbIsQueuedForUpdate)
				WorldScript.instance.mSegmentUpdater.AddSegment(mSegment);
		}
	}

	public enum ControllerState
	{
		Unconnected,
		SearchForOtherConnectedVats,
		SearchForController,
		Connected,
		ReacquiringConnection,
		UpdateLinks
	}

	// Only this, which will be the center of the whole thing, is connected to a controller
	// Corners and other sides are linked with their present block via special tags
	public void SetController(RefineryController controller)
	{
		if (!mbIsCenter) {
			Debug.LogWarning("Refinery reactor vat: SetController called on a side block!");
		}

		if (controller != null)
		{
			if (mConnectedController == controller)
				return;
			mConnectedController = controller;
			mControllerX = controller.mnX;
			mControllerY = controller.mnY;
			mControllerZ = controller.mnZ;
		}
		else
		{
			mConnectedController = null;
			mControllerX = mControllerY = mControllerZ = 0;
		}

		MarkDirtyDelayed();
		RequestLowFrequencyUpdates();
		mControllerState = ControllerState.UpdateLinks;
	}

	public override bool ShouldSave()
	{
		return true;
	}

	/// <summary>
	/// The field order here must match Read exactly. Each block writes a bool followed by six
	/// longs.
	/// </summary>
	public override void Write(BinaryWriter writer)
	{		
		writer.Write(mbIsCenter);

		writer.Write(mLinkX);
		writer.Write(mLinkY);
		writer.Write(mLinkZ);

		writer.Write(mControllerX);
		writer.Write(mControllerY);
		writer.Write(mControllerZ);
	}

	public override void Read(BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean();

		mLinkX = reader.ReadInt64();
		mLinkY = reader.ReadInt64();
		mLinkZ = reader.ReadInt64();

		mControllerX = reader.ReadInt64();
		mControllerY = reader.ReadInt64();
		mControllerZ = reader.ReadInt64();

		// Loading always drops back to ReacquiringLink, so links are rebuilt from live neighbours
		// once the world is loaded rather than trusted from disk.
		mVatState = VatState.ReacquiringLink;	// Don't wanna link up till we're sure everything else was loaded

		// Only the center drives relinking, so only it asks for low frequency updates here. Sides
		// are relinked by the center's AcquireSides.
		if (mbIsCenter) {
			RequestLowFrequencyUpdates();
		}

		// A saved controller X of zero is read as no controller, the same zero that SetController
		// and AcquireController write when disconnecting. A controller that really sits at X zero
		// would not be reacquired after load.
		if (mControllerX != 0) {
			mControllerState = ControllerState.ReacquiringConnection;
		}
	}

	public override bool ShouldNetworkUpdate()
	{
		return true;
	}

	public enum VatState
	{
		LookingForLink,
		ReacquiringLink,
		Linked,
		Delinked
	}

	// Called when a vat is placed, this checks the surrounding area for valid spots for a 3x1x3 (i.e. it's center cube)
	public static void CheckRefineryReactorVat(WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		// Grid to check vat placement location against
		bool[,,] vPositionGrid = new bool[3,3,3];
		#region Initialise the grid
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				for (int k = -1; k <= 1; k++)
				{
					vPositionGrid[k + 1,i + 1,j + 1] = true;
				}
			}
		}
		#endregion
		
		// 3x3 grid contains 'false' for where the center block of a 3x1x3 vat can be located
		// Check for vat neighbours that are not linked (i.e. they are not linked to a similar center)
		for (int i = -2; i <= 2; i++)
		{
			for (int j = -2; j <= 2; j++)
			{
				for (int k = -2; k <= 2; k++)
				{
					if (k == 0 && i == 0 && j == 0)
						continue;	// Ignore center block (that's us)

					// Get the segment - if it doesn't exist or is not initialised, we can't build
					Segment ct_Seg = frustrum.GetSegment(lastX + k, lastY + i, lastZ + j);
					if (ct_Seg == null || !ct_Seg.mbInitialGenerationComplete || ct_Seg.mbDestroyed) {
						return;
					}
					
					// Check if any of the blocks are vat blocks which are not already placed
					ushort ct_CubeValue = ct_Seg.GetCube(lastX + k, lastY + i, lastZ + j);
					bool ct_IsVat = false;
					if (ct_CubeValue == eCubeTypes.MachinePlacementBlock) {
						ushort ct_PlacementValue = ct_Seg.GetCubeData(lastX + k, lastY + i, lastZ + j).mValue;
						if (ct_PlacementValue == 1) {
							// Blocks marked as vats that have no registered vat-links
							ct_IsVat = true;
						}
					}

					if (!ct_IsVat) {
						// If it is not a vat then all positions that would intersect the collision box of the 3x1x3 above that actual block are invalid
						// Vat positions we're checking are the 3x1x1 directly above ("in front", +z), and 1x3x1 directly above. This covers all
						// the positions the 3x1 can actually lie in without clipping (except impossible-to-fit 3x1x3)

						#region Only compare against where the center position "can" be, i.e. 3x1x1 vs 1x3x1
						for (int ny = -1; ny <= 1; ny ++) {
							for (int py = -1; py <= 1; py++) {									
								for (int nx = -1; nx <= 1; nx++) {
									int x = k + nx;
									int y = i + py;
									int z = j + ny;

									if (x < -1 || x > 1 || y < -1 || y > 1 || z < -1 || z > 1) continue;

									vPositionGrid[x + 1, y + 1, z + 1] = false;
								}
							}
						}
						#endregion
					}
				}
			}
		}

		// Count how many valid vat layouts there are (min one!)
		int numValidLayouts = 0;
		for (int i = -1; i <= 1; i++) {
			for (int j = -1; j <= 1; j++) {
				for (int k = -1; k <= 1; k++) {
					if (vPositionGrid[k + 1, i + 1, j + 1]) {
						numValidLayouts ++;
					}
				}
			}
		}
		
		// There is no zero-layout guard here. If no candidate survives, the loop below finds
		// nothing and no vat is built.
		UnityEngine.Debug.Log("Found " + numValidLayouts + " valid vat positions");
		
		for (int i = -1; i <= 1; i++) {
			for (int j = -1; j <= 1; j++) {
				for (int k = -1; k <= 1; k++) {
					if (vPositionGrid[k + 1, i + 1, j + 1]) {
						// Found the first valid layout, which is 3 blocks, so we can create a vat
						BuildVat(frustrum, lastX + k, lastY + i, lastZ + j);
						return;
					}
				}
			}
		}
	}

	// Don't bother returning anything right now, just build all the vat pieces in the given arrangement
	public static void BuildVat(WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		// Every touched segment is processed between BeginProcessing and EndProcessing. The set
		// makes sure each segment is begun once, and the finally block ends them all even when a
		// missing segment returns partway through. In that case some cubes may already be built.
		HashSet<Segment> ct_Segments = new HashSet<Segment>();
		try
		{
			// Research is granted to the local player before building, so it is granted even if
			// the build stops early.
			WorldScript.mLocalPlayer.mResearch.GiveResearch(eCubeTypes.RefineryReactorVat, 0);
			for (int i = -1; i <= 1; i++) {
				for (int j = -1; j <= 1; j++) {
					for (int k = -1; k <= 1; k++) {
						// Get the segment - if it doesn't exist or is not initialised, we can't build
						Segment ct_Seg = frustrum.GetSegment(centerX + k, centerY + i, centerZ + j);
						if (ct_Seg == null || !ct_Seg.mbInitialGenerationComplete || ct_Seg.mbDestroyed) {
							return;
						}
						if (!ct_Segments.Contains(ct_Seg)) {
							ct_Segments.Add(ct_Seg);
							ct_Seg.BeginProcessing();
						}
						// Each of the 27 cubes is rebuilt as the vat cube with value 0. The new
						// entities then start in LookingForLink and run CheckNeighbouringVats
						// themselves.
						frustrum.Build(ct_Seg, centerX + k, centerY + i, centerZ + j, 523, 0);
					}
				}
			}
		}
		finally
		{
			foreach (Segment segment in ct_Segments)
			{
				segment.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}
	}

	/// <summary>
	/// Done in UnityUpdate because the wrapper's gameobject may not exist yet. It returns and
	/// retries each frame until it does, then swaps the material once.
	/// </summary>
	public override void UnityUpdate()
	{
		// The center of the structure links to the gameobject
		if (mbIsCenter && !mbLinkedToGO)
		{
			if (mWrapper == null) {
				return;
			} else if (mWrapper.mGameObjectList == null) {
				UnityEngine.Debug.Log("Vat has no mGameObjectList list?");
				return;
			} else if (mWrapper.mGameObjectList[0] == null) {
				UnityEngine.Debug.Log("Vat has no mGameObjectList at [0]?");
				return;
			}

			// Load the material if required
			if (RefineryMaterial == null) {
				RefineryMaterial = Resources.Load("MultiBlockTextures/Biomass Vat Controller Diffuse") as Material;
			}

			// Lets find the bit of the gameobject we want to retexture...
			Transform gameObjectTransform = mWrapper.mGameObjectList[0].transform;
			
			// Assumes the spawned object has a child with this name and a Renderer on it. If not,
			// the following line throws.
			Transform foundTransform = gameObjectTransform.Search("Biomass Vat");
			
			foundTransform.GetComponent<Renderer>().material = RefineryMaterial;
			
			mbLinkedToGO = true;	// This prevents us from reloading gameobject stuff

			mbNeedsUnityUpdate = false;	// Don't need to check for gameobjects anymore!
		}
	}

	/// <summary>
	/// Power calls are forwarded to the controller, so any block of the vat can act as the power
	/// connection point. Without a controller the vat reports zero capacity and refuses power.
	/// </summary>
	public float GetRemainingPowerCapacity()
	{
		if (mConnectedController == null) {
			return 0;
		}

		return mConnectedController.GetRemainingPowerCapacity();
	}
	
	public float GetMaximumDeliveryRate()
	{
		if (mConnectedController == null) {
			return 0;
		}
		
		return mConnectedController.GetMaximumDeliveryRate();
	}
	
	public float GetMaxPower()
	{
		if (mConnectedController == null) {
			return 0;
		}
		
		return mConnectedController.GetMaxPower();
	}

	public bool DeliverPower(float amount)
	{
		if (mConnectedController == null) {
			return false;
		}
		
		return mConnectedController.DeliverPower(amount);
	}
	
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return mConnectedController != null && mConnectedController.WantsPowerFromEntity(entity);
	}

	public override HoloMachineEntity CreateHolobaseEntity(Holobase holobase)
	{
		var creationParams = new HolobaseEntityCreationParameters(this);
		var visParams = creationParams.AddVisualisation(holobase.mPreviewCube);
		visParams.Color = Color.green;
		return holobase.CreateHolobaseEntity(creationParams);
	}
}
