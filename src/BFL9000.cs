using System;
using System.IO;
using UnityEngine;

public class BFL9000 : MachineEntity, PowerConsumerInterface
{
	/// <summary>
	/// Power spent by each shot that mines at least one cube, and the least stored power needed
	/// before a shot is tried.
	/// </summary>
	public float mrPowerPacketSize = 1280;
	
	public string mText;
	public float mrCurrentPower;
	public float mrNormalisedPower;
	public float mrSparePowerCapacity;
	
	/// <summary>
	/// Storage cap of eight packets (8 × 1280).
	/// </summary>
	private float mrMaxPower = 10240;
	private float mrSaveDebounce;
	private bool mbLinkedToGO;
	private RotateConstantlyScript mRotCont;
	private UnityEngine.Light StatusLight;

	private GameObject Beam;
	private GameObject BeamImpact;
	private GameObject BeamSource;
	private GameObject Cannon_Barrel;
	private AudioSource ChargingAudio;

	/// <summary>
	/// Read by UnityUpdate to size the impact effect; starts as SearchingForEntity.
	/// </summary>
	private eState meState = eState.SearchingForEntity;

	long mEntityX;
	long mEntityY;
	long mEntityZ;

	int mnReadouts;
	float mrReadoutTick;

	//Laser stuff
	int mnBoreSize = 5;
	int mnStrokeDist;
	int mnXStroke;
	int mnYStroke;
	/// <summary>
	/// Distance along mForwards from the machine to the square of cells being cut. It advances by
	/// one after each completed pass. OnUpdateRotation sets it to 0 to ask LowFrequencyUpdate to
	/// restart the beam.
	/// </summary>
	int mnBeamStrokeLength = 1;

	float mrBeamChargeTime;
	float mrTimeSinceBeam;

	int mnUpdates;

	Vector3 mForwards;
	Vector3 mRight;
	Vector3 mUp;
	float mrVisualBeamLength;
	/// <summary>
	/// Set to 8 by LowFrequencyUpdate when a shot mines something. UnityUpdate then shrinks it each
	/// frame, so the value 8 marks a fresh shot.
	/// </summary>
	float mrBeamWidth;

	public int ShotSuccesses = 0;
	public int ShotFails = 0;
	bool mbTransferringPower = false;

	UnityEngine.Vector3 mPreRecoilPos;
	System.Random mRand;

