/*
 * Holds a block position and flags, spawns the LaserMirror static model from them, and releases
 * that model's wrapper when the game object is dropped.
 */
using UnityEngine;

public class LaserMirrorEntity : SegmentEntity
{
	byte flags;
	public LaserMirrorEntity( Segment segment, long x, long y, long z, byte flags )
		: base( eSegmentEntity.LaserMirror, x, y, z, Vector3.zero, segment )
	{
		this.flags = flags;
	}

	public override void SpawnGameObject()
	{
		mWrapper = SpawnableObjectManagerScript.instance.SpawnObject( eGameObjectWrapperType.StaticModel, SpawnableObjectEnum.LaserMirror, mnX, mnY, mnZ, flags, null );    
	}

	public override void DropGameObject()
	{
		SpawnableObjectManagerScript.instance.ClearObject( mWrapper );
		mWrapper = null;
	}
}
