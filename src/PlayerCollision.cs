/*
 * Moves the local player's footprint through the cube world and reports what blocked it.
 * ResolveMovement first refills the shared nearbyColliders buffer. It then tries a step-up by
 * re-running itself as a dry run with a raised velocity. Otherwise it samples each footprint
 * corner at several heights, and every blocked sample trims the velocity before the next sample is
 * placed. ResolveCollision and ResolveCornerCollision do the trimming by removing the velocity
 * component toward the blocking cube or collider box, while CheckPlayerSurroundings and
 * IsHeadInBlock only probe where the player already stands.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlayerCollision {
	
	/// <summary>
	/// Magma is excluded from every solid check in the movement code, so the player can move into
	/// it; CheckPlayerSurroundings uses the same constant to flag feet and head in magma.
	/// </summary>
	private const ushort MagmaCubeType = eCubeTypes.MagmaFluid;
	
	public LocalPlayerScript player;
	/// <summary>
	/// Corners of the player's square footprint relative to its position, ±0.30 on x and z with y
	/// left at 0; the height of each sample is supplied separately through yOffset.
	/// </summary>
	private Vector3[] boundaryPoints;
	/// <summary>
	/// Fixed buffer of 40 filled by FindNearbyColliders; only the first nearbyCollidersFound
	/// entries are valid, and ResolveBoundaryPoint reads exactly that many, so the buffer must be
	/// refreshed before any boundary point is resolved.
	/// </summary>
	private PlayerColliderInfo[] nearbyColliders;
	private int nearbyCollidersFound;
	
	public PlayerCollision(LocalPlayerScript player){
		this.player = player; 
		
		boundaryPoints = new Vector3[4];
		boundaryPoints[0] = new Vector3(-0.30f, 0, -0.30f);
		boundaryPoints[1] = new Vector3(0.30f, 0, -0.30f);
		boundaryPoints[2] = new Vector3(-0.30f, 0, 0.30f);
		boundaryPoints[3] = new Vector3(0.30f, 0, 0.30f);
		
		nearbyColliders = new PlayerColliderInfo[40];
	}
	
	/* ======================================== */
	
	public bool TryToStepUp(float offsetY, ResolveMovementResults data, out bool abandon){	
		// Dry run of the same move raised by offsetY: ResolveMovement is told to skip resolution,
		// step-up and the collider movement check, so it builds its own results, never moves a
		// position and only reports whether any sample is blocked. A true result means the raised
		// path is clear.
		abandon = false;
		Vector3 velocity = data.mVelocity + new Vector3(0, offsetY, 0);
		
		
		
		ResolveMovementResults results = ResolveMovement(true, true, true, velocity, data.mPosition, data.mrStepAdjustment);
		
		// An abandon raised anywhere in the dry run is passed up as abandon rather than as a
		// failed step.
		if(results.mbAbandon){
			abandon = true;
			return false;
		}
		
		return results.mbResolutionSuccessful;
	}
	
	/// <summary>
	/// Builds a fresh results object each call, so only the step adjustment passed in carries over
	/// from earlier calls. Velocity is a displacement for this call and is added straight to
	/// position at the end. With skipResolution true, cube hits only mark the result as blocked and
	/// the position comes back unchanged, which is how TryToStepUp probes.
	/// </summary>
	public ResolveMovementResults ResolveMovement(bool skipResolution, bool suppressStepUp, bool skipColliderMovementCheck, Vector3 velocity, Vector3 position, float stepUpAdjustment){
		ResolveMovementResults data = new ResolveMovementResults();
		data.mVelocity = velocity;
		data.mRetainedVelocity = velocity;
		data.mPosition = position;
		data.mrStepAdjustment = stepUpAdjustment;
		data.mbSkipColliderMovementCheck = skipColliderMovementCheck;
		
		// Abandons before any cube lookup while the frustum reports mbShifting, returning the
		// inputs unchanged.
		if(player.mPlayerFrustrum.mbShifting){
			data.mbAbandon = true;
			return data;
		}
		
		// Must run before any ResolveBoundaryPoint call, which reads the buffer this fills.
		FindNearbyColliders(position);
		
		Vector3 stepUpOffset = new Vector3(0, 0, 0);		
		// Leading corner first; since each resolved sample trims data.mVelocity and later samples
		// are placed with the trimmed velocity, this order decides which wall is slid along first.
		Vector3[] sortedBoundaryPoints = SortBoundayPoints(data);		
		bool collidedWithCollider = false;
		bool didStepUp = false;
		
		
		//check for step ups
		if(!suppressStepUp && data.mVelocity.y == 0){
			
			// Step-ups are tried only when vertical velocity is exactly zero, so never while
			// rising or falling; each corner is tested at foot height in the cube it would move
			// into.
			for(int i = 0; i < 4; i++){	
				
				long sourcePosX;
				long sourcePosY;
				long sourcePosZ;
				
				long newPosX;
				long newPosY;
				long newPosZ;
				
				float sourceOffsetX;
				float sourceOffsetY;
				float sourceOffsetZ;
				
				float newOffsetX;
				float newOffsetY;
				float newOffsetZ;
				
				GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 0, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
				
				Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
				
				// An unloaded, still-generating or destroyed segment abandons the whole move
				// rather than counting the cube as solid or empty.
				if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
					data.mbAbandon = true;
					return data;
			  	}
				
				bool foundHit = false;
				float offsetY = 0;
				ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
				
				if(!CubeHelper.IsTypeConsideredPassable(eType) && eType != MagmaCubeType){
					foundHit = true;				
					// Lift that puts the feet just above the top of the hit cube: 1.002 minus the
					// foot's fractional height inside it. For example, a foot offset of 0.25 gives
					// a lift of 0.752.
					offsetY = (1 + 0.002f) - newOffsetY;
				}
				
				if(foundHit){
					bool abandon;
					
					// didStepUp is reassigned per corner, so a corner whose raised path is blocked
					// does not stop a later corner from succeeding; the first success wins and
					// ends the loop.
					didStepUp = TryToStepUp(offsetY, data, out abandon);
					
					if(abandon){
						data.mbAbandon = true;
						return data;
					}
					
					if(didStepUp){
						stepUpOffset = new Vector3(0, offsetY, 0);
						// The lift is subtracted, so after a 0.752 step the adjustment becomes
						// -0.752; the block below then eases it back toward zero, starting in this
						// same call.
						data.mrStepAdjustment -= offsetY;
						
						break;
					}
				}
			}
		}
		
		//add some time to the step up adjustment
		if(data.mrStepAdjustment < 0){			
			if(data.mrStepAdjustment <= -1){
				data.mrStepAdjustment += 4 * Time.deltaTime;
			}
			else{
				data.mrStepAdjustment += 3 * Time.deltaTime;
			}
			
			if(data.mrStepAdjustment > 0){
				data.mrStepAdjustment = 0;
			}
		}
		else if(data.mrStepAdjustment > 0){			
			if(data.mrStepAdjustment >= 1){
				data.mrStepAdjustment -= 4 * Time.deltaTime;
			}
			else{
				data.mrStepAdjustment -= 3 * Time.deltaTime;
			}
			
			if(data.mrStepAdjustment < 0){
				data.mrStepAdjustment = 0;
			}
		}
		
		//check for cubes in the dir we're moving in
		bool found = false;
		// Obstacle sampling runs only when no step-up happened, since a successful step-up already
		// found the raised path clear in its dry run.
		if(!didStepUp){
			
			// Pure downward motion is checked only at the feet; the body and head samples below
			// are skipped for it.
			bool isFalling = data.mVelocity.x == 0 && data.mVelocity.z == 0 && data.mVelocity.y < 0;
			
			//lower
			for(int i = 0; i < 4; i++){		
				
				long sourcePosX;
				long sourcePosY;
				long sourcePosZ;
				
				long newPosX;
				long newPosY;
				long newPosZ;
				
				float sourceOffsetX;
				float sourceOffsetY;
				float sourceOffsetZ;
				
				float newOffsetX;
				float newOffsetY;
				float newOffsetZ;
				
				GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 0, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
				// found records whether any sample was blocked, and collidedWithCollider is shared
				// by reference across all loops, so a collider hit at any height turns on the
				// extra samples further down.
				if(ResolveBoundaryPoint(data, sourcePosX, sourcePosY, sourcePosZ, newPosX, newPosY, newPosZ,
												sourceOffsetX, sourceOffsetY, sourceOffsetZ, 
												newOffsetX, newOffsetY, newOffsetZ, skipResolution, ref collidedWithCollider)){
					found = true;					
				}
			}		
			
			//skip checking the rest of this if we're falling straight down
			if(!isFalling){			
			
				//body
				for(int i = 0; i < 4; i++){	
				
					long sourcePosX;
					long sourcePosY;
					long sourcePosZ;
					
					long newPosX;
					long newPosY;
					long newPosZ;
					
					float sourceOffsetX;
					float sourceOffsetY;
					float sourceOffsetZ;
					
					float newOffsetX;
					float newOffsetY;
					float newOffsetZ;
					
					// Body samples sit 0.935 above the feet and head samples at 1.87, twice that;
					// each is placed with the velocity already trimmed by earlier samples.
					GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 0.935f, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
					
					if(ResolveBoundaryPoint(data, sourcePosX, sourcePosY, sourcePosZ, newPosX, newPosY, newPosZ,
													sourceOffsetX, sourceOffsetY, sourceOffsetZ, 
													newOffsetX, newOffsetY, newOffsetZ, skipResolution, ref collidedWithCollider)){
						found = true;					
					}
				}
				
				//head
				for(int i = 0; i < 4; i++){	
					
					long sourcePosX;
					long sourcePosY;
					long sourcePosZ;
					
					long newPosX;
					long newPosY;
					long newPosZ;
					
					float sourceOffsetX;
					float sourceOffsetY;
					float sourceOffsetZ;
					
					float newOffsetX;
					float newOffsetY;
					float newOffsetZ;
					
					GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 1.87f, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
					
					if(ResolveBoundaryPoint(data, sourcePosX, sourcePosY, sourcePosZ, newPosX, newPosY, newPosZ,
													sourceOffsetX, sourceOffsetY, sourceOffsetZ, 
													newOffsetX, newOffsetY, newOffsetZ, skipResolution, ref collidedWithCollider)){
						found = true;					
					}
				}
				
				//do some more body critters if we hit something
				if(collidedWithCollider){
					
					//body
					for(int i = 0; i < 4; i++){
						
						long sourcePosX;
						long sourcePosY;
						long sourcePosZ;
						
						long newPosX;
						long newPosY;
						long newPosZ;
						
						float sourceOffsetX;
						float sourceOffsetY;
						float sourceOffsetZ;
						
						float newOffsetX;
						float newOffsetY;
						float newOffsetZ;
						
						// After a collider hit two more heights are sampled: 0.4675 is half of
						// 0.935, and 1.4025 lies midway between 0.935 and 1.87.
						GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 0.4675f, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
						
						if(ResolveBoundaryPoint(data, sourcePosX, sourcePosY, sourcePosZ, newPosX, newPosY, newPosZ,
													sourceOffsetX, sourceOffsetY, sourceOffsetZ, 
													newOffsetX, newOffsetY, newOffsetZ, skipResolution, ref collidedWithCollider)){
							found = true;					
						}
					}
				
					//head
					for(int i = 0; i < 4; i++){	
					
						long sourcePosX;
						long sourcePosY;
						long sourcePosZ;
						
						long newPosX;
						long newPosY;
						long newPosZ;
						
						float sourceOffsetX;
						float sourceOffsetY;
						float sourceOffsetZ;
						
						float newOffsetX;
						float newOffsetY;
						float newOffsetZ;
						
						GetPositionsAtBoundaryPoint(sortedBoundaryPoints[i], 1.4025f, data, out sourcePosX, out sourcePosY, out sourcePosZ, 
													out newPosX, out newPosY, out newPosZ,
													out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ, 
													out newOffsetX, out newOffsetY, out newOffsetZ);
						
						if(ResolveBoundaryPoint(data, sourcePosX, sourcePosY, sourcePosZ, newPosX, newPosY, newPosZ,
													sourceOffsetX, sourceOffsetY, sourceOffsetZ, 
													newOffsetX, newOffsetY, newOffsetZ, skipResolution, ref collidedWithCollider)){
							found = true;					
						}
					}
				}
			}
		}
		
		// An abandon from a segment check also counts as blocked here, because
		// ResolveBoundaryPoint returns true for it.
		data.mbResolutionSuccessful = !found;
		
		// Dry runs stop here, leaving mPosition at the starting position.
		if(skipResolution){
			return data;
		}
		
		Vector3 newPosition = data.mPosition + data.mVelocity + stepUpOffset;
		// When standing on a collider the vertical result is overridden: the feet are placed
		// 0.0002 above the box top, that is its cube's Unity height plus mrOffsetY plus mrSizeY,
		// so the player follows the box up and down.
		if(data.RiddenCollider != null){
			PlayerColliderCoords collider = data.RiddenCollider.Current;
			newPosition.y = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(
				collider.mnX, 
				collider.mnY, 
				collider.mnZ).y + collider.mrSizeY + collider.mrOffsetY + 0.0002f;
		}
		
		data.mPosition = newPosition;
		// mVelocityBackup keeps the velocity actually applied, after all trimming.
		data.mVelocityBackup = data.mVelocity;
		
		return data;
	}
	
	/// <summary>
	/// In/out record of one ResolveMovement call. mVelocity is the trimmed displacement applied
	/// this call; mRetainedVelocity is what remains after contacts, clamped on a contact axis to a
	/// touching collider's per-frame velocity; the mrColliderHitAdjustment fields hold how far a
	/// collider moved into the player since its previous coordinates; RiddenCollider is the box
	/// whose top the player stands on.
	/// </summary>
	public class ResolveMovementResults{
		public bool mbResolutionSuccessful;
		public Vector3 mVelocity;
		public Vector3 mRetainedVelocity;
		public Vector3 mVelocityBackup;
		public Vector3 mPosition;
		public bool mbAbandon;
		public float mrStepAdjustment;
		public bool mbHitCollider;
		public float mrColliderHitAdjustmentX;
		public float mrColliderHitAdjustmentY;
		public float mrColliderHitAdjustmentZ;
		public bool mbSkipColliderMovementCheck;
		public PlayerColliderInfo RiddenCollider;
		
		public ResolveMovementResults(){
		}
		
		public void UpdateRetainedVelocity()
		{
			mRetainedVelocity = mVelocity;
		}
	}
	
	/* ======================================== */
	
	public PlayerSurroundings CheckPlayerSurroundings(){
		// Probes the player's current position, player.mPosition with no velocity, at the feet and
		// at 1.87 and 1.57 above them. Corners in unloaded or unready segments are skipped instead
		// of abandoning, so they simply add no flags; Failed is not set by this method.
		PlayerSurroundings surroundings = new PlayerSurroundings();
		
		for(int i = 0; i < 4; i++){
			
			long newPosX;
			long newPosY;
			long newPosZ;
			
			float sourceOffsetX;
			float sourceOffsetY;
			float sourceOffsetZ;
			
			GetCurrentPositionAtBoundaryPoint(boundaryPoints[i], 0, out newPosX, out newPosY, out newPosZ, out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ);
			
			Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				continue;
		  	}
			
			ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
			
			// Magma under any foot corner sets both foot flags; no other cube type sets
			// FeetInFluid here.
			if(eType == MagmaCubeType){
				surroundings.FeetInFluid = true;
				surroundings.FeetInMagma = true;
			}
		}
		
		for(int i = 0; i < 4; i++){
			
			long newPosX;
			long newPosY;
			long newPosZ;
			
			float sourceOffsetX;
			float sourceOffsetY;
			float sourceOffsetZ;
			
			GetCurrentPositionAtBoundaryPoint(boundaryPoints[i], 1.87f, out newPosX, out newPosY, out newPosZ, out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ);
			
			Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				continue;
		  	}
			
			ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
			
			if(eType == MagmaCubeType){
				surroundings.HeadInMagma = true;
			}
		}
		
		
		// A second, lower head sample at 1.57 also reports magma that does not reach the 1.87
		// sample.
		for(int i = 0; i < 4; i++){
			
			long newPosX;
			long newPosY;
			long newPosZ;
			
			float sourceOffsetX;
			float sourceOffsetY;
			float sourceOffsetZ;
			
			GetCurrentPositionAtBoundaryPoint(boundaryPoints[i], 1.57f, out newPosX, out newPosY, out newPosZ, out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ);
			
			Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				continue;
		  	}
			
			ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
			
			if(eType == MagmaCubeType){
				surroundings.HeadInMagma = true;
			}
		}
		
		return surroundings;
	}
	
	/// <summary>
	/// Returns true as soon as any footprint corner at 1.87 or 1.57 above the current position lies
	/// in a cube that CubeHelper does not treat as passable; unlike the movement checks, magma is
	/// not excluded. Corners in unloaded segments are skipped, so if every probed segment is
	/// unloaded the result is false.
	/// </summary>
	public bool IsHeadInBlock(){
		for(int i = 0; i < 4; i++){
			
			long newPosX;
			long newPosY;
			long newPosZ;
			
			float sourceOffsetX;
			float sourceOffsetY;
			float sourceOffsetZ;
			
			GetCurrentPositionAtBoundaryPoint(boundaryPoints[i], 1.87f, out newPosX, out newPosY, out newPosZ, out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ);
			
			Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				continue;
		  	}
			
			ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
			
			if(!CubeHelper.IsTypeConsideredPassable(eType)){
				return true;
			}
		}
		
		for(int i = 0; i < 4; i++){
			
			long newPosX;
			long newPosY;
			long newPosZ;
			
			float sourceOffsetX;
			float sourceOffsetY;
			float sourceOffsetZ;
			
			GetCurrentPositionAtBoundaryPoint(boundaryPoints[i], 1.57f, out newPosX, out newPosY, out newPosZ, out sourceOffsetX, out sourceOffsetY, out sourceOffsetZ);
			
			Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				continue;
		  	}
			
			ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
			
			if(!CubeHelper.IsTypeConsideredPassable(eType)){
				return true;
			}
		}
		
		return false;
	}
	
	/* ======================================== */
	
	//Sorts the players boundary points (left, right, corner - changes based on the direction the player is moving) 
	//so we check them in order based on the direction they're moving	
	private Vector3[] SortBoundayPoints(ResolveMovementResults data){
		// Puts the corner leading in the direction of travel first and its diagonal opposite last;
		// a zero velocity component counts as positive. For example, velocity (-0.1, 0, 0.2) gives
		// the order 2, 0, 3, 1, starting at the (-0.30, +0.30) corner.
		Vector3[] sortedBoundaryPoints = new Vector3[4];
			
		if(data.mVelocity.x < 0){
			if(data.mVelocity.z < 0){
				sortedBoundaryPoints[0] = boundaryPoints[0];
				sortedBoundaryPoints[1] = boundaryPoints[1];
				sortedBoundaryPoints[2] = boundaryPoints[2];
				sortedBoundaryPoints[3] = boundaryPoints[3];
			}else{
				sortedBoundaryPoints[0] = boundaryPoints[2];
				sortedBoundaryPoints[1] = boundaryPoints[0];
				sortedBoundaryPoints[2] = boundaryPoints[3];
				sortedBoundaryPoints[3] = boundaryPoints[1];
			}
		}else{
			if(data.mVelocity.z < 0){
				sortedBoundaryPoints[0] = boundaryPoints[1];
				sortedBoundaryPoints[1] = boundaryPoints[3];
				sortedBoundaryPoints[2] = boundaryPoints[0];
				sortedBoundaryPoints[3] = boundaryPoints[2];
			}else{
				sortedBoundaryPoints[0] = boundaryPoints[3];
				sortedBoundaryPoints[1] = boundaryPoints[1];
				sortedBoundaryPoints[2] = boundaryPoints[2];
				sortedBoundaryPoints[3] = boundaryPoints[0];
			}
		}
		
		return sortedBoundaryPoints;
	}
	
	/// <summary>
	/// Converts one footprint corner at one height into cube indices and in-cube offsets twice, at
	/// data.mPosition and at data.mPosition plus data.mVelocity. Because data.mVelocity is read on
	/// every call, a sample taken after another one has trimmed the velocity tests the trimmed
	/// move. The y of boundaryPoint is ignored; yOffset supplies the height.
	/// </summary>
	private void GetPositionsAtBoundaryPoint(Vector3 boundaryPoint, float yOffset, ResolveMovementResults data, 
											out long sourcePosX, out long sourcePosY, out long sourcePosZ,
											out long newPosX, out long newPosY, out long newPosZ,
											out float sourceOffsetX, out float sourceOffsetY, out float sourceOffsetZ, 
											out float newOffsetX, out float newOffsetY, out float newOffsetZ){
		
		Vector3 position = data.mPosition;
		Vector3 offset = boundaryPoint;
		Vector3 newPosition = position + data.mVelocity;
		
		float rawX = position.x + offset.x;
		float rawY = position.y + yOffset;
		float rawZ = position.z + offset.z;
		
		// The cube index is the floor; the offset is taken against the cast toward zero, so a
		// negative one wraps into [0,1). For example, -0.25 is in cube -1 with an offset of 0.75.
		// Adding the frustum origin turns Unity-local coordinates into absolute cube coordinates.
		sourcePosX = (long)Mathf.Floor(rawX) + player.mPlayerFrustrum.mOriginX;
		sourcePosY = (long)Mathf.Floor(rawY) + player.mPlayerFrustrum.mOriginY;
		sourcePosZ = (long)Mathf.Floor(rawZ) + player.mPlayerFrustrum.mOriginZ;
		
		sourceOffsetX = rawX - (long)(rawX);
		sourceOffsetY = rawY - (long)(rawY);
		sourceOffsetZ = rawZ - (long)(rawZ);
		
		if(sourceOffsetX < 0){
			sourceOffsetX = sourceOffsetX + 1;
		}
		
		if(sourceOffsetY < 0){
			sourceOffsetY = sourceOffsetY + 1;
		}
		
		if(sourceOffsetZ < 0){
			sourceOffsetZ = sourceOffsetZ + 1;
		}
		
		
		// The destination cube is the one tested for solidity, and its difference from the source
		// cube becomes the wall direction in ResolveBoundaryPoint.
		float newRawX = newPosition.x + offset.x;
		float newRawY = newPosition.y + yOffset;
		float newRawZ = newPosition.z + offset.z;
		
		newPosX = (long)Mathf.Floor(newRawX) + player.mPlayerFrustrum.mOriginX;
		newPosY = (long)Mathf.Floor(newRawY) + player.mPlayerFrustrum.mOriginY;
		newPosZ = (long)Mathf.Floor(newRawZ) + player.mPlayerFrustrum.mOriginZ;
		
		newOffsetX = newRawX - (long)(newRawX);
		newOffsetY = newRawY - (long)(newRawY);
		newOffsetZ = newRawZ - (long)(newRawZ);
		
		if(newOffsetX < 0){
			newOffsetX = newOffsetX + 1;
		}
		
		if(newOffsetY < 0){
			newOffsetY = newOffsetY + 1;
		}
		
		if(newOffsetZ < 0){
			newOffsetZ = newOffsetZ + 1;
		}
	}
	
	/// <summary>
	/// Same conversion as GetPositionsAtBoundaryPoint but from player.mPosition with no velocity,
	/// for checks of where the player already is.
	/// </summary>
	private void GetCurrentPositionAtBoundaryPoint(Vector3 boundaryPoint, float yOffset, 
											out long sourcePosX, out long sourcePosY, out long sourcePosZ,
											out float sourceOffsetX, out float sourceOffsetY, out float sourceOffsetZ){
		
		Vector3 position = player.mPosition;
		Vector3 offset = boundaryPoint;
		
		float rawX = position.x + offset.x;
		float rawY = position.y + yOffset;
		float rawZ = position.z + offset.z;
		
		sourcePosX = (long)Mathf.Floor(rawX) + player.mPlayerFrustrum.mOriginX;
		sourcePosY = (long)Mathf.Floor(rawY) + player.mPlayerFrustrum.mOriginY;
		sourcePosZ = (long)Mathf.Floor(rawZ) + player.mPlayerFrustrum.mOriginZ;
		
		sourceOffsetX = rawX - (long)(rawX);
		sourceOffsetY = rawY - (long)(rawY);
		sourceOffsetZ = rawZ - (long)(rawZ);
		
		if(sourceOffsetX < 0){
			sourceOffsetX = sourceOffsetX + 1;
		}
		
		if(sourceOffsetY < 0){
			sourceOffsetY = sourceOffsetY + 1;
		}
		
		if(sourceOffsetZ < 0){
			sourceOffsetZ = sourceOffsetZ + 1;
		}
	}
	
	/// <summary>
	/// Returns true if this point is blocked by a cube, a collider, or a segment that is not ready.
	/// partialBlocksFound is set when a collider blocks the point, so the caller samples more heights.
	/// </summary>
	private bool ResolveBoundaryPoint(ResolveMovementResults data,
													long sourcePosX, long sourcePosY, long sourcePosZ,
													long newPosX, long newPosY, long newPosZ,
													float sourceOffsetX, float sourceOffsetY, float sourceOffsetZ, 
													float newOffsetX, float newOffsetY, float newOffsetZ,
													bool skipResolution,
													ref bool partialBlocksFound) {
		
		Segment seg = player.mPlayerFrustrum.GetSegment(newPosX, newPosY, newPosZ);
		
		if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
			data.mbAbandon = true;
			return true;
	  	}
		
		ushort eType = player.GetLocalCube(seg, newPosX, newPosY, newPosZ);
		
		// Solid cubes block and magma does not. The wall passed on is source cube minus
		// destination cube, so moving from x cube 10 into 11 gives (-1, 0, 0), and a move crossing
		// two axes at once gives a diagonal that ResolveCollision treats as a corner.
		if(!CubeHelper.IsTypeConsideredPassable(eType) && eType != MagmaCubeType){
			long adjustment = 0;
			
			// Dry runs report the hit without trimming velocity.
			if(skipResolution){
				return true;
			}
			
			ResolveCollision(data, sourcePosX,  sourcePosY,  sourcePosZ, 
									sourcePosX - newPosX, sourcePosY - newPosY + adjustment, sourcePosZ - newPosZ, 
									sourceOffsetX, sourceOffsetY, sourceOffsetZ);
			
			// After a cube hit the retained velocity follows the trimmed velocity, losing the
			// blocked component.
			data.mRetainedVelocity = data.mVelocity;
			return true;
		}
		
		// Each collider is an axis-aligned box: its cube mnX/Y/Z plus mrOffset and mrSize.
		// Subtracting the destination cube moves the box into that cube's local frame so it
		// compares with the in-cube offsets, with strict bounds. For example, a box at x cube 11
		// with offset 0.2 and size 0.5 covers (0.2, 0.7) for a point in cube 11 and (1.2, 1.7) for
		// one in cube 10.
		for(int j = 0; j < nearbyCollidersFound; j++){
			PlayerColliderInfo info = nearbyColliders[j];
			PlayerColliderCoords collider = info.Current;
			PlayerColliderCoords colliderPrev = info.Previous;
			
			float colliderOffsetX = collider.mnX - newPosX;
			float colliderOffsetY = collider.mnY - newPosY;
			float colliderOffsetZ = collider.mnZ - newPosZ;
				
			if(newOffsetX > colliderOffsetX + collider.mrOffsetX && newOffsetX < colliderOffsetX + collider.mrOffsetX + collider.mrSizeX){
			
				if(newOffsetY > colliderOffsetY + collider.mrOffsetY && newOffsetY < colliderOffsetY + collider.mrOffsetY + collider.mrSizeY){
				
					if(newOffsetZ > colliderOffsetZ + collider.mrOffsetZ && newOffsetZ < colliderOffsetZ + collider.mrOffsetZ +  collider.mrSizeZ){
						partialBlocksFound = true;
						
						
						
						float compareOffsetX = collider.mnX - sourcePosX;
						float compareOffsetY = collider.mnY - sourcePosY;
						float compareOffsetZ = collider.mnZ - sourcePosZ;
						// An updated collider that already contained the source point has moved
						// into the player. Its per-axis displacement since Previous, cube delta
						// plus offset delta, is folded in: a positive value replaces a smaller
						// stored one and a negative value replaces a larger one.
						if(collider.mbUpdated && !data.mbSkipColliderMovementCheck){
							if(sourceOffsetX > compareOffsetX + collider.mrOffsetX && sourceOffsetX < compareOffsetX + collider.mrOffsetX + collider.mrSizeX){
							
								if(sourceOffsetY > compareOffsetY + collider.mrOffsetY && sourceOffsetY < compareOffsetY + collider.mrOffsetY + collider.mrSizeY){
								
									if(sourceOffsetZ > compareOffsetZ + collider.mrOffsetZ && sourceOffsetZ < compareOffsetZ + collider.mrOffsetZ +  collider.mrSizeZ){
										data.mbHitCollider = true;
										
										float directionModX = (collider.mnX - colliderPrev.mnX) + (collider.mrOffsetX - colliderPrev.mrOffsetX);
										float directionModY = (collider.mnY - colliderPrev.mnY) + (collider.mrOffsetY - colliderPrev.mrOffsetY);
										float directionModZ = (collider.mnZ - colliderPrev.mnZ) + (collider.mrOffsetZ - colliderPrev.mrOffsetZ);
										
										if((directionModX > 0 && directionModX > data.mrColliderHitAdjustmentX) ||
											(directionModX < 0 && directionModX < data.mrColliderHitAdjustmentX)){
											data.mrColliderHitAdjustmentX = directionModX;
										}
										
										if((directionModY > 0 && directionModY > data.mrColliderHitAdjustmentY) || 
											(directionModY < 0 && directionModY < data.mrColliderHitAdjustmentY)){
											data.mrColliderHitAdjustmentY = directionModY;
										}
										
										
										if((directionModZ > 0 && directionModZ > data.mrColliderHitAdjustmentZ) || 
											(directionModZ < 0 && directionModZ < data.mrColliderHitAdjustmentZ)){
											data.mrColliderHitAdjustmentZ = directionModZ;
										}
									}
								}
							}					
						}
						
						// Picks the face the source point rests against, within 0.01: the box's
						// low side gives +1, its high side -1, otherwise 0. A source point within
						// 0.01 of the top face or above it gives directionY -1 and marks this
						// collider as ridden. If no face is near on any axis, all three stay 0 and
						// ResolveCollision leaves velocity unchanged.
						int directionX = 0;
						int directionY = 0;
						int directionZ = 0;
						
							
						if(sourceOffsetX <= compareOffsetX + collider.mrOffsetX + 0.01f){
							directionX = 1;
						}else if(sourceOffsetX >= compareOffsetX + collider.mrOffsetX + collider.mrSizeX - 0.01f){
							directionX = -1;
						}
						
						if(sourceOffsetY <= compareOffsetY + collider.mrOffsetY + 0.01f){
							directionY = 1;
						}else if(sourceOffsetY >= compareOffsetY + collider.mrOffsetY + collider.mrSizeY - 0.01f){
							directionY = -1;
						}
						
						
						if(sourceOffsetZ <= compareOffsetZ + collider.mrOffsetZ + 0.01f){
							directionZ = 1;
						}else if(sourceOffsetZ >= compareOffsetZ + collider.mrOffsetZ + collider.mrSizeZ - 0.01f){
							directionZ = -1;
						}
						
						if(directionY < 0){
							data.RiddenCollider = info;
						}
						
						// For a single axis the sign does not matter, because the projection uses
						// the wall vector twice; two or more nonzero directions go to the corner
						// handling.
						ResolveCollision(data, sourcePosX, sourcePosY, sourcePosZ, 
											   directionX, directionY, directionZ, 
											   sourceOffsetX, sourceOffsetY, sourceOffsetZ);
						
						// On each contact axis, retained velocity is clamped so it does not move
						// toward the box faster than the box moves: on the high side it is raised
						// to at least the collider's per-frame velocity, on the low side lowered
						// to at most it. For example, retained y -0.5 on top of a box rising 1
						// unit per second at a deltaTime of 0.02 becomes 0.02.
						if(directionX < 0 && data.mRetainedVelocity.x < collider.mrVelocityX * Time.deltaTime){
							data.mRetainedVelocity.x = collider.mrVelocityX * Time.deltaTime;
						}
						
						if(directionX > 0 && data.mRetainedVelocity.x > collider.mrVelocityX * Time.deltaTime){
							data.mRetainedVelocity.x = collider.mrVelocityX * Time.deltaTime;
						}
						
						
						if(directionY < 0 && data.mRetainedVelocity.y < collider.mrVelocityY * Time.deltaTime){
							data.mRetainedVelocity.y = collider.mrVelocityY * Time.deltaTime;
						}
						
						if(directionY > 0 && data.mRetainedVelocity.y > collider.mrVelocityY * Time.deltaTime){
							data.mRetainedVelocity.y = collider.mrVelocityY * Time.deltaTime;
						}
						
						
						if(directionZ < 0 && data.mRetainedVelocity.z < collider.mrVelocityZ * Time.deltaTime){
							data.mRetainedVelocity.z = collider.mrVelocityZ * Time.deltaTime;
						}
						
						if(directionZ > 0 && data.mRetainedVelocity.z > collider.mrVelocityZ * Time.deltaTime){
							data.mRetainedVelocity.z = collider.mrVelocityZ * Time.deltaTime;
						}
						
						
						// The first collider containing the point decides the result; later
						// colliders are not checked for this sample.
						return true;
					}
				}
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// A single-axis hit removes only the velocity component along that axis, so the player slides.
	/// For example, wall (-1, 0, 0) and velocity (0.2, 0, 0.1) give a dot of -0.2, and subtracting
	/// (0.2, 0, 0) leaves (0, 0, 0.1). A squared length above 1 means at least two axes changed at
	/// once and goes to ResolveCornerCollision.
	/// </summary>
	private void ResolveCollision(ResolveMovementResults data, 
										long collisionX, long collisionY, long collisionZ, 
										long deltaX, long deltaY, long deltaZ, 
										float sourceOffsetX, float sourceOffsetY, float sourceOffsetZ) {
					
		//diagonal collision, resolve separately
		if(deltaX * deltaX + deltaY * deltaY + deltaZ *  deltaZ > 1) {
			ResolveCornerCollision(data, collisionX, collisionY, collisionZ, deltaX, deltaY, deltaZ, sourceOffsetX, sourceOffsetY, sourceOffsetZ);
			return;
		}
		
		Vector3 wall = new Vector3(deltaX, deltaY, deltaZ);
		
		wall *= Vector3.Dot(wall, data.mVelocity);
		
		data.mVelocity -= wall;
	}
	
	//Resolve collision and move velocity parallel to collision
	//the idea of this function is to make the player "slide" along walls when possible
	private void ResolveCornerCollision(ResolveMovementResults data, 
										long collisionX, long collisionY, long collisionZ, 
										long deltaX, long deltaY, long deltaZ, 
										float sourceOffsetX, float sourceOffsetY, float sourceOffsetZ) {				
		
		// For each axis in the diagonal, the cube reached by moving along that axis alone is
		// checked; collisionX - deltaX is the destination x with the source y and z. If that cube
		// is solid, that axis is a plain wall: its velocity component is removed and the axis is
		// dropped from the diagonal. Any unloaded segment abandons the move.
		if(deltaX != 0){
			Segment seg = player.mPlayerFrustrum.GetSegment(collisionX - deltaX, collisionY, collisionZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				Debug.Log("Walking out of the world?");
				data.mbAbandon = true;
				return;
				
			}
			ushort eType = player.GetLocalCube(seg, collisionX - deltaX, collisionY, collisionZ);
						
			if(!CubeHelper.IsTypeConsideredPassable(eType) && eType != MagmaCubeType){
				bool xParallel = true;
				
				if(xParallel){
					Vector3 wall = new Vector3(deltaX, 0, 0);
					wall *= Vector3.Dot(wall, data.mVelocity);
					data.mVelocity -= wall;
				}
				
				deltaX = 0;
			}
		}
		
		if(deltaY != 0){
			Segment seg = player.mPlayerFrustrum.GetSegment(collisionX, collisionY - deltaY, collisionZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				Debug.Log("Walking out of the world?");
				data.mbAbandon = true;
				return;
				
			}
			ushort eType = player.GetLocalCube(seg, collisionX, collisionY - deltaY, collisionZ);
			
			if(!CubeHelper.IsTypeConsideredPassable(eType) && eType != MagmaCubeType){
				Vector3 wall = new Vector3(0, deltaY, 0);
				
				wall *= Vector3.Dot(wall, data.mVelocity);
				data.mVelocity -= wall;
				
				deltaY = 0;
			}
		}
		
		if(deltaZ != 0){
			Segment seg = player.mPlayerFrustrum.GetSegment(collisionX, collisionY, collisionZ - deltaZ);
			
			if(seg == null || !seg.mbInitialGenerationComplete || seg.mbDestroyed){
				Debug.Log("Walking out of the world?");
				data.mbAbandon = true;
				return;
				
			}
			ushort eType = player.GetLocalCube(seg, collisionX, collisionY, collisionZ - deltaZ);
								
			if(!CubeHelper.IsTypeConsideredPassable(eType) && eType != MagmaCubeType){
				
				
				bool zParallel = true;
				
				if(zParallel){
					Vector3 wall = new Vector3(0, 0, deltaZ);
					
					wall *= Vector3.Dot(wall, data.mVelocity);
					data.mVelocity -= wall;
				}
				
				deltaZ = 0;
			}
		}
		
		// If two or more axes remain, only the edge or corner of the cube was hit, so velocity
		// loses its component along the normalized diagonal; if one remains, nothing more is
		// removed. For example, wall (-1, 0, -1) normalizes to about (-0.707, 0, -0.707), and
		// velocity (0.2, 0, 0.1) has a dot of about -0.212, leaving about (0.05, 0, -0.05).
		if(deltaX * deltaX + deltaY * deltaY + deltaZ *  deltaZ > 1) {
			Vector3 wall = new Vector3(deltaX, deltaY, deltaZ);
			
			wall.Normalize();
			
			wall *= Vector3.Dot(wall, data.mVelocity);
			data.mVelocity -= wall;
		}
	}
	
	/// <summary>
	/// Clears the buffer, then keeps colliders whose cube range, widened by 5 cubes on every side,
	/// contains the cube holding playerPosition. The upper bound truncates mrSize to a whole
	/// number, so a box at x 100 of size 2.7 is kept for player x cubes 95 through 107. Null
	/// entries are skipped and collection stops once 40 are found.
	/// </summary>
	public void FindNearbyColliders(Vector3 playerPosition){
		for(int i = 0; i < nearbyColliders.Length; i++){
			nearbyColliders[i] = null;
		}
		
		nearbyCollidersFound = 0;
		
		//Convert to local chunk coordinates		
		List<PlayerColliderInfo> colliders = player.mColliders;
		
		int colliderCount = colliders.Count;
		
		if(colliderCount == 0){
			return;
		}
		
		float rawX = playerPosition.x;
		float rawY = playerPosition.y;
		float rawZ = playerPosition.z;
		
		// The window is measured from the cube holding the player's position itself, not from its
		// footprint corners.
		long sourcePosX = (long)Mathf.Floor(rawX) + player.mPlayerFrustrum.mOriginX;
		long sourcePosY = (long)Mathf.Floor(rawY) + player.mPlayerFrustrum.mOriginY;
		long sourcePosZ = (long)Mathf.Floor(rawZ) + player.mPlayerFrustrum.mOriginZ;
		
		long xSize = 5;
		
		for(int i = 0; i < colliderCount; i++){
			PlayerColliderInfo info = colliders[i];
			
			if(info == null){
				continue;
			}
			
			PlayerColliderCoords collider = info.Current;
			
			if(sourcePosX > collider.mnX + (long)collider.mrSizeX + xSize){
				continue;
			}
			if(sourcePosX < collider.mnX - xSize){
				continue;
			}			
			
			if(sourcePosY > collider.mnY + (long)collider.mrSizeY + xSize){
				continue;
			}
			if(sourcePosY < collider.mnY - xSize){
				continue;
			}
			
			if(sourcePosZ > collider.mnZ + (long)collider.mrSizeZ + xSize){
				continue;
			}
			if(sourcePosZ < collider.mnZ - xSize){
				continue;
			}
			
			nearbyColliders[nearbyCollidersFound] = info;
			nearbyCollidersFound++;
			if(nearbyCollidersFound >= nearbyColliders.Length){
				return;
			}
		}
	}
}
