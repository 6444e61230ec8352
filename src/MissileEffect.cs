/*
 * Flies a visual missile toward a world point each frame, accelerating, steering toward the target
 * and wobbling. It explodes when its distance budget runs out, when it ends up pointing away from
 * the target, or when the overshoot check trips. MissileEffectManager fills in Target,
 * DistanceToTravel and Damage before activating it. Explode then disables this component so Update
 * stops.
 */
using System;
using UnityEngine;

public class MissileEffect : MonoBehaviour
{
	public float MaxSpeed = 64;
	public float Acceleration = 1;         //forward acceleration
	public float SteeringForce = 10;
    public Vector3 Target;
	public float DistanceToTravel;
	float mrSpeed;
	public int Damage;
	
	Transform mTrans;
	float mrFlightTime = 0;
	float mrPrevDist;
	Vector3 mWiggle;
	int mnUpdates = 0;

	
    void Start()
    {
        mTrans = transform;
		Debug.DrawLine(transform.position,Target, Color.red, 25);
    }

    void Update()
    {
		mnUpdates++;
		mrFlightTime += Time.deltaTime;
		
		float lrAccelerationMod = 1.0f;
		// Acceleration runs at one tenth for the first two seconds of flight.
		if(mrFlightTime < 2)
		{
			lrAccelerationMod = 0.1f;
		}
		else
		{
			
		}
		
		if(mrSpeed < MaxSpeed)
        	mrSpeed += Acceleration * Time.deltaTime * lrAccelerationMod;
        
        // DistanceToTravel is a budget of path length, not the live distance to Target; a negative
        // value skips the countdown.
        if(DistanceToTravel >= 0)
        {
        	DistanceToTravel -= mrSpeed * Time.deltaTime;
        	
        	if(DistanceToTravel < 4)
        	{
        		Explode();
        		return;
        	}
        }

        //Forward vector of rocket points towards target.
        Vector3 lTargetVector = Target - mTrans.position;
		
		float lrSpeed = DistanceToTravel - mrPrevDist;
		mrPrevDist = DistanceToTravel;
		
		lrSpeed *= Time.deltaTime;
		lrSpeed *= 60;
		
		if(mrFlightTime> 3)
		{
			if(lrSpeed > 1.5f && lrSpeed < 35)
			{
				Debug.LogWarning("Missile overshot by "+lrSpeed+" in the last second!");
				Explode();
				return;
			}
			
			float ldDot = Vector3.Dot(mTrans.forward, lTargetVector);
			
			// Explode disables the component, but this frame's steering and movement still run.
			if(ldDot < 0)
			{
				Explode();
			}
		}
		
		
        float rotationForce = SteeringForce;
		// The turn rate is 1 / (SteeringForce × ((100 − D)/100)² × (MaxSpeed/speed)²). Example:
		// SteeringForce 10, D 50 and full speed give 1/2.5 = 0.4. At D 100 the product is 0, and
		// the infinite result is cut to 30 below.
		float lrDistRatio = (float)(100 - DistanceToTravel);
		lrDistRatio /= 100;
		
		float lrSpeedRatio = MaxSpeed/mrSpeed;
		
		rotationForce *= lrDistRatio * lrDistRatio;
		rotationForce *= lrSpeedRatio * lrSpeedRatio;
		
		float lrAngle = 1/rotationForce;
		
		if(mrFlightTime < 3)
		{
			lrAngle/=50;	
		}
		
		// After 5 seconds the turn rate grows by one per second, and after 16 seconds it is forced
		// to the cap.
		float lrMissedChance = mrFlightTime-5;
		if(lrMissedChance > 0)
		{
			lrAngle += lrMissedChance;
		}
		
		if(mrFlightTime > 16)
		{
			lrAngle = 999;
		}

		if(lrAngle > 30)
			lrAngle = 30;
		
        mTrans.forward += (lTargetVector - mTrans.forward) * Time.deltaTime * lrAngle;
		
		if(mnUpdates % 10 == 0 && mrFlightTime > 2)
		{
			// lrSpeedRatio / MaxSpeed equals 1 / mrSpeed, so the wiggle is 0.75 / speed long,
			// about 0.023 at speed 32. The same wiggle is added every frame until the next
			// refresh.
			mWiggle = UnityEngine.Random.onUnitSphere * (lrSpeedRatio / MaxSpeed) * 0.75f;
		}
		
		mTrans.forward += mWiggle;
		
        mTrans.position += mTrans.forward * (mrSpeed * Time.deltaTime);
    }
	
	void Explode()
	{
		GetComponent<Renderer>().enabled = false;

        transform.Search("MissileFlame").GetComponent<ParticleSystem>().enableEmission = false;
        UnityEngine.Object.Destroy(transform.Search("Audio").gameObject);
        var lExplosion = (GameObject)UnityEngine.Object.Instantiate(MissileEffectManager.instance.ExplosionPrefab, transform.position, Quaternion.identity);

        lExplosion.SetActive(true);
        UnityEngine.Object.Destroy(lExplosion, 3);
        UnityEngine.Object.Destroy(gameObject,8);
        enabled = false;

		if(Damage > 0)
		{
			FloatingCombatTextManager.instance.QueueText(transform.position,3.05f, Damage.ToString()+"!", Color.cyan, 1.0f);
		}
	}
}