	public BFL9000 (Segment segment, long x, long y, long z, ushort cube, byte flags, ushort lValue)
		:base(eSegmentEntity.BFL9000, SpawnableObjectEnum.BFL9000, x, y, z, cube, flags, lValue, Vector3.zero, segment)
	{
		mbNeedsLowFrequencyUpdate = true;
		mbNeedsUnityUpdate = true;

		// The rotation from the placement flags gives the beam direction (forwards) and the two
		// axes of the bore square (right and up).
		Quaternion q = SegmentCustomRenderer.GetRotationQuaternion(flags);
		mForwards = q * Vector3.forward;
		mRight = q * Vector3.right;
		mUp = q * Vector3.up;

		mForwards.Normalize ();
		mRight.Normalize ();
		mUp.Normalize ();

		mRand = new System.Random();
	}
	public override void LowFrequencyUpdate(){
		if(mrCurrentPower > mrMaxPower){
			mrCurrentPower = mrMaxPower;
		}

		// With power 5120 this gives 0.5 normalised and 5120 spare.
		mrNormalisedPower = mrCurrentPower / mrMaxPower;
		mrSparePowerCapacity = mrMaxPower - mrCurrentPower;

		// A rotation just happened. Restart the beam two cells out and skip this tick.
		if(mnBeamStrokeLength == 0){
			mnXStroke = -mnBoreSize / 2;
			mnYStroke = -mnBoreSize / 2;
			mnBeamStrokeLength = 2;
			return;
		}	
		if(mrCurrentPower < mrPowerPacketSize){
			return;
		}

		mrBeamChargeTime += LowFrequencyThread.mrPreviousUpdateTimeStep;
		if(mrBeamChargeTime < 0){
			return;
		}
		
		// Asks the frustum for the segment 16 cells beyond the current face, so it is loading
		// before the beam gets there.
		for(mnXStroke = -(mnBoreSize - 1) / 2; mnXStroke <= (mnBoreSize - 1) / 2; mnXStroke ++){
			for(mnYStroke = -(mnBoreSize - 1) / 2; mnYStroke <= (mnBoreSize - 1) / 2; mnYStroke ++){
				long xx = mnX;
				long yy = mnY + 1;
				long zz = mnZ;
				xx += (long)((16 + mnBeamStrokeLength) * mForwards.x);
				yy += (long)((16 + mnBeamStrokeLength) * mForwards.y);
				zz += (long)((16 + mnBeamStrokeLength) * mForwards.z);
				if(mFrustrum != null)
					AttemptGetSegment(xx,yy,zz);
			}
		}


		bool mbStruck = false;
		// With mnBoreSize 5, (5-1)/2 = 2, so each offset runs from -2 to 2. That is a 5×5 square
		// of 25 cells, one cell above the machine and mnBeamStrokeLength cells ahead.
		for(mnXStroke = -(mnBoreSize - 1) / 2; mnXStroke <= (mnBoreSize - 1) / 2; mnXStroke ++){
			for(mnYStroke = -(mnBoreSize - 1) / 2; mnYStroke <= (mnBoreSize - 1) / 2; mnYStroke ++){
				long xx = mnX;
				long yy = mnY + 1;
				long zz = mnZ;
				xx += (long)(mnBeamStrokeLength * mForwards.x);
				yy += (long)(mnBeamStrokeLength * mForwards.y);
				zz += (long)(mnBeamStrokeLength * mForwards.z);

				xx += (long)(mnXStroke * mRight.x);
				yy += (long)(mnXStroke * mRight.y);
				zz += (long)(mnXStroke * mRight.z);

				xx += (long)(mnYStroke * mUp.x);
				yy += (long)(mnYStroke * mUp.y);
				zz += (long)(mnYStroke * mUp.z);
				
				Segment segment = null;
				if(mFrustrum != null){ //machine frustrum
					segment = AttemptGetSegment(xx,yy,zz);
					// A cell with no loaded segment ends the whole pass. Cells already mined stay
					// mined, but no power is charged and the stroke does not advance.
					if(segment == null){
						ShotFails ++;
						return;
					}
				}else{ //global
					segment = WorldScript.instance.GetSegment(xx,yy,zz);
					// On the global path the charge timer is also reset.
					if(segment == null || !segment.mbInitialGenerationComplete || segment.mbDestroyed){
						mrBeamChargeTime = 0;
						ShotFails ++;
						return;
					}
				}

				ushort cube = segment.GetCube(xx,yy,zz);

				if(cube != eCubeTypes.Air){
					int lx = (int)(xx - segment.baseX);
					int ly = (int)(yy - segment.baseY);
					int lz = (int)(zz - segment.baseZ);
					// A cube on a segment face (local 0 or 15) is only cut when the neighbouring
					// segment across that face is available.
					if(lx == 0 && AttemptGetSegment(xx-1,yy,zz) == null){
						ShotFails ++;
						return;
					}
					if(lx == 15 && AttemptGetSegment(xx+1,yy,zz) == null){
						ShotFails ++;
						return;
					}
					if(ly == 0 && AttemptGetSegment(xx,yy-1,zz) == null){
						ShotFails ++;
						return;
					}
					if(ly == 15 && AttemptGetSegment(xx,yy+1,zz) == null){
						ShotFails ++;
						return;
					}
					if(lz == 0 && AttemptGetSegment(xx,yy,zz-1) == null){
						ShotFails ++;
						return;
					}
					if(lz == 15 && AttemptGetSegment(xx,yy,zz+1) == null){
						ShotFails ++;
						return;
					}

					ushort cubeType = segment.GetCubeData(xx,yy,zz).mValue;
					// Only cubes with hardness below 500 are mined. Harder ones are left alone,
					// and the beam still moves past them.
					if(TerrainData.GetHardness(cube,cubeType) < 500f){
						if(WorldScript.mbIsServer){
							WorldScript.instance.BuildFromEntity(segment,xx,yy,zz,1,0);
							bool pp = true;
							if(CubeHelper.IsGarbage(cube)){
								// Next(100) gives 0–99, and 74 of those values are above 25. So
								// garbage drops an item in about 26% of cases.
								if(mRand.Next(100) > 25){
									pp = false;
								}
							}
							if(pp){
								// Each velocity component is Next(-20,20)/10, which ranges from
								// -2.0 to 1.9.
								Vector3 vv = new Vector3(mRand.Next(-20,20)/10.0f,mRand.Next(-20,20)/10.0f,mRand.Next(-20,20)/10.0f);
								ItemManager.DropNewCubeStack(cube,cubeType,1,xx,yy,zz,vv);
							}
						}
						ShotSuccesses ++;						
						mbStruck = true;
					}
				}
			}
		}

		// A pass that mines anything costs one packet and starts the visual shot. A pass that
		// mines nothing costs no power.
		if(mbStruck){
			mrCurrentPower -= mrPowerPacketSize;
			mrTimeSinceBeam = 0;
			mrBeamWidth = 8.0f;
			mrBeamChargeTime = 0;
		}else{
			mrBeamChargeTime = 5;
		}

		// Reached after each full pass, mined or not, so the face moves one cell further each
		// tick.
		mnBeamStrokeLength ++;

		//remove stale segments
		if(mFrustrum == null){
			return;
		}
		// The point on the beam axis at the new face, used to find segments the beam has left
		// behind.
		long xxone = mnX + (long)(mnBeamStrokeLength * mForwards.x);
		long yyone = mnY + 1 + (long)(mnBeamStrokeLength * mForwards.y);
		long zzone = mnZ + (long)(mnBeamStrokeLength * mForwards.z);
		for(int i = 0; i < mFrustrum.mSegments.Count; i ++){
			Segment segment = mFrustrum.mSegments[i];
			if(segment == null)
				continue;
			if(segment == mFrustrum.mMainSegment)
				continue;
			// Measured from each segment's centre (base + 8). A segment more than 32 cells away on
			// any axis is released, except the machine's own main segment.
			long lx = xxone - (segment.baseX + 8);
			long ly = yyone - (segment.baseY + 8);
			long lz = zzone - (segment.baseZ + 8);
			if(lx < -32 || lx > 32 || ly < -32 || ly > 32 || lz < -32 || lz > 32){
				SegmentManagerThread.instance.RequestSegmentDropForMachineFrustrum(mFrustrum,segment);
			}
		}
	}

