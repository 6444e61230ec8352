using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;

public class Solar_MK2 : MachineEntity
{
	public const ushort PLACEMENT_VALUE = 8;
	public const ushort COMPONENT_VALUE = 0;
	public const ushort CENTER_VALUE = 1;
	public const string SHORT_NAME = "SOLAR_MK2";
	public const ushort CUBE_TYPE = eCubeTypes.SolarPanel_MK2;
	public const SpawnableObjectEnum SPAWNABLE_OBJECT = SpawnableObjectEnum.SolarPanel_T2;
	public const eSegmentEntity SEGMENT_ENTITY = eSegmentEntity.SolarPanel_MK2;
	public bool mbIsCenter = false;
	public Solar_MK2 mLinkedCenter = null;
	public MachineEntity.MBMState mMBMState;
	public long mLinkX = 0;
	public long mLinkY = 0;
	public long mLinkZ = 0;
	public List<PowerConsumerInterface> mAttachedPCI = new List<PowerConsumerInterface>();
	public int mnCurrentSide = 0;
	public int mnCurrentSideIndex = 0;
	private int mnInventoryRoundRobinPosition = 0;
	public float mrRemainingCapacity = 0f;
	public float mrNormalisedPower = 0f;
	public float mrCurrentPower = 0f;
	public bool mbCheckedSolar = false;
	public int mnSolarCheckLength = 0;
	public bool mbSolarBlocked = false;
	public bool mbCollecting = false;
	private float mrSparePowerCapacity = 0f;
	public float mrCurrentPPS;
	private int mnUpdates;
	public bool mbPlacedIllegally = false;
	private bool mbSweepIllegal;
	public string FriendlyState = "Unknown state!";
	public float mrMaxPower = 1500f;
	public float mrMaxTransferRate = 100000f;
	private float mrSolarEfficiency = 18f;
	private float mrSolarRateScalar = 9f;
	private float mrPowerGenerationScalar = 1f;
	
	public Solar_MK2 (Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue, bool loadFromDisk) : base (eSegmentEntity.SolarPanel_MK2, SpawnableObjectEnum.SolarPanel_T2, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mMBMState = MachineEntity.MBMState.WaitingForLink;
		if (lValue == CENTER_VALUE) {
			mbIsCenter = true;
			mMBMState = MachineEntity.MBMState.ReacquiringLink;
			// Only the centre asks for low frequency updates. Component blocks never run the power
			// or sky logic.
			RequestLowFrequencyUpdates();
			mbNeedsUnityUpdate = true;
			mbCheckedSolar = false;
			if (DifficultySettings.mbEasyPower) {
				mrPowerGenerationScalar *= 2.5f;
			}
			if (DifficultySettings.mbRushMode) {
				mrPowerGenerationScalar *= 3.5f;
			}

			Achievements.UnlockAchievementDelayed (Achievements.eAchievements.ePraisetheSun);
		}
	}
	
	private static int MB_X = 3;
	private static int MB_Y = 1;
	private static int MB_Z = 3;
	
	/// <summary>
	/// With MB_X = 3, MB_MIN_X = -(3 / 2) = -1 and MB_MAX_X = 1, so offsets run -1..1 around the
	/// centre. With MB_Y = 1 the Y range is just 0.
	/// </summary>
	private static int MB_MIN_X = -(MB_X / 2);
	private static int MB_MIN_Y = -(MB_Y / 2);
	private static int MB_MIN_Z = -(MB_Z / 2);
	
	private static int MB_MAX_X = -MB_MIN_X;
	private static int MB_MAX_Y = -MB_MIN_Y;
	private static int MB_MAX_Z = -MB_MIN_Z;

	/// <summary>
	/// Outer extent 2 is the farthest a block can sit from the last placed block and still share a
	/// 3-wide footprint with it. For X that is the last block at one edge and the other edge at +2.
	/// </summary>
	private static int MB_OUTER_X = MB_MAX_X * 2;
	private static int MB_OUTER_Y = MB_MAX_Y * 2;
	private static int MB_OUTER_Z = MB_MAX_Z * 2;
	
