/*
 * Holds the missile and explosion prefabs behind a static instance and spawns MissileEffect
 * objects on request. Every FireMissile overload turns its inputs into Unity-space source and
 * target points and ends in the Vector3 version. That version clones the prefab for the visual
 * type and hands the clone its target, distance and displayed damage.
 */
using UnityEngine;

public class MissileEffectManager : MonoBehaviour
{
	public static MissileEffectManager instance;
	public GameObject[] maMissilePrefabs;
	public enum eVisualType
	{
		eBasic,
		eArmour,
		eImbued
	}
	
	public GameObject ExplosionPrefab;

	void Awake()
	{
		// instance points to whichever manager ran Awake last; it must be set before any
		// FireMissile call or missile explosion.
		instance = this;
		for(int i =0; i < maMissilePrefabs.Length; i++)
		{
			// The prefabs are kept inactive so their clones start inactive too. A clone's
			// MissileEffect.Start does not run until FireMissile has filled it in and activated
			// it.
			maMissilePrefabs[i].SetActive(false);
		}
		ExplosionPrefab.SetActive(false);

	}
	
	void xUpdate()
    {
    	if(Input.GetKey(KeyCode.U))
    	{
	        int lnMobs = MobManager.instance.mActiveMobs.Count;
	
	        for (int lnMob = 0; lnMob < lnMobs; lnMob++)
	        {
	            var lMobEntity = MobManager.instance.mActiveMobs[lnMob];
	            if (lMobEntity != null)
	            {
	            	if(lMobEntity.mType == MobType.TD_Wasp
	            	   || lMobEntity.mType == MobType.TD_Wasp_Fast
	            	   || lMobEntity.mType == MobType.TD_Wasp_Heavy
	            	   || lMobEntity.mType == MobType.TD_Wasp_Boss
	            	  )
	            	{
	            		Vector3 lTargetPos = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lMobEntity.mnX, lMobEntity.mnY, lMobEntity.mnZ) + lMobEntity.mBlockOffset;
	            		
	            		float lrMagnitude = (WorldScript.instance.localPlayerInstance.mPosition - lTargetPos).sqrMagnitude;
	            		
	            		Debug.LogWarning("Considering mob at range "+lrMagnitude);
	            		
	            		if(lrMagnitude > 50*50)
	            		{
	            			MissileEffectManager.instance.FireMissile(WorldScript.instance.localPlayerInstance.mPosition,
	            			                                          lTargetPos,
	            			                                          WorldScript.instance.localPlayerInstance.mForwards + Vector3.up,
	            			                                          0,
	            			                                          eVisualType.eArmour);
	            			return;
	            		}
	            	}
	                
	            }
	        }
	        
    	}
    }
	
	
	public void FireMissile(Vector3 lSource, long lDestX, long lDestY, long lDestZ, Vector3 lForwards, int lnVisualDamage, eVisualType leType)
	{
        // The destination given in long coordinates is converted to Unity space by
        // GetCoordsToUnity, while the source is used as given.
        Vector3 lTarget = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lDestX, lDestY, lDestZ);
        FireMissile(lSource, lTarget, lForwards, lnVisualDamage, leType);
    }
	
	
	public void FireMissile(long lSourceX, long lSourceY, long lSourceZ, long lDestX, long lDestY, long lDestZ, Vector3 lForwards, int lnVisualDamage, eVisualType leType)
	{
        Vector3 lSource = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lSourceX, lSourceY, lSourceZ);
        
		Vector3 lTarget = WorldScript.instance.mPlayerFrustrum.GetCoordsToUnity(lDestX, lDestY, lDestZ);
        FireMissile(lSource, lTarget, lForwards, lnVisualDamage, leType);
    }
	
	public void FireMissile(Vector3 lSource, Vector3 lDest, Vector3 lForwards, int lnVisualDamage, eVisualType leType)
	{
		// The enum value indexes the prefab array, so the entries must follow eVisualType order:
		// eBasic, eArmour, eImbued.
		GameObject go = (GameObject)Instantiate(maMissilePrefabs[(int)leType], lSource, Quaternion.identity);
		
		Vector3 distVec = lDest - lSource;
		// The straight-line distance becomes the missile's flight budget, while lForwards only
		// sets its starting heading. A curved path can therefore use up the budget before it
		// reaches lDest.
		float range = distVec.magnitude;
		
		go.transform.forward = lForwards;
		
		go.GetComponent<MissileEffect>().DistanceToTravel = range;
		go.GetComponent<MissileEffect>().Target = lDest;
		go.GetComponent<MissileEffect>().Damage = lnVisualDamage;
		go.SetActive(true);
		
	}
	
}