	public override void DropGameObject (){

		base.DropGameObject ();
		mbLinkedToGO = false;
	}

	public override void OnUpdateRotation (byte newFlags){
		base.OnUpdateRotation (newFlags);
		// Recomputes the same axes as the constructor for the new orientation.
		mFlags = newFlags;
		Quaternion q = SegmentCustomRenderer.GetRotationQuaternion (mFlags);
		mForwards = q * Vector3.forward;
		mRight = q * Vector3.right;
		mUp = q * Vector3.up;
		mForwards.Normalize ();
		mRight.Normalize ();
		mUp.Normalize ();

		// Picked up by the next LowFrequencyUpdate, which restarts the bore two cells out.
		mnBeamStrokeLength = 0;
	}

	/// <summary>
	/// The Unity objects are gone, so their references are cleared and the next UnityUpdate links
	/// them again.
	/// </summary>
	public override void UnitySuspended (){
		mbLinkedToGO = false;
		mRotCont = null;
		Beam = null;
		BeamImpact = null;
		BeamSource = null;
		ChargingAudio = null;
		Cannon_Barrel = null;
	}
	public override void UnityUpdate(){
		mnUpdates ++;

		// Links once: it finds the rotator, light, barrel, beam, impact, source and audio under
		// the first game object, and records the barrel's rest position for recoil.
		if(mbLinkedToGO == false){
			if(mWrapper == null || !mWrapper.mbHasGameObject)
				return;

			if(mWrapper.mGameObjectList == null)
				UnityEngine.Debug.LogError ("Ore Extractor missing game object #0?");
			if (mWrapper.mGameObjectList [0].gameObject == null)
				UnityEngine.Debug.LogError("Ore Extractor missing game object #0 (GO)?");

			mRotCont = mWrapper.mGameObjectList[0].gameObject.GetComponentInChildren<RotateConstantlyScript>();
			if(mRotCont == null)
				UnityEngine.Debug.LogError ("Battery has missing rotator?");
			StatusLight = mWrapper.mGameObjectList[0].gameObject.GetComponentInChildren<Light>();

			mPosition = mWrapper.mGameObjectList[0].gameObject.transform.position;

			Cannon_Barrel = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform,"Cannon_Barrel").gameObject;
			mPreRecoilPos = Cannon_Barrel.transform.localPosition;

			//dig laser
			UnityEngine.Transform Saw = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform, "Laser");
			if(Saw == null)
				UnityEngine.Debug.LogError("Laser emitter can\'t find Trans-form!");
			Beam = Saw.gameObject;
			if(Beam == null)
				UnityEngine.Debug.LogError("Laser emitter can\'t find La-ser!");

