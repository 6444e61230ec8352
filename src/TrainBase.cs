/*
 * Registers as the test mob type and prefab and ignores damage, always returning 0.
 */
using UnityEngine;

public class TrainBase : MobEntity {
	
	
	public TrainBase() : base (MobType.TestMob,SpawnableObjectEnum.TestMob) 
	{
	}
	
	
	public override void Init ()
	{
		base.Init ();
	}
	
	public override int TakeDamage ( int lnDamage)
	{
		return 0;
	}
}
