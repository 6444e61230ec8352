/*
 * Moves a cart along a TrackScript chain by heading straight at its current piece's mNextPos and
 * counting down the distance; at zero it steps to NextTrackPiece and re-aims. Speed rises by 1 per
 * second toward mrTargetSpeed, which is reset to mrMaxSpeed at the end of every Update, so
 * StopDueToProximity blocks acceleration for one frame only. On a station piece the cart stays
 * stopped, taking one unit per frame from the StationScript, until it holds MaxResources.
 */
using UnityEngine;


public class MinecartScript : MonoBehaviour
{
	
	private Vector3 mVecToNextPiece;
	private Vector3 mNextPos;
	private float mrDistanceUntilNextTrack;
	
	
	private float mrSpeed = 0f;
	
	public float mrTargetSpeed = 1f;
	private float mrMaxSpeed = 1f;
	
	private static int mnNextMinecartID;
	
	private int mnID;
	
	public TrackScript CurrentTrackPiece;
	
	private float mrCarriedResources;
	public float MaxResources;
	
	public string TextInfo = string.Empty; // debug
	float lrNameScale = 4f;
	
	
	/// <summary>
	/// IDs come from a static counter shared by all carts; max speed is 0.80 to 1.19 because the
	/// int Range excludes 120.
	/// </summary>
	public void Prepare()
	{
		mnID = mnNextMinecartID;
		mnNextMinecartID++;
		
		mrSpeed = 0f;
		mrMaxSpeed = UnityEngine.Random.Range(80,120);
		mrMaxSpeed /= 100f;
		
		if (CurrentTrackPiece == null)
		{Debug.LogError("Minecart has no current trackpiece, can't prepare");}
		
		// Forward is aligned only if an earlier SetVecToNext has set mVecToNextPiece; SetVecToNext
		// runs after this check.
		if (mVecToNextPiece != Vector3.zero)
		{
			transform.forward = mVecToNextPiece;
		}else{
			Debug.Log("Warning, MC has vectortonext of zero?");
		}
		SetVecToNext();
	}
	
	private void SetVecToNext()
	{
		if (CurrentTrackPiece == null)
		{Debug.LogError("MC has no trackpiece?");}
		
		mNextPos = CurrentTrackPiece.mNextPos;
		
		// Measured from the cart's current position rather than from the piece start, so any
		// offset from the track line is absorbed into the new heading.
		Vector3 rMC = mNextPos - transform.position;
		
		mrDistanceUntilNextTrack = rMC.magnitude;
		
		mVecToNextPiece = rMC;
		mVecToNextPiece.Normalize();
		
		if (rMC == Vector3.zero)
		{
			Debug.LogError("Mincart has no next?");
		}
	}
	
	void Update()
	{
		if (CurrentTrackPiece == null)
		{Debug.Log("[" + mnID + "]MC has no track?");}
		
		transform.position += mVecToNextPiece * Time.deltaTime * mrSpeed;
		
		mrDistanceUntilNextTrack -= Time.deltaTime * mrSpeed;
		
		// Forward eases toward the heading by 10 × deltaTime of the gap each frame.
		transform.forward += (mVecToNextPiece - transform.forward) * Time.deltaTime * 10f;
		
		// Overshoot past the next position is dropped, not carried into the next piece. When
		// NextTrackPiece is null, the cart stays on its current piece and halts.
		if (mrDistanceUntilNextTrack < 0)
		{
			if (CurrentTrackPiece == null)
			{Debug.Log("MC has no track?");}
			
			TrackScript rNextPiece = CurrentTrackPiece.NextTrackPiece;
			
			if (rNextPiece == null)
			{Debug.Log("MC hit end of track?"); mrSpeed = 0f; return;}
			
			CurrentTrackPiece = rNextPiece;
			
			SetVecToNext();
		}
		
		if (CurrentTrackPiece.meAttachedType == TrackScript.eAttachedType.eStation)
		{
			StationScript rSS = CurrentTrackPiece.Owner.GetComponent<StationScript>();
			
			// Speed is held at zero while under capacity even when the station has 1 unit or less
			// to give.
			if (mrCarriedResources < MaxResources)
			{
				
				if (rSS.mrAvailableResources > 1f)
				{
					rSS.RemoveResources(1f);
					mrCarriedResources += 1f;
					
					float lrRemaining = MaxResources - mrCarriedResources;
					TextInfo = "Loading : " + lrRemaining.ToString("F2");
				}
				
				mrSpeed = 0f;
				
				
			}else{
				if (mrSpeed < mrTargetSpeed)
				{
					mrSpeed += Time.deltaTime;
				}
			}
		}else{
			
			if (mrSpeed < mrTargetSpeed)
			{
				mrSpeed += Time.deltaTime;
			}
		}
		
		mrTargetSpeed = mrMaxSpeed;
	}
	
	/// <summary>
	/// Speed scales by 0.9 and then drops by 0.1, so 1.0 becomes 0.8.
	/// </summary>
	public void StopDueToProximity()
	{
		mrTargetSpeed = 0f;
		mrSpeed *= 0.9f;
		mrSpeed -= 0.1f;
	}
	
	/// <summary>
	/// Not named OnGUI, so another caller must invoke it; it draws TextInfo above the cart unless
	/// the text is empty or the cart is behind the camera.
	/// </summary>
	public void xOnGUI()
	{
		if (TextInfo == string.Empty){return;}
		
		if (Camera.current == null){return;}
			
		Vector3 rToLook = transform.position;
		Vector3 rScreenPos = Camera.current.WorldToScreenPoint(rToLook);
		if (rScreenPos.z < 0){return;}
		
		rScreenPos.y = Screen.height - rScreenPos.y;
		
		string rsTXT = TextInfo;
		
		float lrX = rsTXT.Length;
		lrX *= lrNameScale;
		
		GUI.Box(new Rect(rScreenPos.x - lrX,rScreenPos.y - 24f,lrX*2f,24f),rsTXT);
	}

}