			BeamImpact = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform,"Laser Impact").gameObject;
			if(BeamImpact == null)
				UnityEngine.Debug.LogError("Laser emitter can\'t find Beam Impact!");

			BeamSource = Extensions.Search(mWrapper.mGameObjectList[0].gameObject.transform,"Laser Source").gameObject;
			if(BeamSource == null)
				UnityEngine.Debug.LogError("Laser emitter can\'t find Beam Impact!");

			ChargingAudio = mWrapper.mGameObjectList[0].gameObject.GetComponentInChildren<AudioSource>();
			if(ChargingAudio == null)
				UnityEngine.Debug.LogError("BFL can\'t find Beam Impact!");
			UnityEngine.Debug.LogWarning ("BFL linked!");
			mbLinkedToGO = true;
		}

		// Charge level as a fraction of one packet, capped at 1.
		float Nor = mrCurrentPower / mrPowerPacketSize;
		if(Nor > 1.0f)
			Nor = 1.0f;

		mRotCont.ZRot = 15.0f * Nor;

		//increase beam scale
		float fak = Nor * Nor;
		fak *= 3.0f;
		// The source glow grows with the square of the charge, e.g. Nor 0.5 gives 3 × 0.25 = 0.75.
		BeamSource.transform.localScale = new Vector3(fak,fak,fak);

		float pitch = Nor*2 - ChargingAudio.pitch;
		// The pitch moves a fraction of the way toward 2 × Nor each frame, scaled by the frame
		// time.
		ChargingAudio.pitch += pitch*UnityEngine.Time.deltaTime;

		// Taken before mrVisualBeamLength is updated, so the drawn length trails the chased value
		// by one frame and one unit.
		float beamLength = mrVisualBeamLength-1.0f;
		// The visual length eases toward the real stroke length and snaps to it once the gap is
		// under 0.1.
		if(mrVisualBeamLength != mnBeamStrokeLength){
			float dist = (float)mnBeamStrokeLength - (float)mrVisualBeamLength;
			if(dist < 0.1f){
				mrVisualBeamLength = mnBeamStrokeLength;
			}else{
				mrVisualBeamLength += dist * UnityEngine.Time.deltaTime;
			}
			//rescale beam
			Beam.transform.localScale = new Vector3(beamLength,1.0f,1.0f);


		}else{
			//beam has reached its destination
			if(meState == eState.ImpactedWall || meState == eState.FoundEntity){
				float rand = UnityEngine.Random.Range(0.4f,0.8f);
				BeamImpact.transform.localScale = new Vector3(rand,rand,rand);
			}else{
				BeamImpact.transform.localScale = new Vector3(0.15f,0.15f,0.15f);
			}
		}

		Vector3 vec = Beam.transform.position + mForwards * (beamLength-2);
		vec += new Vector3(0.5f,-0.5f,0.5f);
		BeamImpact.transform.position = vec;
		
		Beam.transform.localScale = new Vector3(beamLength,mrBeamWidth,mrBeamWidth);
		StatusLight.intensity = mrBeamWidth * 2;

		// Width is exactly 8 only on the first frame after a shot, because it is multiplied by
		// 0.85 on every frame. So the fire sound plays once per shot.
		if(mrBeamWidth == 8){
			AudioHUDManager.instance.BFLFire(mPosition);

			BeamImpact.SetActive(true);
			Beam.SetActive(true);
		}
		mrBeamWidth = mrBeamWidth * 0.85f;
		// From 8, it takes about 27 frames of × 0.85 to drop below 0.1. The beam is then hidden
		// and the width is held at 0.1.
		if(mrBeamWidth < 0.1f){
			Beam.SetActive(false);
			BeamImpact.SetActive(false);
			mrBeamWidth = 0.1f;
		}
		mrTimeSinceBeam += UnityEngine.Time.deltaTime;

		//recoil
		float fRecoilStrength = 1.0f - mrTimeSinceBeam;
		if(fRecoilStrength < 0)
			fRecoilStrength = 0;
		// Recoil fades as (1 − t)² over one second. At t = 0.5 the barrel sits 0.25 × 0.5 = 0.125
		// back along local z.
		fRecoilStrength *= fRecoilStrength;
		// Past about t = 0.9 the offset falls under the threshold and the barrel is no longer
		// moved.
		if(fRecoilStrength > 0.01f){
			Cannon_Barrel.transform.localPosition = mPreRecoilPos - new UnityEngine.Vector3(0,0,fRecoilStrength*0.5f);
		}
	}

	/// <summary>
	/// Nothing is saved, and Write and Read are empty, so power and bore progress start over on
	/// load.
	/// </summary>
	public override bool ShouldSave (){
		return false;
	}

	public override void Write (BinaryWriter writer){
	}
	public override void Read (BinaryReader reader, int entityVersion){
	}
	
	public float GetRemainingPowerCapacity(){
		return mrMaxPower - mrCurrentPower;
	}
	
	public float GetMaximumDeliveryRate(){
		return 92560f;
	}
	public float GetMaxPower(){
		return mrMaxPower;
	}
	
	/// <summary>
	/// An offer that doesn't fit is refused whole, never partly accepted. For example, at 10000
	/// stored only 240 fits, so an offer of 300 is rejected.
	/// </summary>
	public bool DeliverPower(float amount)
	{
		if (amount > this.GetRemainingPowerCapacity())
			return false;
		
		this.mrCurrentPower += amount;
		return true;
	}
	
	/// <summary>
	/// Accepts power from any entity.
	/// </summary>
	public bool WantsPowerFromEntity(SegmentEntity entity)
	{
		return true;
	}

	enum eState{
		SearchingForEntity,
		ImpactedWall,
		NothingFound,
		FoundEntity,
	};
}
