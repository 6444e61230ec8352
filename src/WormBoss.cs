/*
 * A worm boss mob with surface and lava variants that hides when the player is far away and
 * surfaces when the local player is close and in normal play. MobUpdate counts mnLife down once
 * per update and kills the boss when it runs out.
 */
using UnityEngine;

public class WormBoss : MobEntity {
	public enum eBossType{
		eSurface,
		eLava,
	};

	public enum eState
	{
		eHiding,
		eTunnelling,
		eSurfaced,
		eAttacking,
		eDead,
		Spawn,
	};

	public eBossType mBossType;

	int mnLife;
	int mnStateTimer;

	public int mnHideDistance =32;
	public int mnEruptDistance = 16;

	public eState meState = eState.eSurfaced;

	public WormBoss( eBossType lBossType) : base(MobType.WormBoss,SpawnableObjectEnum.WormBoss)
	{
		mBossType = lBossType;


		// We do this because both boss types are the same class but we need to distinguish between them in the colony file.
		if ( mBossType == eBossType.eLava )
			mType = MobType.WormBossLava;

		mnHealth = 1500000;
		// Counted down once per MobUpdate; on the 3001st update it goes below zero and TakeDamage
		// removes all health plus 10.
		mnLife = 3000;
	}
	
	
	public override void SpawnGameObject ()
	{
		if ( mBossType == eBossType.eSurface )
			mObjectType = SpawnableObjectEnum.WormBoss;
		
		if ( mBossType == eBossType.eLava )
			mObjectType = SpawnableObjectEnum.WormBossLava;
		
		base.SpawnGameObject ();
	}


	public override void Init ()
	{
		base.Init ();
	}

	public override int TakeDamage (int lnDamage)
	{
		mnHealth -= lnDamage;

		return mnHealth;
	}

	public override void MobUpdate ()
	{
		UpdatePlayerDistanceInfo();

		mnLife --;

		if ( mnLife < 0 )
			TakeDamage(mnHealth + 10);

		// The life timeout leaves health at -10, which this check catches before any state logic
		// runs.
		if ( mnHealth < 0 )
		{
			SetNewState(eState.eDead);
			return;
		}

		if ( meState == eState.eHiding)
		{
			if ( mDistanceToPlayer < mnEruptDistance )
				if ( WorldScript.instance.localPlayerInstance.mPlayer.meState == PlayState.Normal )
					SetNewState(eState.eSurfaced);
		}

		// Checked in every state, so a far player sends the boss back into hiding even after it
		// has surfaced.
		if ( mDistanceToPlayer > mnHideDistance )
		{
			SetNewState(eState.eHiding);
		}
	}

	/// <summary>
	/// A repeat of the current state is ignored, so mnStateTimer is only reset on a real change.
	/// </summary>
	void SetNewState ( eState lState )
	{
		if ( meState == lState )
			return;

		meState = lState;
		mnStateTimer = 0;
	}
}
