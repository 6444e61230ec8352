/*
 * Grows one track line procedurally and runs minecarts on it. Start builds a seed TrackScript that
 * is kept in neither list and appends the first real piece, which becomes the cart spawn point and
 * the indicator's start. BuildTrackPiece always appends after mPreviouslyBuiltTrack, placing the
 * prefab at the previous piece's mNextPos and linking the two pieces in both directions.
 * FixedUpdate checks cart proximity every step, adds a random piece every 6th step, spawns a cart
 * every 240th step, walks the indicator along the track and, after F1, makes the main camera
 * follow it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class MineCartNetwork : MonoBehaviour
{
	public ParticleSystem IndicatorParticles;
	public GameObject StraightTrackPiece;
	public GameObject CurvedTrackPiece;
	public GameObject SlopedTrackPiece;
	public GameObject MineCart;
	public GameObject StationPiece;
	
	/// <summary>
	/// Each BuildTrackPiece adds one entry to this list and one to maTrackPieces, so both stay in
	/// build order.
	/// </summary>
	public List<TrackScript> maTrackScripts;
	public List<GameObject> maTrackPieces;
	public List<GameObject> maMineCarts;
	
	/// <summary>
	/// Tail of the chain; BuildTrackPiece uses it as lPrev and then replaces it.
	/// </summary>
	private TrackScript mPreviouslyBuiltTrack;
	
	/// <summary>
	/// First built piece; carts spawn here and F2 returns the camera to it.
	/// </summary>
	private TrackScript mStationStart;
	
	void Start()
	{
		maTrackPieces = new List<GameObject>();
		maTrackScripts = new List<TrackScript>();
		maMineCarts = new List<GameObject>();
		
		// The seed's ConfigureNextPosition supplies the mNextPos where the first real piece is
		// placed.
		TrackScript rStart = new TrackScript();
		rStart.mPos = new Vector3(126.5f, 20f, 125.5f);
		rStart.meDirection = TrackScript.eDirection.eSouth;
		rStart.meType = TrackScript.eType.eStraight;
		rStart.ConfigureNextPosition();
		
		BuildTrackPiece(rStart,TrackScript.eType.eStraight, false);
			
		mTest = mPreviouslyBuiltTrack;
		mStationStart = mPreviouslyBuiltTrack;
	}
	
	private int mnUpdates = 0;
	
	/// <summary>
	/// The null checks only log, so execution continues after any of these errors.
	/// </summary>
	private void BuildTrackPiece(TrackScript lPrev,TrackScript.eType leType, bool lbLeft)
	{
		if (CurvedTrackPiece == null)
		{ Debug.LogError("No curved track to instantiate?"); }
		
		if (StraightTrackPiece == null)
		{ Debug.LogError("No straight track to instantiate?"); }
		if (SlopedTrackPiece == null)
		{ Debug.LogError("No sloped track to instantiate?"); }
		
		if (lPrev.NextTrackPiece != null)
		{Debug.LogError("Error adding track; previous piece already had a next piece?");}
		
		GameObject rToInst = null;
		if (leType == TrackScript.eType.eStraight)
		{ rToInst = StraightTrackPiece; }
		if (leType == TrackScript.eType.eSlope45Up)
		{ rToInst = SlopedTrackPiece; }
		if (leType == TrackScript.eType.eCurve)
		{ rToInst = CurvedTrackPiece; }
		// A station uses its own prefab but is recorded as straight with a station attachment, so
		// the direction rules below treat it as straight.
		if (leType == TrackScript.eType.eStation)
		{ rToInst = StationPiece; leType = TrackScript.eType.eStraight; }
		
		
			
		GameObject rNew = Instantiate(rToInst) as GameObject;
		rNew.transform.parent = gameObject.transform;
	    rNew.transform.position =lPrev.mNextPos;
		
		rNew.SetActive(true);
		
		
		maTrackPieces.Add(rNew);
		
		TrackScript rNext = new TrackScript();
		
		// Pos of this piece is where the previous piece ended
		rNext.mPos = lPrev.mNextPos;
		
		rNext.PreviousTrackPiece = lPrev; 
		
		rNext.meType =  leType;
		if (rToInst == StationPiece)
		{rNext.meAttachedType = TrackScript.eAttachedType.eStation;}
		
		if (rNext.meType == TrackScript.eType.eStraight)
		{ rNext.meDirection = rNext.PreviousTrackPiece.meDirection;}
		if (rNext.meType == TrackScript.eType.eSlope45Up)
		{ rNext.meDirection = rNext.PreviousTrackPiece.meDirection;}
		
		if ( (rNext.meType == TrackScript.eType.eStraight) && (rNext.PreviousTrackPiece.meType == TrackScript.eType.eStraight) )
		{ rNext.meDirection = rNext.PreviousTrackPiece.meDirection;}
		
		
		// A left turn maps North to East, South to West, East to North and West to South, and a
		// right turn maps each the opposite way; heading East with lbLeft gives North.
		if (rNext.meType == TrackScript.eType.eCurve)
		{
			
			if (lbLeft && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eNorth)
			{ rNext.meDirection = TrackScript.eDirection.eEast; }
			if (lbLeft == false && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eNorth)
			{ rNext.meDirection = TrackScript.eDirection.eWest; }
			
			if (lbLeft && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eSouth)
			{ rNext.meDirection = TrackScript.eDirection.eWest; }
			if (lbLeft == false && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eSouth)
			{ rNext.meDirection = TrackScript.eDirection.eEast; }
			
			if (lbLeft && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eEast)
			{ rNext.meDirection = TrackScript.eDirection.eNorth; }
			if (lbLeft == false && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eEast)
			{ rNext.meDirection = TrackScript.eDirection.eSouth; }
			
			if (lbLeft && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eWest)
			{ rNext.meDirection = TrackScript.eDirection.eSouth; }
			if (lbLeft == false && rNext.PreviousTrackPiece.meDirection == TrackScript.eDirection.eWest)
			{ rNext.meDirection = TrackScript.eDirection.eNorth; }
		}
		
		
		rNext.Owner = rNew;
		
		if (rNext.PreviousTrackPiece.NextTrackPiece != null)
		{
			Debug.LogError("Can't assign track piece; already has next?!");
		}
		
		rNext.PreviousTrackPiece.NextTrackPiece = rNext;
		
		// Runs after position, type and direction are set; the resulting mNextPos places the next
		// piece and is the target carts steer toward.
		rNext.ConfigureNextPosition();
		maTrackScripts.Add(rNext);
		
		mPreviouslyBuiltTrack = rNext;
	}
	
	void FixedUpdate()
	{
		mnUpdates++;
		
		UpdateMinecarts();
		
		if (mnUpdates % 6 == 0)
		{
			// Three independent 1-in-20 rolls in which later ones override earlier ones, so slope
			// beats station beats curve; a straight piece comes out with probability (19/20)³,
			// about 0.86.
			TrackScript.eType rType = TrackScript.eType.eStraight;
			
			if (UnityEngine.Random.Range(0,20) == 0)
			{
				rType = TrackScript.eType.eCurve;
			}
			
			if (UnityEngine.Random.Range(0,20) == 0)
			{
				rType = TrackScript.eType.eStation;
			}
			
			if (UnityEngine.Random.Range(0,20) == 0)
			{
				rType = TrackScript.eType.eSlope45Up;
			}
			
			bool lbLeft = false;
			if (UnityEngine.Random.Range(0,2) == 0)
			{
				lbLeft = true;
			}
			
			// Can't spawn minecarts until the player has chunks loaded anyway
			WorldFrustrum rWorldFrustrum = WorldScript.instance.mPlayerFrustrum;
			if (rWorldFrustrum == null)
			{
				// Throwing here skips BuildTrackPiece and the rest of this step.
				throw new AssertException("Don't spawn when there's no world yet!");
			}
			
			BuildTrackPiece(mPreviouslyBuiltTrack,rType,lbLeft);
		}
		
		if (mnUpdates % 240 == 0)
		{
			
			// Carts are capped at 2000; each starts on mStationStart and needs Prepare after
			// CurrentTrackPiece is set.
			if (maMineCarts.Count < 2000)
			{
			GameObject rMC = (GameObject) Instantiate(MineCart,mStationStart.Owner.transform.position, mStationStart.Owner.transform.rotation);
			rMC.GetComponent<MinecartScript>().CurrentTrackPiece = mStationStart;
			rMC.GetComponent<MinecartScript>().Prepare();
			
			rMC.SetActive(true);
			
			maMineCarts.Add(rMC);
			}
		}
		
		// After step 61 the indicator moves one piece every 15 steps and restarts at the first
		// list entry when it runs off the end.
		if (mnUpdates > 61 && (mnUpdates % 15 == 0) )
		{
		
			
			mTest = mTest.NextTrackPiece;
			
		}
		
		if (mTest == null)
		{
			mTest = maTrackScripts[0];
		}
		
		IndicatorParticles.transform.position = mTest.Owner.transform.position;
		IndicatorParticles.Emit(1);
		
		if (mbTrackView)
		{
			
			if (Input.GetKeyDown(KeyCode.F2))
			{
				mTest = mStationStart;
			}
			
			if (Camera.main == null){return;}
			
			if (mTest == null){return;}
			
			// In FixedUpdate Time.deltaTime is the fixed step, so with 0.02 the camera covers 2%
			// of the remaining gap per step toward an offset of (-6, 2, -6), and the look target
			// eases the same way.
			Vector3 rPos = Camera.main.transform.position;
			Vector3 rToPos = mTest.Owner.transform.position 
				+ new Vector3(-6f,2f,-6f);
			Vector3 rDiff = rToPos - rPos;
			rDiff *= Time.deltaTime;
			rPos += rDiff;
			Camera.main.transform.position = rPos;
			
			rToPos = mTest.Owner.transform.position;
			rDiff = rToPos - mTrackCamLookPos;
			rDiff *= Time.deltaTime;
			mTrackCamLookPos += rDiff;
			Camera.main.transform.LookAt(mTrackCamLookPos);
		}else{
			// No key in this method turns the track view back off.
			if (Input.GetKeyDown(KeyCode.F1))
			{
				mbTrackView = true;
			}
		}
	}
	
	private Vector3 mTrackCamLookPos;
	
	private TrackScript mTest;
	
	private bool mbTrackView = false;
	
	/// <summary>
	/// Pairwise check over every ordered pair: a negative dot of cart n's forward with the offset
	/// means cart k is behind it. Any cart ahead within 1 unit calls StopDueToProximity, once per
	/// such cart, and TextInfo ends up describing whichever k came last.
	/// </summary>
	private void UpdateMinecarts()
	{
		for (int n=0; n<maMineCarts.Count; n++)
		{
			for (int k=0; k < maMineCarts.Count; k++)
			{
				if (n != k)
				{
					Vector3 rOtherPos = maMineCarts[k].transform.position;
					Vector3 rMyPos = maMineCarts[n].transform.position;
					Vector3 rDiff = rOtherPos - rMyPos;
					
					float lrDot = Vector3.Dot(maMineCarts[n].transform.forward, rDiff);
					
					if (lrDot < 0)
					{
						maMineCarts[n].GetComponent<MinecartScript>().TextInfo = "Safe!";
						
					}else{
						
						float lrDiffMag = rDiff.magnitude;
						
						if (lrDiffMag < 1f)
						{
							maMineCarts[n].GetComponent<MinecartScript>().TextInfo = rDiff.ToString("F2");
							
							maMineCarts[n].GetComponent<MinecartScript>().StopDueToProximity();
						}else{
							maMineCarts[n].GetComponent<MinecartScript>().TextInfo = "Dot "+lrDot.ToString();
						}
					}
				}
			}
		}
	}
}
