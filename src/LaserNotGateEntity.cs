/*
 * Spawns the LaserNotGate static model at this entity's block coordinates, passing the flags given
 * at construction. Dropping the object clears the wrapper through the spawn manager and forgets
 * it.
 */
using UnityEngine;

public class LaserNotGateEntity : SegmentEntity
{
	byte flags;
	public LaserNotGateEntity( Segment segment, long x, long y, long z, byte flags )
		: base( eSegmentEntity.LaserNotGate, x, y, z, Vector3.zero, segment )
	{
		this.flags = flags;
	}

	public override void SpawnGameObject()
	{
		mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.LaserNotGate, mnX, mnY, mnZ, flags, null );    
	}

	public override void DropGameObject()
	{
		SpawnableObjectManagerScript.instance.ClearObject( mWrapper );
		mWrapper = null;
	}
}
