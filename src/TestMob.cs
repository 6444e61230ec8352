/*
 * A placeholder mob that uses the test prefab and ignores damage, always reporting 0 health.
 */
using UnityEngine;

public class TestMob : MobEntity {
	
	
	public TestMob() : base (MobType.TestMob,SpawnableObjectEnum.TestMob) 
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
