/*
 * Drives the Unity-side visuals of a TD_WaspMob. Start finds the mob through the root's
 * SpawnableObjectScript wrapper and caches the hub's Unity position once for all wasps. Update
 * eases the object toward the mob's block position, turns it toward the hub, plays the attack
 * effect and animation when the mob raises mbRequestAttackVisual, and on death sprays particles
 * and lets the body fall. It forces Dead or destroys the object when the mob stays inconsistent
 * for more than 60 frames.
 */
using UnityEngine;

public class WaspScript : MonoBehaviour {

	public string FlyAnim = "Armature|Wasp Flying";
	public string AttackAnim = "Armature|Wasp Attack";

	TD_WaspMob mob;

	GameObject ExplodeEffect;

	float mrReturnToFlyTimer = 0;

	Animation mAnim;


	
	/// <summary>
	/// Static, so one conversion is shared by all wasps; zero means it has not been computed yet.
	/// </summary>
	public static Vector3 mUnityCPHPos = Vector3.zero;


	bool mbDied;
	float mrGravity;
	Vector3 mPreviousVel = new Vector3();

	int mnUpdates;

	// Use this for initialization
	void Start () {
		GameObjectWrapper gw = transform.root.GetComponentInChildren<SpawnableObjectScript>().wrapper;

		if ( gw == null)
			return;

		if ( mUnityCPHPos == Vector3.zero && CentralPowerHub.mnCPH_X != 0)
			mUnityCPHPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(CentralPowerHub.mnCPH_X, CentralPowerHub.mnCPH_Y, CentralPowerHub.mnCPH_Z);

		mob = gw.mPayload as TD_WaspMob;

		mob.mbRequestAttackVisual = false;

		mAnim = GetComponent<Animation>();

		if ( mAnim == null )
			mAnim = GetComponentInChildren<Animation>();
	}


	Vector3 mVTT;
	int mnErrorUpdates;

	void Update () {

		if ( mob == null )
		{
			return;
		}

		if ( mnUpdates % 60 == 0 )
		{

			// The direction to the hub is refreshed only every 60 frames and is not normalised.
			mVTT = mUnityCPHPos - transform.root.position;

			}

		mnUpdates++;


		if ( mob.mnHealth <= 0 && mob.mState != TD_WaspMob.State.Dead )
		{
			// mnErrorUpdates is shared by both checks and never reset, so the two problems add up
			// toward the 60-frame limit.
			mnErrorUpdates ++;
			if ( mnErrorUpdates > 60)
			{
				Debug.LogWarning("Error, mob has " + mob.mnHealth + " hp but was in state " + mob.mState);
				mob.mState = TD_WaspMob.State.Dead;
			}
		}

		if ( !mob.mbActive && mnUpdates > 60 )
		{
			mnErrorUpdates ++;
			if ( mnErrorUpdates > 60)
			{
				Debug.LogWarning ("Error, mob wasn't active - destroying unity-side(" + mob.mnHealth + " hp state " + mob.mState + ")");
				Destroy(gameObject);
				return;
			}
		}

		if ( mob.mbRequestAttackVisual )
		{
			mob.mbRequestAttackVisual = false;
		        SurvivalParticleManager.instance.DoTDWaspAttack ( transform.root.position, mUnityCPHPos );
			// The attack animation plays for half a second, then the fly animation fades back in.
			mrReturnToFlyTimer  =0.5f;

			if ( mAnim != null )
			{
				mAnim.CrossFade(AttackAnim,0.1f);
			}
		}

		if ( mrReturnToFlyTimer > 0 )
		{
			mrReturnToFlyTimer -= Time.deltaTime;
	
			if (mrReturnToFlyTimer <= 0)
			{
				if ( mAnim != null )
				{
					mAnim.CrossFade(FlyAnim,0.1f);
				}
			}
		}

		if ( mob.mState == TD_WaspMob.State.Idle )
		{
			transform.forward += ( mVTT - transform.forward ) * Time.deltaTime / 30;
		}

		if ( mob.mState == TD_WaspMob.State.Raycasting )
		{
			transform.forward += ( mVTT - transform.forward ) * Time.deltaTime / 30;
		}

		if ( mob.mState == TD_WaspMob.State.Moving || mob.mState == TD_WaspMob.State.Idle || mob.mState == TD_WaspMob.State.Raycasting || mob.mState == TD_WaspMob.State.Attacking )
		{

			Vector3 lPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(mob.mnX,mob.mnY,mob.mnZ);

			lPos += mob.mBlockOffset;

			Vector3 lPrev = transform.root.position;

			mPreviousVel = lPos - lPrev;


			// Closes half the gap per second of frame time; at 60 fps that is about 1/120 of the
			// gap each frame.
			Vector3 lNewPos = lPrev + (mPreviousVel) * Time.deltaTime / 2;


			transform.root.position = lNewPos;
			
			transform.forward += ( mVTT - transform.forward ) * Time.deltaTime / 30;
		}

		if ( mob.mState == TD_WaspMob.State.Dead )
		{
			if ( !mbDied )
			{
				mbDied = true;

				SurvivalParticleManager.instance.OozeDeathSquirt.transform.position = transform.root.position;
				SurvivalParticleManager.instance.OozeDeathSquirt.Emit(50);
			}
			// Gravity grows by 2.81 per second and is taken off the vertical velocity each frame,
			// while the velocity also loses 5% per frame.
			mrGravity += 2.81f * Time.deltaTime;

			mPreviousVel *= 0.95f;
			mPreviousVel.y -= mrGravity;
			
			transform.position += mPreviousVel * Time.deltaTime;

			transform.Rotate(mPreviousVel);
		}
	}
}