	private void DeconstructMachineFromCentre (Solar_MK2 deletedBlock)
	{
		// We're gonna do it! We're gonna deconstruct the whole thing...
		Debug.LogWarning ("Deconstructing SOLAR_MK2 into placement blocks");
		
		for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++) {
			for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++) {
				for (int x = MB_MIN_X; x <= MB_MAX_X; x++) {
					long blockX = mnX + x;
					long blockY = mnY + y;
					long blockZ = mnZ + z;
					
					if ((x == 0) && (y == 0) && (z == 0)) {
						// We know this is this!
						continue;
					}
					
					// The block being deleted is skipped, because OnDelete is already removing it.
					if ((deletedBlock != null) && (blockX == deletedBlock.mnX) && (blockY == deletedBlock.mnY) && (blockZ == deletedBlock.mnZ)) {
						// We know this is this!
						continue;
					}
					
					Segment s = WorldScript.instance.GetSegment (blockX, blockY, blockZ);
					// The state stays Delinking, and the centre's LowFrequencyUpdate calls this
					// again with null, redoing the whole square. Blocks already turned back are no
					// longer CUBE_TYPE, so the retry skips them.
					if (s == null || s.mbInitialGenerationComplete == false || s.mbDestroyed) {
						// We just have to complete this work at a later time, when we can fully access the world!
						mMBMState = MachineEntity.MBMState.Delinking;
						RequestLowFrequencyUpdates ();
						return;
					}
					
					ushort cube = s.GetCube (blockX, blockY, blockZ);
					
					if (cube == CUBE_TYPE) {
						// Another MK2 Solar block
						
						Solar_MK2 solar = s.FetchEntity (SEGMENT_ENTITY, blockX, blockY, blockZ) as Solar_MK2;
						if (solar == null) {
							Debug.LogWarning ("Failed to refind a SOLAR_MK2 entity? wut?");
						} else {
							solar.DeconstructSingleBlock ();
						}
					}
				}
			}
		}
		
		// ok, deconstruct ourselves!
		if (this != deletedBlock) {
			DeconstructSingleBlock ();
		}
	}
	
	private void DeconstructSingleBlock ()
	{
		// Set our entity back to a piece of construction
		mMBMState = MachineEntity.MBMState.Delinked;
		// Deconstruct this block!
		WorldScript.instance.BuildFromEntity (mSegment, mnX, mnY, mnZ, 600, PLACEMENT_VALUE);
	}
	
	private void LinkMultiBlockMachine ()
	{
		for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++) {
			for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++) {
				for (int x = MB_MIN_X; x <= MB_MAX_X; x++) {
					long blockX = mnX + x;
					long blockY = mnY + y;
					long blockZ = mnZ + z;
					
					
					if ((x == 0) && (y == 0) && (z == 0)) {
						// We know this is us!
						continue;
					}
					
					Segment s = AttemptGetSegment (blockX, blockY, blockZ);
					if (s == null) {
						// Returning here leaves the state at ReacquiringLink, so the next low
						// frequency update tries the link again.
						return;
					}
					
					ushort cube = s.GetCube (blockX, blockY, blockZ);
					
					if (cube == CUBE_TYPE) {
						// Another MK2 Solar block
						
						Solar_MK2 solar = s.FetchEntity (SEGMENT_ENTITY, blockX, blockY, blockZ) as Solar_MK2;
						if (solar == null) {
							return;
						}
						
						// Blocks already linked to this centre are left alone, so repeated calls
						// do not mark them dirty again.
						if ((solar.mMBMState == MachineEntity.MBMState.Linked) && (solar.mLinkedCenter == this)) {
							// Skip - we're already all linked together
							continue;
						}
						
						solar.mMBMState = MachineEntity.MBMState.Linked;
						solar.AttachToCentreBlock (this);

					} else {
						// A non-matching cube is only logged, and linking still completes for the
						// rest.
						Debug.LogWarning ("Found badly formed SOLAR_MK2?");
					}
				}
			}
		}

		Debug.Log ("SOLAR_MK2 successfully linked to all sides!");
		ContructionFinished ();
		DropExtraSegments (null);
	}
	
	private void ContructionFinished ()
	{
		FriendlyState = "SOLAR_MK2 Constructed!";
		mMBMState = MachineEntity.MBMState.Linked;

		mSegment.RequestRegenerateGraphics ();

		MarkDirtyDelayed ();
	}
	
	private void AttachToCentreBlock (Solar_MK2 centerBlock)
	{
		if (centerBlock == null) {
			Debug.LogError ("Error, can't set side - requested centre is null!");
		}

		mMBMState = MachineEntity.MBMState.Linked;

		// Saving and redrawing happen only when the centre differs.
		if (mLinkX != centerBlock.mnX || mLinkY != centerBlock.mnY || mLinkZ != centerBlock.mnZ) {
			MarkDirtyDelayed ();
			mSegment.RequestRegenerateGraphics ();
		}

		mLinkedCenter = centerBlock;
		mLinkX = centerBlock.mnX;
		mLinkY = centerBlock.mnY;
		mLinkZ = centerBlock.mnZ;
	}
	
	private static int GetExtents (int x, int y, int z, long lastX, long lastY, long lastZ, WorldFrustrum frustrum)
	{
		long checkX = lastX;
		long checkY = lastY;
		long checkZ = lastZ;
		int done = 0;
		// Each direction stops after 100 matching blocks, so one span is at most 201.
		for (int i = 0; i < 100; ++i) {
			checkX += x;
			checkY += y;
			checkZ += z;

			if (IsCubeThisMachine (checkX, checkY, checkZ, frustrum)) {
				++done;
			} else {
				break;
			}
		}

		return done;
	}

	private static bool IsCubeThisMachine (long checkX, long checkY, long checkZ, WorldFrustrum frustrum)
	{
		Segment s = frustrum.GetSegment (checkX, checkY, checkZ);
		if (s == null || s.mbInitialGenerationComplete == false || s.mbDestroyed) {
			return false;
		}
		
		ushort cube = s.GetCube (checkX, checkY, checkZ);
		if (cube != eCubeTypes.MachinePlacementBlock) {
			return false;
		}
		
		ushort value = s.GetCubeData (checkX, checkY, checkZ).mValue;
		if (value != PLACEMENT_VALUE) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// Checks for any completed machine.
	/// </summary>
	/// <param name="frustrum">World Frustrum</param>
	/// <param name="lastX">Last placed X coordinate</param>
	/// <param name="lastY">Last placed Y coordinate</param>
	/// <param name="lastZ">Last placed Z coordinate</param>
	public static void CheckForCompletedMachine (WorldFrustrum frustrum, long lastX, long lastY, long lastZ)
	{
		if ((-MB_MIN_X + MB_MAX_X + 1) != MB_X) {
			Debug.LogError ("Error, X is configured wrongly");
		}
		if ((-MB_MIN_Y + MB_MAX_Y + 1) != MB_Y) {
			Debug.LogError ("Error, Y is configured wrongly");
		}
		if ((-MB_MIN_Z + MB_MAX_Z + 1) != MB_Z) {
			Debug.LogError ("Error, Z is configured wrongly");
		}
		
		/*  The idea here is that instead of searching through all of the possible spaces for this,
         *  when we place a new mbOE, we should only look in each axis, to determine how wide and tall
         *  the mbOE has to be, in order for it to be big enough to fit our machine.
         *  
         *  If it's big enough, then we test all the possibilities for position, to find
         *  where the machine would *fit*
         */
		
		// Find X Span
		int x = GetExtents (-1, 0, 0, lastX, lastY, lastZ, frustrum);
		x += GetExtents (1, 0, 0, lastX, lastY, lastZ, frustrum);
		// The span includes the placed block itself. For example, 1 matching block to the left
		// plus 1 to the right plus 1 gives 3, which just fits MB_X.
		x++;
		
		if (MB_X > x) {
			Debug.LogWarning ("SOLAR_MK2 isn't big enough along X(" + x + ")");
			return;
		}
		
		// Find Y Span
		int y = GetExtents (0, -1, 0, lastX, lastY, lastZ, frustrum);
		y += GetExtents (0, 1, 0, lastX, lastY, lastZ, frustrum);
		y++;
		
		if (MB_Y > y) {
			Debug.LogWarning ("SOLAR_MK2 isn't big enough along Y(" + y + ")");
			return;
		}
		
		// Find Z Span
		int z = GetExtents (0, 0, -1, lastX, lastY, lastZ, frustrum);
		z += GetExtents (0, 0, 1, lastX, lastY, lastZ, frustrum);
		z++;
		
		if (MB_Z > z) {
			Debug.LogWarning ("SOLAR_MK2 isn't big enough along Z(" + z + ")");
			return;
		}
		
		// If we got here, then we think we *may* have space for the machine to be valid
		Debug.LogWarning ("SOLAR_MK2 is detecting test span of " + x + ":" + y + ":" + z);
		
		// Let's find ALL the spaces that could be free for us
		bool[,,] freeSpots = new bool[MB_X, MB_Y, MB_Z];
		
		// Set everything to true
		for (int tY = MB_MIN_Y; tY <= MB_MAX_Y; tY++) {
			for (int tZ = MB_MIN_Z; tZ <= MB_MAX_Z; tZ++) {
				for (int tX = MB_MIN_X; tX <= MB_MAX_X; tX++) {
					freeSpots [tX + MB_MAX_X, tY + MB_MAX_Y, tZ + MB_MAX_Z] = true;
				}
			}
		}

		// We then scan the OUTSIDE of the machine, looking for placement blocks, and "blanking"
		// the spaces where anything else overlaps with a potential machine position with [FALSE]
		for (int sY = -MB_OUTER_Y; sY <= MB_OUTER_Y; sY++) {
			for (int sZ = -MB_OUTER_Z; sZ <= MB_OUTER_Z; sZ++) {
				for (int sX = -MB_OUTER_X; sX <= MB_OUTER_X; sX++) {
					if ((sX == 0) && (sY == 0) && (sZ == 0))
						continue;
					
					// Get the segment and ensure it's good for
					// read/write
					Segment s = frustrum.GetSegment (lastX + sX, lastY + sY, lastZ + sZ);
					// If any segment in the scan is not ready, nothing is built. A later placement
					// repeats the whole check.
					if (s == null || s.mbInitialGenerationComplete == false || s.mbDestroyed) {
						return;
					}
					
					ushort cube = s.GetCube (lastX + sX, lastY + sY, lastZ + sZ);
					bool isRadarBlock = false;
					if (cube == eCubeTypes.MachinePlacementBlock) {
						ushort value = s.GetCubeData (lastX + sX, lastY + sY, lastZ + sZ).mValue;
						if (value == PLACEMENT_VALUE) {
							isRadarBlock = true;
						}
					} 
                    
					if (!isRadarBlock) {
						// This block overlaps one possible machine position - so remove it!
						
						// Search the machine-sized region around it
						for (int oY = MB_MIN_Y; oY <= MB_MAX_Y; oY++) {
							for (int oZ = MB_MIN_Z; oZ <= MB_MAX_Z; oZ++) {
								for (int oX = MB_MIN_X; oX <= MB_MAX_X; oX++) {
									int gX = sX + oX;
									int gY = sY + oY;
									int gZ = sZ + oZ;
									
									if (gX < MB_MIN_X || gX > MB_MAX_X || gY < MB_MIN_Y || gY > MB_MAX_Y || gZ < MB_MIN_Z || gZ > MB_MAX_Z) {
										// skip - this is outside the possible machine cube
										continue;
									}
									
									freeSpots [gX + MB_MAX_X, gY + MB_MAX_Y, gZ + MB_MAX_Z] = false;
								}
							}
						}
					}
				}
			}
		}
		
		// Now, just count the places where there is a suitable space left
		int count = 0;
		for (int tY = MB_MIN_Y; tY <= MB_MAX_Y; tY++) {
			for (int tZ = MB_MIN_Z; tZ <= MB_MAX_Z; tZ++) {
				for (int tX = MB_MIN_X; tX <= MB_MAX_X; tX++) {
					if (freeSpots [tX + MB_MAX_X, tY + MB_MAX_Y, tZ + MB_MAX_Z]) {
						count++;
					}
				}
			}
		}
		
		// More than one fitting position is ambiguous, so nothing is built rather than picking
		// one.
		if (count > 1) {
			Debug.LogWarning ("Warning, OE has too many valid positions (" + count + ")");
			return;
		}
		
		if (count == 0) {
			// No room at the inn!
			return;
		}
		
		for (int tY = MB_MIN_Y; tY <= MB_MAX_Y; tY++) {
			for (int tZ = MB_MIN_Z; tZ <= MB_MAX_Z; tZ++) {
				for (int tX = MB_MIN_X; tX <= MB_MAX_X; tX++) {
					if (freeSpots [tX + MB_MAX_X, tY + MB_MAX_Y, tZ + MB_MAX_Z]) {
						// We found one possible set! Quick, build it!
						if (BuildMultiBlockMachine (frustrum, lastX + tX, lastY + tY, lastZ + tZ)) {
							return;
						} else {
							Debug.LogError ("Error, failed to build SOLAR_MK2 due to bad segment?");
						}
					}
				}
			}
		}
		
		if (count != 0) {
			Debug.LogError ("Error, thought we found a valid position, but failed to build the SOLAR_MK2?");
		}
	}
	
	/// <summary>
	/// Builds the multi block machine. Returns TRUE on success, FALSE 
	/// if it fails due to chunks not being loaded.
	/// </summary>
	/// <returns><c>true</c>, if multi block machine was built, <c>false</c> otherwise.</returns>
	/// <param name="frustrum">Frustrum.</param>
	/// <param name="centerX">Center x.</param>
	/// <param name="centerY">Center y.</param>
	/// <param name="centerZ">Center z.</param>
	public static bool BuildMultiBlockMachine (WorldFrustrum frustrum, long centerX, long centerY, long centerZ)
	{
		// The set makes sure BeginProcessing runs once per segment. That matches the single
		// EndProcessing in the finally block, even if Build throws.
		HashSet<Segment> lockingSegments = new HashSet<Segment>();
		bool bSuccess = true;

		try {
			// Research is granted before any block is built, so it is given even when the build
			// later reports false.
			WorldScript.mLocalPlayer.mResearch.GiveResearch (CUBE_TYPE, COMPONENT_VALUE);

			// Build the machine blocks!
			for (int y = MB_MIN_Y; y <= MB_MAX_Y; y++) {
				for (int z = MB_MIN_Z; z <= MB_MAX_Z; z++) {
					for (int x = MB_MIN_X; x <= MB_MAX_X; x++) {
						Segment s = frustrum.GetSegment (centerX + x, centerY + y, centerZ + z);
						if (s == null || s.mbInitialGenerationComplete == false || s.mbDestroyed) {
							// We just have to complete this work at a later time, when we can fully access the world!
							bSuccess = false;
							// This continues instead of stopping, so the blocks in ready segments
							// are still built while the result reports false.
							continue;
						}
						
						// We want to stop the segment updater trying to update or save this segment
						// (Since we're going to save it below, and we don't want a double-save
						if (!lockingSegments.Contains (s)) {
							lockingSegments.Add (s);
							s.BeginProcessing ();
						}

						if ((x == 0) && (y == 0) && (z == 0)) {
							// Centre Block!
							frustrum.Build (s, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, CENTER_VALUE);
						} else {
							// Machine block
							frustrum.Build (s, centerX + x, centerY + y, centerZ + z, CUBE_TYPE, COMPONENT_VALUE);
						}
					}
				}
			}
		} finally {
			// make safe all of the changes we made!
			foreach(Segment processsedSegment in lockingSegments) {
				processsedSegment.EndProcessing();
			}
			WorldScript.instance.mNodeWorkerThread.KickNodeWorkerThread();
		}

		if (!bSuccess) {
			Debug.LogError ("Error, failed to build SOLAR_MK2 as one of it's segments wasn't valid!");
		}

		return bSuccess;
	}
	
	public override void OnDelete ()
	{
		base.OnDelete ();
		if (mMBMState == MachineEntity.MBMState.Linked) {
			// We need to pop out all block parts that aren't deleted already!
			// This can only be done by the server!
			
			// Drop one!
			if (WorldScript.mbIsServer) {
				// Only one placement block is dropped, for the deleted block. The other eight stay
				// in the world as placement cubes.
				ItemManager.DropNewCubeStack (600, PLACEMENT_VALUE, 1, mnX, mnY, mnZ, Vector3.zero);
			}
			mMBMState = MachineEntity.MBMState.Delinking;
			
			if (mbIsCenter) {
				// Passing this makes the loop skip the centre's own cell and prevents a second
				// deconstruct of the centre at the end.
				DeconstructMachineFromCentre (this);
			} else if (mLinkedCenter == null) {
				Debug.LogWarning ("Error, SOLAR_MK2 had no linked centre, so cannot destroy linked centre?");
			} else {
				mLinkedCenter.DeconstructMachineFromCentre (this);
			}
		} else if (mMBMState != MachineEntity.MBMState.Delinked) {
			Debug.LogWarning ("Deleted SOLAR_MK2 while in state " + mMBMState);
		}
	}
	
	public override void SpawnGameObject()
	{
		mObjectType = SpawnableObjectEnum.SolarPanel_T2;
		
		// Only the centre spawns a visual, which stands for the whole panel.
		if(mbIsCenter)
		{
			base.SpawnGameObject();
		}
	}
	
	public override void DropGameObject ()
	{
		base.DropGameObject ();
	}
	
	public override void LowFrequencyUpdate ()
	{
		if (mbIsCenter) {
			// if this guy gets updated / reset
			// and he's in reacquire mode, then
			// re-acquire linking
			if (mMBMState == MachineEntity.MBMState.ReacquiringLink) {
				LinkMultiBlockMachine ();
			}
			
			if (mMBMState == MachineEntity.MBMState.Delinking) {
				DeconstructMachineFromCentre (null);
			}
			
			mnUpdates++;
			// While blocked, the sky check is reset every 10th update so it can be rescanned.
			if (mbSolarBlocked) {
				if (mnUpdates % 10 == 0) {
					mbSolarBlocked = false;
					mbCheckedSolar = false;
					mnSolarCheckLength = 0;
				}
			} else {
				if (!mbSolarBlocked && mbCheckedSolar && !mbPlacedIllegally) {
					// We're not blocked, we're operational!
					if (SurvivalWeatherManager.mrSunAngle > 0) {
						mbCollecting = true;
					// For example, 9 × 18 = 162 power per second at sun angle 1. With a 0.5 s step
					// that adds 81. Easy power raises it to 405 per second, and with rush mode as
					// well the scalar is 2.5 × 3.5 = 8.75.
					float powerToAdd = mrSolarRateScalar * mrSolarEfficiency
							* LowFrequencyThread.mrPreviousUpdateTimeStep * SurvivalWeatherManager.mrSunAngle;

						powerToAdd *= mrPowerGenerationScalar;

						// The amount is clamped to the free capacity, so mrCurrentPower never goes
						// past mrMaxPower (1500).
						mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
						if (powerToAdd > mrSparePowerCapacity) {
							powerToAdd = mrSparePowerCapacity;
						}

						// Prevent Negative Charges
						if (powerToAdd > 0f && mrSparePowerCapacity >= powerToAdd) {
							mrCurrentPower += powerToAdd;
							mrNormalisedPower = mrCurrentPower / mrMaxPower;
							mrRemainingCapacity = mrMaxPower - mrCurrentPower;
							mrSparePowerCapacity = mrMaxPower - mrCurrentPower;
							mrCurrentPPS = powerToAdd / LowFrequencyThread.mrPreviousUpdateTimeStep;
						GameManager.PowerGenerated (powerToAdd);
							GameManager.mrTotalSolarPower += powerToAdd;
					
							if (PlayerStats.mbCreated) {
								PlayerStats.instance.AddPowerToStats (powerToAdd);
							}
						}
					} else {
						mbCollecting = false;
					}
				} else {
					mbCollecting = false;
				}
				
				if (!mbCheckedSolar && !mbSolarBlocked) {
					// Look for Solid blocks above us and SKYY!
					for (int i = 0; i < 8; ++i) {
						mnSolarCheckLength++;
						long cPos = mnY + mnSolarCheckLength;
						
						// Don't check below 0
						if (cPos < 4611686017890516928L) {
							mbSolarBlocked = true;
							mbCheckedSolar = true;
							return;
						}
						
						Segment ss = AttemptGetSegment (mnX, cPos, mnZ);
						if (ss == null) {
							--mnSolarCheckLength;
							return;
						}
						
						if (ss.IsSegmentInAGoodState () == false) {
							--mnSolarCheckLength;
							return;
						}
						
						ushort cube = ss.GetCube (mnX, cPos, mnZ);
						
						if (CubeHelper.IsCubeSolid (cube)) {
							mbCheckedSolar = true;
							mbSolarBlocked = true;
							break;
						}
						
						// Air, or passing 128 cells upward, counts as open sky.
						if ((cube == eCubeTypes.NULL) || (mnSolarCheckLength > 128)) {
							mbSolarBlocked = false;
							mbCheckedSolar = true;
						}
					}
				}
			}
		} else {
			Debug.LogError ("Errror, non centre MK2 Solar had LFU!");
		}
		
		// LookForPCI inspects one of the nine cells below per call; the flag takes what a full
		// sweep of them found.
		if (mnCurrentSideIndex % 9 == 0) {
			mbPlacedIllegally = mbSweepIllegal;
			mbSweepIllegal = false;
		}

		LookForPCI ();
		
		if (mbPlacedIllegally) {
			return;
		}
		
		// If we're here, we're good to connect to a Battery!
		int n = mAttachedPCI.Count;
		// At most one pass over the list is made per update. Each consumer is tried once in
		// round-robin order.
		if (n > 0) {
			for (int i = 0; i < n; ++i) {
				PowerConsumerInterface inv = FetchRoundRobinInventory ();
				if (inv == null) {
					return;
				}
				
				// The amount sent is the smallest of stored power, the consumer's delivery rate,
				// mrMaxTransferRate and the consumer's free capacity.
				float powerToExtract = mrCurrentPower;
				
				// Limit power to both transfer rate and capacity rates
				float deliveryRate = inv.GetMaximumDeliveryRate ();
				float capacityRate = inv.GetRemainingPowerCapacity ();
				
				if (powerToExtract > deliveryRate) {
					powerToExtract = deliveryRate;
				}
				if (powerToExtract > mrMaxTransferRate) {
					powerToExtract = mrMaxTransferRate;
				}
				if (powerToExtract > capacityRate) {
					powerToExtract = capacityRate;
				}
				
				if (powerToExtract > 0)
					if (inv.DeliverPower (powerToExtract)) {
						mrCurrentPower -= powerToExtract;
						MarkDirtyDelayed ();
					}
			}
		}
	}
	
	private bool AllowableConnectionEntity (ushort lCubeType)
	{
		if (lCubeType == eCubeTypes.PowerStorageBlock_T4) {
			return true;
		}
		if (lCubeType == eCubeTypes.PowerStorageBlock_T5) {
			return true;
		}
		
		if (lCubeType == eCubeTypes.Laboratory) {
			return true;
		}
		
		if (lCubeType == eCubeTypes.RefineryReactorVat) {
			return true;
		}
		
		return false;
	}
	
	void LookForPCI ()
	{
		// Transmit power out to nearby machines
		int sideY = mnCurrentSideIndex % 3;
		sideY -= 1;
		int sideZ = (mnCurrentSideIndex / 3) % 3;
		sideZ -= 1;
		mnCurrentSideIndex++;
		
		long checkPosX = sideY + mnX;
		long checkPosY = -1 + mnY;
		long checkPosZ = sideZ + mnZ;
		
		Segment s = AttemptGetSegment (checkPosX, checkPosY, checkPosZ);
		if (s == null) {
			return;
		}
		
		ushort type = s.GetCube (checkPosX, checkPosY, checkPosZ);
		
		if (!AllowableConnectionEntity (type)) {
			mbSweepIllegal = true;
			return;
		}
		
		if (CubeHelper.HasEntity (type)) {
			SegmentEntity temp = s.SearchEntity (checkPosX, checkPosY, checkPosZ);
			PowerConsumerInterface pci = temp as PowerConsumerInterface;
			
			// Remove previously deleted/invalid machines
			for (int psi = 0; psi < mAttachedPCI.Count; ++psi) {
				PowerConsumerInterface pd = mAttachedPCI [psi];
				if (pd != null) {
					if (((SegmentEntity)pd as SegmentEntity).mbDelete) {
						mAttachedPCI.RemoveAt (psi);
						--psi;
					} else if ((PowerConsumerInterface)pd == pci) {
						pci = null;
					}
				}
			}
			
			if (pci != null) {
				mAttachedPCI.Add (pci);
			}
		}
	}
	
	private PowerConsumerInterface FetchRoundRobinInventory ()
	{
		if (mAttachedPCI.Count == 0) {
			return null;
		}
		
		// The position wraps here, which also covers the list having shrunk since the last call.
		if (mnInventoryRoundRobinPosition >= mAttachedPCI.Count) {
			mnInventoryRoundRobinPosition = 0;
		}
		
		return (PowerConsumerInterface)mAttachedPCI [mnInventoryRoundRobinPosition++];
	}
	
	private void RequestLowFrequencyUpdates ()
	{
		if (!mbNeedsLowFrequencyUpdate) {
			mbNeedsLowFrequencyUpdate = true;
			mSegment.mbNeedsLowFrequencyUpdate = true;
			if (!(mSegment.mbIsQueuedForUpdate)) {
				WorldScript.instance.mSegmentUpdater.AddSegment (mSegment);
			}
		}
	}
	
	public override bool ShouldSave ()
	{
		return true;
	}
	
	/// <summary>
	/// The layout is a bool, three longs, then a float for the centre only. Read must consume the
	/// same fields in the same order.
	/// </summary>
	public override void Write (BinaryWriter writer)
	{
		writer.Write (mbIsCenter);

		writer.Write (mLinkX);
		writer.Write (mLinkY);
		writer.Write (mLinkZ);
		
		if (!mbIsCenter) {
			return;
		}

		writer.Write (mrCurrentPower);
	}
	
	public override void Read (BinaryReader reader, int entityVersion)
	{
		mbIsCenter = reader.ReadBoolean ();
		mLinkX = reader.ReadInt64 ();
		mLinkY = reader.ReadInt64 ();
		mLinkZ = reader.ReadInt64 ();

		// Loaded blocks always relink through the centre's low frequency update rather than
		// trusting the saved state.
		mMBMState = MachineEntity.MBMState.ReacquiringLink;

		if (!mbIsCenter) {
			return;
		}
		
		mrCurrentPower = reader.ReadSingle ();
		// Loaded power is clamped to the range 0..mrMaxPower.
		if (mrCurrentPower < 0) {
			mrCurrentPower = 0;
		}
		
		if (mrCurrentPower > mrMaxPower) {
			mrCurrentPower = mrMaxPower;
		}
		
		RequestLowFrequencyUpdates ();
	}
	
	public override bool ShouldNetworkUpdate ()
	{
		return true;
	}

	public override HoloMachineEntity CreateHolobaseEntity (Holobase holobase)
	{
		HolobaseEntityCreationParameters parameters = new HolobaseEntityCreationParameters (this);
		if (mbIsCenter) {
			HolobaseVisualisationParameters centerParams = parameters.AddVisualisation (holobase.mPreviewCube);
			// The preview scale matches the 3×1×3 footprint around the centre.
			centerParams.Scale = new Vector3 (3, 1, 3);
			centerParams.Color = Color.cyan;
		} else {
			return null;
		}

		return holobase.CreateHolobaseEntity (parameters);
	}
	
}
